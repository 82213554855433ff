/*
 * Reads JSON arrays from a companion export folder (contacts, call log, SMS, MMS, calendar and a
 * media manifest) and yields one recovered artifact per contact, call, message, event and MMS
 * attachment. ExtractAsync walks the files in a fixed order, each through ReadArrayAsync, which
 * yields nothing for a missing, malformed or non-array file, so any subset of files can be
 * present. The helpers Str, Long, Bool, Strings and Epoch read fields leniently, turning absent or
 * mistyped values into "", zero, false or null instead of throwing. Contacts are buffered until
 * their whole file is read so that split rows can merge, while every other record is yielded as
 * soon as it is read.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Turns what MRP-Agent exported from the phone — contacts, the call log,
/// SMS/MMS and the calendar — into recovered artifacts exactly like the other
/// extractors, so those apps are sorted, searchable and recoverable like any
/// other. The agent's tables are owner-visible copies of Android provider
/// rows, so every record is labelled Verified: it cannot reconstruct a row
/// Android has already discarded.
/// </summary>
public sealed class CompanionBundleExtractor : IArtifactExtractor
{
    public string Name => "Companion bundle ingest";

    public IReadOnlyCollection<ArtifactType> Produces { get; } =
        [ArtifactType.Message, ArtifactType.Contact, ArtifactType.Call, ArtifactType.Event, ArtifactType.MediaImage,
            ArtifactType.MediaVideo, ArtifactType.DocumentPdf, ArtifactType.DocumentOther];

    /// <summary>
    /// Uses the request's explicit bundle folder when one is set, otherwise the companion-bundle
    /// subfolder of the output directory; CanHandle and ExtractAsync both resolve the folder here,
    /// so they always agree.
    /// </summary>
    private static string BundleDir(ExtractionContext ctx)
        => ctx.Request.CompanionBundleDirectory
           ?? Path.Combine(ctx.Request.OutputDirectory, "companion-bundle");

    public bool CanHandle(ExtractionContext ctx) => Directory.Exists(BundleDir(ctx));

    /// <summary>
    /// Shared builder for every artifact except attachments. Metadata entries with null, empty or
    /// whitespace values are dropped before App is added, which is why callers fill optional fields
    /// with "" instead of testing them first; App itself always survives.
    /// </summary>
    private static RecoveredArtifact Record(
        ArtifactType type, string app, string title, string text, DateTimeOffset? when,
        Dictionary<string, string> meta) => new()
    {
        Type = type,
        Source = ArtifactSource.AndroidMediaStore,
        Method = RecoveryMethod.LocalBackupParsing,
        SourceApp = app,
        Title = title,
        TextContent = text,
        ContentTimestampUtc = when,
        Integrity = IntegrityScore.Verified("exported by the owner with MRP-Agent"),
        Metadata = new Dictionary<string, string>(meta.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)))
        {
            ["App"] = app,
        },
    };

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, [EnumeratorCancellation] CancellationToken ct = default)
    {
        string dir = BundleDir(ctx);

        // ---- Contacts: one artifact per person, merging every provider row.
        var people = new Dictionary<string, Person>(StringComparer.Ordinal);
        await foreach (var c in ReadArrayAsync(Path.Combine(dir, "contacts.json"), ct))
        {
            string? name = Str(c, "name");
            var numbers = new List<string>();
            // A numbers array takes precedence, and each object entry with a non-empty number is
            // kept, labelled with its type, so number "555" with type "Mobile" becomes "555
            // (Mobile)". A flat number field counts only when there is no array.
            if (c.TryGetProperty("numbers", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var n in arr.EnumerateArray())
                    if (n.ValueKind == JsonValueKind.Object && Str(n, "number") is { Length: > 0 } num)
                    {
                        string? type = Str(n, "type");
                        numbers.Add(type is { Length: > 0 } ? $"{num} ({type})" : num);
                    }
            }
            else if (Str(c, "number") is { Length: > 0 } legacy)
            {
                numbers.Add(legacy);
            }

            var emails = Strings(c, "emails").ToList();
            bool deleted = Bool(c, "deleted");
            // Deleted rows are never merged by contact id: cid stays null for them, so they fall
            // through to the name-based key below.
            long? cid = deleted || !c.TryGetProperty("contactId", out var cidEl)
                        || cidEl.ValueKind != JsonValueKind.Number
                ? null : cidEl.GetInt64();
            // Rows with nothing identifying are skipped. This also guarantees that emails is
            // non-empty whenever name and numbers are both empty, so emails[0] below cannot fail.
            if (name.Length == 0 && numbers.Count == 0 && emails.Count == 0)
                continue;

            // Prefer a surviving live row's name for the same contact id, merge
            // same-id rows, and never key an id-less deleted row on an empty name.
            if (cid is { } id && Str(c, "contactName") is { Length: > 0 } live) name = live;
            // With contactId 42 the key is "\0id:42", so every row of that contact merges. Without
            // an id the key is the name, else the first number, else the first email, and a
            // deleted row gets a "\0deleted" suffix so a deleted "Ann" never merges into a live
            // "Ann".
            string key = cid is { } keyId
                ? "\0id:" + keyId.ToString(CultureInfo.InvariantCulture)
                : (name.Length > 0 ? name : numbers.FirstOrDefault() ?? emails.FirstOrDefault() ?? "")
                  + (deleted ? "\0deleted" : "");
            // The first row for a key fixes the person's Name and Deleted flag; later rows only
            // add to the person.
            if (!people.TryGetValue(key, out var person))
                people[key] = person = new Person(
                    name.Length > 0 ? name : numbers.FirstOrDefault() ?? emails[0], deleted);

            // Lists are de-duplicated by exact ordinal text, so "555 (Mobile)" and "555" count as
            // two different numbers.
            foreach (string num in numbers)
                if (!person.Numbers.Contains(num))
                    person.Numbers.Add(num);
            foreach (string em in emails)
                if (!person.Emails.Contains(em))
                    person.Emails.Add(em);
            foreach (string addr in Strings(c, "addresses"))
                if (!person.Addresses.Contains(addr))
                    person.Addresses.Add(addr);
            // Scalar fields keep the first non-empty value seen across merged rows; Starred
            // becomes true if any row was starred.
            person.Organization ??= Str(c, "organization") is { Length: > 0 } org ? org : null;
            person.JobTitle ??= Str(c, "jobTitle") is { Length: > 0 } job ? job : null;
            person.Note ??= Str(c, "note") is { Length: > 0 } note ? note : null;
            person.Birthday ??= Str(c, "birthday") is { Length: > 0 } bday ? bday : null;
            person.Starred |= Bool(c, "starred");
        }

        // Contacts are emitted only after the whole file is read, in dictionary order, and carry
        // no timestamp.
        foreach (var p in people.Values)
        {
            yield return Record(
                ArtifactType.Contact, "Contacts", p.Name,
                string.Join(" · ", new[] { p.Name }.Concat(p.Numbers).Concat(p.Emails)
                                                   .Append(p.Organization ?? "")
                                                   .Where(x => x.Length > 0)),
                null,
                new()
                {
                    ["Name"] = p.Name,
                    ["Phone"] = string.Join("; ", p.Numbers),
                    ["Email"] = string.Join("; ", p.Emails),
                    ["Address"] = string.Join("; ", p.Addresses),
                    ["Organization"] = p.Organization ?? "",
                    ["Job title"] = p.JobTitle ?? "",
                    ["Birthday"] = p.Birthday ?? "",
                    ["Note"] = p.Note ?? "",
                    ["Favourite"] = p.Starred ? "Yes" : "",
                    // Android keeps deleted contacts until their account
                    // syncs — say so rather than presenting them as current.
                    ["Original deleted"] = p.Deleted ? DeletedPendingSync : "",
                });
        }

        // ---- Calls -------------------------------------------------------
        await foreach (var c in ReadArrayAsync(Path.Combine(dir, "calllog.json"), ct))
        {
            string number = Str(c, "number");
            // Type codes 1 to 7 map to a direction label; any other code leaves it empty, which
            // removes it from the metadata.
            string dir2 = Long(c, "type") switch
            {
                1 => "Incoming", 2 => "Outgoing", 3 => "Missed", 4 => "Voicemail",
                5 => "Rejected", 6 => "Blocked", 7 => "Answered on another device", _ => "",
            };
            long seconds = Long(c, "duration");
            // Negative durations clamp to zero; 3725 seconds formats as "1:02:05".
            string length = TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);
            string cached = Str(c, "name");
            // A hidden caller with no number shows as "Private number". A cached name together
            // with a number gives "Ann (555)". Otherwise whichever of the two exists is used, else
            // "Unknown number".
            string party = Bool(c, "hidden") && number.Length == 0 ? "Private number" :
                cached.Length > 0 && number.Length > 0 ? $"{cached} ({number})" :
                number.Length > 0 ? number : cached.Length > 0 ? cached : "Unknown number";
            bool video = Bool(c, "video");
            // kind2 always ends in "call" or "video call", so it is never empty and the
            // capitalisation below cannot index out of range; an unknown type gives "call", which
            // is shown as "Call with Ann".
            string kind2 = (dir2.Length > 0 ? dir2 + " " : "") + (video ? "video call" : "call");
            yield return Record(
                ArtifactType.Call, "Phone", $"Call · {party}",
                $"{char.ToUpperInvariant(kind2[0])}{kind2[1..]} with {party}"
                    + (seconds > 0 ? $", {length}" : ""),
                Epoch(c, "date"),
                new()
                {
                    ["Direction"] = dir2,
                    ["With"] = party,
                    ["Duration"] = seconds > 0 ? length : "",
                    ["Video"] = video ? "Yes" : "",
                    ["Location"] = Str(c, "location"),
                    ["SIM"] = Str(c, "simAccount"),
                });
        }

        // ---- SMS ---------------------------------------------------------
        await foreach (var sms in ReadArrayAsync(Path.Combine(dir, "sms.json"), ct))
        {
            string address = Str(sms, "address");
            string body = Str(sms, "body");
            string d = Long(sms, "type") switch
            {
                1 => "Received", 2 => "Sent", 3 => "Draft", 4 => "Sending",
                5 => "Failed to send", 6 => "Queued", _ => "",
            };
            // Every outgoing state, including drafts and failed sends, counts as the owner's
            // message, which switches the party key from From to To and blanks Read.
            bool mine = d is "Sent" or "Sending" or "Failed to send" or "Queued" or "Draft";
            string conversation = address.Length > 0 ? address : "Unknown sender";
            // Read is "Yes" or "No" only for incoming rows that carry a read field; otherwise it
            // is blank and dropped from the metadata.
            yield return Record(
                ArtifactType.Message, "Messages", $"{conversation}: {Snip(body)}", body,
                Epoch(sms, "date"),
                new()
                {
                    ["Conversation"] = conversation,
                    ["Direction"] = d,
                    [mine ? "To" : "From"] = conversation,
                    ["Read"] = sms.TryGetProperty("read", out _) && !mine
                        ? Bool(sms, "read") ? "Yes" : "No" : "",
                    ["Kind"] = "SMS",
                });
        }

        // ---- MMS: one message per conversation, every attachment kept ------
        string partsRoot = Path.Combine(dir, "mms-parts");
        await foreach (var mms in ReadArrayAsync(Path.Combine(dir, "mms.json"), ct))
        {
            string d = Long(mms, "box") switch
            {
                1 => "Received", 2 => "Sent", 3 => "Draft", 4 => "Sending", _ => "",
            };
            bool mine = d is "Sent" or "Draft" or "Sending";
            var participants = Strings(mms, "from").ToList();
            var addressees = Strings(mms, "to").ToList();
            // Preserve the phone's reply-all/forwarded graph instead of
            // collapsing every participant into one conversation key.
            var conversationPeople = mine
                ? addressees
                : addressees.Count > 1 ? participants.Concat(addressees) : participants;
            // Sent messages key on their recipients. Received ones key on the sender alone unless
            // there were several recipients, in which case sender plus recipients form the group.
            // Duplicates are removed in first-seen order, so from [A] and to [Me, B] gives "A, Me,
            // B".
            var audience = conversationPeople.Distinct().ToList();
            string conversation = audience.Count > 0 ? string.Join(", ", audience)
                : "Unknown sender";
            string subject = Str(mms, "subject");
            // Subject and body are joined by a newline, skipping whichever one is empty.
            string text = string.Join("\n", new[] { subject, Str(mms, "text") }
                                                 .Where(x => x.Length > 0));

            DateTimeOffset? when = Epoch(mms, "date");
            var files = new List<(string Name, string Path, long Size)>();
            int unavailable = 0;
            if (mms.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
                foreach (var part in parts.EnumerateArray())
                {
                    string file = Str(part, "file");
                    // Part paths are resolved against the bundle folder, not against mms-parts.
                    string full = file.Length > 0 ? Path.GetFullPath(Path.Combine(dir, file)) : "";
                    // `file` comes from the companion's manifest — keep the
                    // path strictly inside mms-parts.
                    if (full.Length == 0
                        || !full.StartsWith(Path.GetFullPath(partsRoot) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase)
                        || !File.Exists(full))
                    {
                        // A part is only counted, and reported as "Attachments not copied", when
                        // it has no file, its path resolves outside mms-parts, or the file is
                        // missing. The comparison ignores case and requires a trailing separator,
                        // so a sibling folder such as mms-parts2 does not match.
                        unavailable++;
                        continue;
                    }
                    string original = Str(part, "name");
                    // The manifest's display name goes through SafeFileName, with the on-disk name
                    // as its fallback.
                    string name = original is { Length: > 0 }
                        ? FileTypes.SafeFileName(original, Path.GetFileName(full))
                        : Path.GetFileName(full);
                    files.Add((name, full, new FileInfo(full).Length));
                }

            // The title snippet is the text when there is any, else a count such as "[2
            // attachments]", else "(empty)".
            string snippet = text.Length > 0 ? Snip(text)
                : files.Count > 0 ? $"[{files.Count} attachment{(files.Count == 1 ? "" : "s")}]"
                : "(empty)";
            var meta = new Dictionary<string, string>
            {
                ["Conversation"] = conversation,
                ["Direction"] = d,
                [mine ? "To" : "From"] = conversation,
                ["Kind"] = "MMS",
                ["Subject"] = subject,
                ["Attachments"] = string.Join("; ", files.Select(f => f.Name)),
                ["Attachments not copied"] = unavailable > 0 ? unavailable.ToString(CultureInfo.InvariantCulture) : "",
            };
            var message = Record(ArtifactType.Message, "Messages",
                $"{conversation}: {snippet}", text, when, meta);
            // Only the first attachment becomes the message's own locator. All attachments are
            // listed in the metadata and also yielded separately below.
            if (files.Count > 0)
                message = message with
                {
                    AttachmentLocator = Local(files[0].Path, files[0].Name, files[0].Size),
                };
            yield return message;

            // Each attachment is also its own recoverable file, exactly
            // like a photo sent inside Messages on a rooted device.
            foreach (var f in files)
            {
                // Unclassified files and archives are reported as DocumentOther, keeping every
                // yielded type within Produces.
                var type = FileTypes.Classify(f.Name);
                if (type is ArtifactType.Unknown or ArtifactType.ArchiveOrPackage)
                    type = ArtifactType.DocumentOther;
                // OriginalPath is a virtual location, an MMS attachments folder named after the
                // sanitised conversation. This artifact bypasses Record, so its metadata is not
                // filtered, but all three values are always non-empty.
                yield return new RecoveredArtifact
                {
                    Type = type,
                    Source = ArtifactSource.AndroidMediaStore,
                    Method = RecoveryMethod.LocalBackupParsing,
                    SourceApp = "Messages",
                    Title = f.Name,
                    OriginalPath = "MMS attachments/" + FileTypes.SafeFileName(conversation, "conversation")
                                   + "/" + f.Name,
                    SizeBytes = f.Size,
                    ContentTimestampUtc = when,
                    Locator = Local(f.Path, f.Name, f.Size),
                    Integrity = IntegrityScore.Verified("exported by the owner with MRP-Agent"),
                    Metadata = new Dictionary<string, string>
                    {
                        ["App"] = "Messages",
                        ["Conversation"] = conversation,
                        ["Attached to"] = "MMS " + (mine ? "sent to " : "from ") + conversation,
                    },
                };
            }
        }

        // ---- Calendar ----------------------------------------------------
        await foreach (var ev_ in ReadArrayAsync(Path.Combine(dir, "calendar.json"), ct))
        {
            string title = Str(ev_, "title") is { Length: > 0 } t ? t : "(no title)";
            // Only a JSON true marks an event as all-day; strings or numbers do not.
            bool allDay = ev_.TryGetProperty("allDay", out var ad)
                          && ad.ValueKind == JsonValueKind.True;
            DateTimeOffset? start = Epoch(ev_, "start");
            DateTimeOffset? end = Epoch(ev_, "end");
            string where = Str(ev_, "location");
            var line = new[] { title, Fmt(start, allDay), where, Str(ev_, "description") }
                .Where(x => x.Length > 0);
            bool deleted = Bool(ev_, "deleted");
            // The event's timestamp is its start. End is omitted for all-day events, and their
            // start shows the date only.
            yield return Record(
                ArtifactType.Event, "Calendar", title, string.Join(" · ", line), start,
                new()
                {
                    ["Kind"] = "Event",
                    ["Calendar"] = Str(ev_, "calendar"),
                    ["Start"] = Fmt(start, allDay),
                    ["End"] = allDay ? "" : Fmt(end, allDay),
                    ["All day"] = allDay ? "Yes" : "",
                    ["Location"] = where,
                    ["Repeats"] = Str(ev_, "repeats"),
                    ["Original deleted"] = deleted ? DeletedPendingSync : "",
                });
        }

        // The media manifest is only counted and never turned into artifacts; a non-empty list
        // adds a single warning.
        int photosListed = 0;
        await foreach (var _ in ReadArrayAsync(Path.Combine(dir, "media-manifest.json"), ct))
            photosListed++;
        if (photosListed > 0)
            ctx.Warnings.Add(
                $"MRP-Agent listed {photosListed:N0} photos/videos on the phone; they are copied directly from "
                + "its storage, not from the agent's list.");
    }

    /// <summary>
    /// Reads the whole file into memory and parses it once. A missing file, invalid JSON or a
    /// non-array root yields nothing, so a partial bundle still extracts; read errors other than
    /// JSON parsing still propagate.
    /// </summary>
    private static async IAsyncEnumerable<JsonElement> ReadArrayAsync(
        string path, [EnumeratorCancellation] CancellationToken ct)
    {
        if (!File.Exists(path)) yield break;
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(await File.ReadAllTextAsync(path, ct));
        }
        catch (JsonException)
        {
            yield break;
        }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array) yield break;
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();
                // Each element is cloned because the document is disposed when enumeration ends,
                // which would invalidate a plain JsonElement still held by the caller.
                // Cancellation is checked before every element.
                yield return element.Clone();
            }
        }
    }

    /// <summary>
    /// Mutable accumulator for merged contact rows: Name and Deleted are fixed at creation, while
    /// the lists and scalar fields fill in as rows arrive.
    /// </summary>
    private sealed class Person(string name, bool deleted)
    {
        public string Name { get; } = name;
        public bool Deleted { get; } = deleted;
        public List<string> Numbers { get; } = [];
        public List<string> Emails { get; } = [];
        public List<string> Addresses { get; } = [];
        public string? Organization;
        public string? JobTitle;
        public string? Note;
        public string? Birthday;
        public bool Starred;
    }

    /// <summary>
    /// Points at a whole local file, starting at offset zero with a length equal to the file's
    /// size.
    /// </summary>
    private static ContentLocator Local(string path, string name, long size) => new()
    {
        Kind = ContentLocatorKind.LocalStream,
        Path = path,
        Offset = 0,
        Length = size,
        FileName = name,
    };

    private const string DeletedPendingSync =
        "Deleted on the phone; still kept by Android until its account syncs the deletion";

    /// <summary>
    /// Only a JSON true counts; a string "true", the number 1 or a missing field all give false.
    /// </summary>
    private static bool Bool(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Yields the non-empty string items of an array field and skips items of any other kind; a
    /// missing or non-array field yields nothing.
    /// </summary>
    private static IEnumerable<string> Strings(JsonElement e, string key)
    {
        if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Array) yield break;
        foreach (var s in v.EnumerateArray())
            if (s.ValueKind == JsonValueKind.String && s.GetString() is { Length: > 0 } text)
                yield return text;
    }

    /// <summary>
    /// Strings of up to 80 characters are kept whole, and longer ones become their first 77
    /// characters plus an ellipsis. Line breaks become spaces in both cases.
    /// </summary>
    private static string Snip(string s)
        => s.Length <= 80 ? s.ReplaceLineEndings(" ") : s[..77].ReplaceLineEndings(" ") + "…";

    /// <summary>
    /// Never returns null. An absent or null field gives "", a string is returned as is, and any
    /// other kind gives its raw JSON text, so the number 5 gives "5".
    /// </summary>
    private static string Str(JsonElement e, string key)
        => e.TryGetProperty(key, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Undefined or JsonValueKind.Null => "",
                _ => v.ToString(),
            }
            : "";

    /// <summary>
    /// Non-numeric, fractional or out-of-range values all read as 0.
    /// </summary>
    private static long Long(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>Epoch in milliseconds (real `ms` columns and calendar rows) or
    /// seconds (files and modified dates) — told apart by magnitude.</summary>
    private static DateTimeOffset? Epoch(JsonElement e, string key)
    {
        long value = Long(e, key);
        // Zero or negative values, including any unreadable field, mean no timestamp.
        if (value <= 0) return null;
        // Values above 100 billion are read as milliseconds, so 1700000000000 is taken as ms,
        // while 1700000000 is taken as seconds.
        return value > 100_000_000_000
            ? DateTimeOffset.FromUnixTimeMilliseconds(value)
            : DateTimeOffset.FromUnixTimeSeconds(value);
    }

    /// <summary>
    /// All-day values show the date only; others show minutes with a " UTC" suffix, because no
    /// time-zone conversion is applied. A null value gives "", so the field drops out of the
    /// metadata.
    /// </summary>
    private static string Fmt(DateTimeOffset? x, bool allDay)
        => x is { } v
            ? allDay ? v.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                     : v.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC"
            : "";
}
