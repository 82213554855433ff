/*
 * Turns the files of a phone export folder into recovered records: contacts, calls, SMS, MMS with
 * their attachments, a Samsung call and message history, calendar events, blocked numbers and
 * deleted contacts. ReadAsync reads each JSON file in a fixed order through ReadArrayAsync and
 * streams records as it goes. Contacts are first merged across lines and only then yielded, while
 * the call log is read twice: once for call records and once more to add blocked-call counts to
 * the block list. Small helpers read fields leniently, build locators and sort out MMS part names
 * and types.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Reads the bundle the MRP-Agent companion app exports from the phone (contacts, call log, SMS, MMS with their attachments,
/// calendar, blocked numbers, deleted contacts) and turns every entry into a labelled record.
/// </summary>
public sealed class CompanionBundleExtractor : IArtifactExtractor
{
    /// <summary>
    /// Passed to IntegrityScore.Verified for every record built by Record, so it is the provenance
    /// text shown on verified rows.
    /// </summary>
    public const string AgentOrigin = "exported by the owner with MRP-Agent";
    /// <summary>
    /// Shared wording for the "Original deleted" field of contacts and calendar events that carry
    /// the deleted flag.
    /// </summary>
    const string DeletedPendingSync = "Deleted on the phone; still kept by Android until its account syncs the deletion";

    public string Name => "Companion bundle ingest";
    /// <summary>
    /// Message attachments can become photos, videos, audio or documents, and rich-card or
    /// unclassified parts fall back to Document, so the media types are listed next to the plain
    /// record types.
    /// </summary>
    public IReadOnlyCollection<ArtifactType> Produces { get; } =
        [ArtifactType.Contact, ArtifactType.CallLog, ArtifactType.Message, ArtifactType.UnknownBinary,
         ArtifactType.CalendarEvent, ArtifactType.Photo, ArtifactType.Video, ArtifactType.Audio, ArtifactType.Document];

    /// <summary>
    /// An explicit bundle directory in the request wins; otherwise the bundle is expected in a
    /// "companion-bundle" folder inside the output directory.
    /// </summary>
    static string BundleDir(ExtractionContext ctx) =>
        ctx.Request.CompanionBundleDirectory ?? Path.Combine(ctx.Request.OutputDirectory, "companion-bundle");

    /// <summary>
    /// Only the folder has to exist; any of its JSON files may be absent, since ReadArrayAsync
    /// yields nothing for a missing file.
    /// </summary>
    public bool CanHandle(ExtractionContext ctx) => Directory.Exists(BundleDir(ctx));

    // --- one record ----------------------------------------------------------------------------------------------------------

    static RecoveredArtifact Record(string origin, ArtifactType type, string app, string title, string text, DateTimeOffset? when,
        Dictionary<string, string> meta) => new()
    {
        Type = type, Source = ArtifactSource.AppDatabase, Method = RecoveryMethod.UserExport,
        SourceApp = app, Title = title, TextContent = text, ContentTimestampUtc = when,
        Integrity = IntegrityScore.Verified(origin),
        Metadata = new(meta.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)))
        {
            // The initializer runs after the filtered copy, so "App" always holds the app argument
            // even if meta had its own "App". Because blank values are dropped above, callers can
            // put "" into meta for any field that does not apply and that field simply never
            // appears.
            ["App"] = app,
        },
    };

    // --- reading the bundle --------------------------------------------------------------------------------------------------

    public IAsyncEnumerable<RecoveredArtifact> ExtractAsync(ExtractionContext ctx, CancellationToken ct = default) =>
        ReadAsync(BundleDir(ctx), AgentOrigin, ctx.Request.DeviceId, ctx.Warnings, ct);

    /// <summary>
    /// Each section reads its own file and does not depend on the others, so a missing or
    /// unparsable file only removes that section's records. Cancellation reaches the per-element
    /// check in ReadArrayAsync through the attribute on ct.
    /// </summary>
    internal static async IAsyncEnumerable<RecoveredArtifact> ReadAsync(string dir, string origin, string deviceId, IList<string> warnings,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Contacts: the JSON lists each number and email a contact has, so several lines are read into one record per contact.
        var people = new Dictionary<string, Person>(StringComparer.Ordinal);
        // Records are only yielded after the whole file is read, because several lines may add
        // numbers, emails and accounts to the same person.
        await foreach (var line in ReadArrayAsync(Path.Combine(dir, "contacts.json"), ct))
        {
            var name = Str(line, "name");
            var numbers = new List<string>();
            // Current exports give a "numbers" array of objects with an optional type; a lone
            // "number" string is still read when that array is absent.
            if (line.TryGetProperty("numbers", out var nums) && nums.ValueKind == JsonValueKind.Array)
            {
                foreach (var n in nums.EnumerateArray())
                {
                    if (n.ValueKind != JsonValueKind.Object) continue;
                    var num = Str(n, "number");
                    // A number with a type is kept as "number (type)", so the same number under
                    // two types stays as two entries.
                    if (!string.IsNullOrEmpty(num)) numbers.Add(Str(n, "type") is { Length: > 0 } kind ? $"{num} ({kind})" : num);
                }
            }
            else if (Str(line, "number") is { Length: > 0 } legacy) numbers.Add(legacy);
            var emails = Strings(line, "emails").ToList();
            // A deleted contact is not keyed by its id, so it stays apart from the live contacts.
            var deleted = Bool(line, "deleted");
            // Deleted lines never get an id, so they fall to the name-based key with the deleted
            // suffix.
            var contactId = deleted || !line.TryGetProperty("contactId", out var idEl) || idEl.ValueKind != JsonValueKind.Number
                ? (long?)null : idEl.GetInt64();
            // A line with nothing to identify a person is skipped before any key is built, which
            // also ensures that emails[0] further down has an entry whenever name and numbers are
            // both empty.
            if (name.Length == 0 && numbers.Count == 0 && emails.Count == 0) continue;
            // Only lines with an id take the contact's display name, so lines that share an id end
            // up under one name.
            if (contactId is { } id && Str(line, "contactName") is { Length: > 0 } assigned) name = assigned;
            // The NUL prefix keeps id keys from ever equalling a name key, and the NUL suffix
            // keeps a deleted "Alex" apart from a live "Alex". Lines without an id merge by name,
            // then by first number, then by first email.
            var key = contactId is { } cid ? $"\0id:{cid.ToString(CultureInfo.InvariantCulture)}"
                : (name.Length > 0 ? name : numbers.FirstOrDefault() ?? emails.FirstOrDefault() ?? "") + (deleted ? "\0deleted" : "");
            if (!people.TryGetValue(key, out var person))
            {
                // The first line for a key fixes the person's name and deleted flag; later lines
                // only add to the lists and fill empty fields.
                people[key] = person = new Person(name.Length > 0 ? name : numbers.FirstOrDefault() ?? emails[0], deleted);
            }
            foreach (var number in numbers) if (!person.Numbers.Contains(number)) person.Numbers.Add(number);
            foreach (var email in emails) if (!person.Emails.Contains(email)) person.Emails.Add(email);
            foreach (var address in Strings(line, "addresses")) if (!person.Addresses.Contains(address)) person.Addresses.Add(address);
            // The ??= fields keep the first non-empty value seen for the person; later lines
            // cannot replace it.
            person.Organization ??= Str(line, "organization") is { Length: > 0 } org ? org : null;
            person.JobTitle ??= Str(line, "jobTitle") is { Length: > 0 } job ? job : null;
            person.Note ??= Str(line, "note") is { Length: > 0 } note ? note : null;
            person.Birthday ??= Str(line, "birthday") is { Length: > 0 } bday ? bday : null;
            // One starred line is enough to mark the merged person as a favourite.
            person.Starred |= Bool(line, "starred");
            // "Saved in" names the accounts the contact was stored under.
            if (GalteNia.Core.Recovery.AppNames.Of(Str(line, "account")) is { } saved && !person.Accounts.Contains(saved)) person.Accounts.Add(saved);
        }
        foreach (var person in people.Values)
        {
            // The text joins name, numbers, emails and organization with " · ", dropping empty
            // parts; contacts carry no timestamp.
            yield return Record(origin, ArtifactType.Contact, "Contacts", person.Name,
                string.Join(" · ", new[] { person.Name }.Concat(person.Numbers).Concat(person.Emails).Append(person.Organization ?? "")
                    .Where(x => x.Length > 0)),
                null, new Dictionary<string, string>
                {
                    ["Name"] = person.Name,
                    ["Phone"] = string.Join("; ", person.Numbers),
                    ["Email"] = string.Join("; ", person.Emails),
                    ["Address"] = string.Join("; ", person.Addresses),
                    ["Organization"] = person.Organization ?? "",
                    ["Job title"] = person.JobTitle ?? "",
                    ["Birthday"] = person.Birthday ?? "",
                    ["Note"] = person.Note ?? "",
                    ["Favourite"] = person.Starred ? "Yes" : "",
                    ["Saved in"] = string.Join(", ", person.Accounts),
                    ["Original deleted"] = person.Deleted ? DeletedPendingSync : "",
                });
        }

        // Call log: one record per entry of the phone's call log.
        await foreach (var line in ReadArrayAsync(Path.Combine(dir, "calllog.json"), ct))
        {
            var number = Str(line, "number");
            var type = Long(line, "type");
            // The numeric codes follow Android's call log types; any other value leaves the
            // direction empty, and the text then just says "call".
            var direction = type switch { 1 => "Incoming", 2 => "Outgoing", 3 => "Missed", 4 => "Voicemail", 5 => "Rejected",
                6 => "Blocked", 7 => "Answered on another device", _ => "" };
            var duration = Long(line, "duration");
            // Negative durations are clamped to zero before formatting, e.g. 3725 seconds gives
            // "1:02:05".
            var span = TimeSpan.FromSeconds(Math.Max(0, duration)).ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);
            var name = Str(line, "name");
            // Order of choice: a hidden call without a number is "Private number", then "name
            // (number)", then the number alone, then the name alone, then "Unknown number".
            var party = Bool(line, "hidden") && number.Length == 0 ? "Private number"
                : name.Length > 0 && number.Length > 0 ? $"{name} ({number})" : (number.Length > 0 ? number : (name.Length > 0 ? name : "Unknown number"));
            var video = Bool(line, "video");
            var verb = (direction.Length > 0 ? $"{direction} " : "") + (video ? "video call" : "call");
            var app = Str(line, "app");
            // Calls placed through the system dialer or telecom packages are filed under "Phone";
            // any other package is mapped to an app name.
            yield return Record(origin, ArtifactType.CallLog, app is { Length: > 0 } && app is not ("com.android.phone" or "com.android.server.telecom")
                ? GalteNia.Core.Recovery.AppNames.Of(app) : "Phone",
                $"Call · {party}",
                $"{char.ToUpperInvariant(verb[0])}{verb[1..]} with {party}" + (duration > 0 ? $", {span}" : ""),
                Epoch(line, "date"), new Dictionary<string, string>
                {
                    ["Direction"] = direction, ["With"] = party, ["Duration"] = duration > 0 ? span : "", ["Video"] = video ? "Yes" : "",
                    ["Location"] = Str(line, "location"), ["SIM"] = Str(line, "simAccount"),
                });
        }

        // SMS: one record per message, word-for-word what the phone's own sms store held.
        await foreach (var line in ReadArrayAsync(Path.Combine(dir, "sms.json"), ct))
        {
            var address = Str(line, "address");
            var body = Str(line, "body");
            var type = Long(line, "type");
            // Codes follow Android's SMS box types; unknown codes leave the direction empty and
            // the message is treated as received.
            var direction = type switch { 1 => "Received", 2 => "Sent", 3 => "Draft", 4 => "Sending", 5 => "Failed to send", 6 => "Queued",
                _ => "" };
            // Drafts and messages that were queued, sending or failed all count as outgoing, so
            // their address is stored under "To".
            var sent = direction is "Sent" or "Sending" or "Failed to send" or "Queued" or "Draft";
            var conversation = address.Length > 0 ? address : "Unknown sender";
            // A chat app's package gives the message to "Messages" and names that app in "Sent by
            // app"; see MessagingApp.
            var (app, sentBy) = MessagingApp(Str(line, "app"));
            yield return Record(origin, ArtifactType.Message, app, $"{conversation}: {Snip(body)}", body,
                Epoch(line, "date"), new Dictionary<string, string>
                {
                    ["Sent by app"] = sentBy, ["Conversation"] = conversation, ["Direction"] = direction,
                    [sent ? "To" : "From"] = conversation,
                    ["Read"] = line.TryGetProperty("read", out _) && !sent ? (Bool(line, "read") ? "Yes" : "No") : "",
                    ["Kind"] = "SMS",
                });
        }

        // MMS: sender and recipients beside the subject and text, with attachments carried when the agent had the parts on disk.
        var partsRoot = Path.Combine(dir, "mms-parts");
        await foreach (var line in ReadArrayAsync(Path.Combine(dir, "mms.json"), ct))
        {
            var box = Long(line, "box");
            // MMS boxes use only codes 1 to 4; anything else gives an empty direction and is
            // treated as received.
            var direction = box switch { 1 => "Received", 2 => "Sent", 3 => "Draft", 4 => "Sending", _ => "" };
            var sent = direction is "Sent" or "Draft" or "Sending";
            var from = Strings(line, "from").ToList();
            var to = Strings(line, "to").ToList();
            // Outgoing messages show their recipients; an incoming message with more than one
            // recipient is a group, so the sender is listed with the recipients; duplicates are
            // removed.
            var parties = (sent ? to : (to.Count > 1 ? from.Concat(to) : from)).Distinct().ToList();
            var conversation = parties.Count > 0 ? string.Join(", ", parties) : "Unknown sender";
            var subject = Str(line, "subject");
            var text = string.Join("\n", new[] { subject, Str(line, "text") }.Where(x => x.Length > 0));
            var when = Epoch(line, "date");
            // Parts whose files came in the bundle, with the size measured on disk and the record
            // type derived from the MIME type.
            var copiedParts = new List<(string Name, string File, long Size, ArtifactType Type)>();
            // Parts only listed on the phone: they keep the phone's own part URI and are read from there.
            var parts = new List<(string Name, string Uri, ArtifactType Type)>();
            var richCards = new List<string>();
            // Counts parts that had neither a usable file in the bundle nor a phone part URI.
            var lost = 0;
            if (line.TryGetProperty("parts", out var partsEl) && partsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var part in partsEl.EnumerateArray())
                {
                    var stored = Str(part, "file");
                    if (stored.Length == 0)
                    {
                        // No file came with the part, but the agent recorded the part's URI on the phone.
                        var device = Str(part, "device");
                        if (device is { Length: > 0 } && device.StartsWith("content://mms/part/", StringComparison.Ordinal))
                        {
                            var partId = device[(device.LastIndexOf('/') + 1)..];
                            var synthetic = $"part-{partId}{MimeTypes.Extension(Str(part, "type"), Str(part, "name"))}";
                            var kindOfSyn = PartType(Str(part, "type"), synthetic);
                            parts.Add((PartName(Str(part, "name"), synthetic), device, kindOfSyn));
                            continue;
                        }
                    }
                    var fileName = stored.Length > 0 ? Path.GetFullPath(Path.Combine(dir, stored)) : "";
                    // The bundle's relative path is resolved and accepted only if it lies under
                    // the mms-parts folder (compared without case) and the file exists; anything
                    // else is counted as not copied.
                    if (fileName.Length == 0 || !fileName.StartsWith(Path.GetFullPath(partsRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(fileName))
                    {
                        lost++;
                        continue;
                    }
                    var mimeType = Str(part, "type");
                    // RCS business-message parts are not attachments: their JSON text is pulled
                    // out and appended to the message body.
                    if (mimeType.StartsWith("application/vnd.gsma.botmessage", StringComparison.OrdinalIgnoreCase))
                    {
                        var cardText = RichCardText(fileName);
                        if (cardText is { Length: > 0 }) richCards.Add(cardText);
                        continue;
                    }
                    copiedParts.Add((PartName(Str(part, "name"), fileName), fileName, new FileInfo(fileName).Length, PartType(mimeType, fileName)));
                }
            }
            // Card text goes after the subject and message text, one item per line, so it also
            // feeds the preview.
            if (richCards.Count > 0) text = string.Join("\n", new[] { text }.Concat(richCards).Where(x => x.Length > 0));
            var attached = copiedParts.Count + parts.Count;
            // With no text, the preview counts attachments, e.g. two parts give "[2 attachments]";
            // a message with neither shows "(empty)".
            var preview = text.Length > 0 ? Snip(text) : attached > 0 ? $"[{attached} attachment{(attached == 1 ? "" : "s")}]" : "(empty)";
            var (mmsApp, mmsSentBy) = MessagingApp(Str(line, "app"));
            var meta = new Dictionary<string, string>
            {
                ["Conversation"] = conversation, ["Direction"] = direction, [sent ? "To" : "From"] = conversation, ["Kind"] = "MMS",
                ["Sent by app"] = mmsSentBy, ["Subject"] = subject,
                ["Attachments"] = string.Join("; ", copiedParts.Select(f => f.Name).Concat(parts.Select(p => p.Name))),
                ["Business message"] = richCards.Count > 0 ? "RCS rich card (text shown above)" : "",
                ["Attachments not copied"] = lost > 0 ? lost.ToString(CultureInfo.InvariantCulture) : "",
            };
            var message = Record(origin, ArtifactType.Message, mmsApp, $"{conversation}: {preview}", text, when, meta);
            // The first attachment also rides in the message row's own locator; every attachment gets its own row below.
            if (copiedParts.Count > 0)
            {
                // Copied files are preferred for the message's own locator because they can be
                // read from the host; a part left on the phone is used only when none was copied.
                message = message with { AttachmentLocator = Local(copiedParts[0].File, copiedParts[0].Name, copiedParts[0].Size) };
            }
            else if (parts.Count > 0)
            {
                message = message with { AttachmentLocator = OnPhone(parts[0].Uri, parts[0].Name, deviceId) };
            }
            yield return message;
            // Parts still on the phone get a device locator, no size and a partial score with
            // value 0, since nothing was read or checked yet.
            foreach (var part in parts)
            {
                yield return new RecoveredArtifact
                {
                    Type = part.Type, Source = ArtifactSource.AppDatabase, Method = RecoveryMethod.UserExport,
                    SourceApp = mmsApp, Title = part.Name, OriginalPath = $"MMS attachments/{FileTypes.SafeFileName(conversation, "conversation")}/{part.Name}",
                    ContentTimestampUtc = when, Locator = OnPhone(part.Uri, part.Name, deviceId),
                    Integrity = new IntegrityScore(IntegrityLevel.Partial, 0, "listed by the phone's Messages provider; read and checked when saved"),
                    Metadata = new() { ["App"] = mmsApp, ["Conversation"] = conversation, ["Attached to"] = $"MMS {(sent ? "sent to " : "from ")}{conversation}", ["Listed on device"] = deviceId },
                };
            }
            // Copied parts are verified like the rest of the bundle, and their locator covers the
            // whole file from offset 0.
            foreach (var (attName, fileName, size, attType) in copiedParts)
            {
                yield return new RecoveredArtifact
                {
                    Type = attType, Source = ArtifactSource.AppDatabase, Method = RecoveryMethod.UserExport,
                    SourceApp = mmsApp, Title = attName, OriginalPath = $"MMS attachments/{FileTypes.SafeFileName(conversation, "conversation")}/{attName}",
                    SizeBytes = size, ContentTimestampUtc = when, Locator = Local(fileName, attName, size),
                    Integrity = IntegrityScore.Verified(origin),
                    Metadata = new() { ["App"] = mmsApp, ["Conversation"] = conversation, ["Attached to"] = $"MMS {(sent ? "sent to " : "from ")}{conversation}" },
                };
            }
        }
        // Samsung's call and message history: entries the phone's call log and message store may no longer hold.
        await foreach (var line in ReadArrayAsync(Path.Combine(dir, "history.json"), ct))
        {
            // Every history row is labelled by its number, falling back to "Unknown number", for
            // both calls and messages.
            var number = Str(line, "number") is { Length: > 0 } n ? n : "Unknown number";
            var when = Epoch(line, "date");
            // Lines with kind "call" become call records; all other lines are read as messages.
            if (Str(line, "kind") == "call")
            {
                var secs = Long(line, "duration");
                var type = Long(line, "type");
                // Only these five type codes get a direction; others produce plain "Call with …".
                var direction = type switch { 1 => "Incoming", 2 => "Outgoing", 3 => "Missed", 5 => "Rejected", 6 => "Blocked", _ => "" };
                yield return Record(origin, ArtifactType.CallLog, "Phone", $"Call · {number}",
                    $"{(direction.Length > 0 ? $"{direction} call" : "Call")} with {number}{(secs > 0 ? $", {TimeSpan.FromSeconds(secs).ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)}" : "")}",
                    when, new Dictionary<string, string>
                    {
                        ["Direction"] = direction, ["With"] = number, ["Found in"] = "Samsung call and message history",
                        ["Original deleted"] = "Probably: Samsung's history still lists this call, but the phone's call log no longer holds it",
                    });
                continue;
            }
            var chat = Bool(line, "chat");
            var text = Str(line, "text");
            var incoming = Long(line, "type") == 1;
            // Samsung's history keeps only a message's start, so the text gets a trailing ellipsis
            // and the verified score from Record is replaced by a partial one at 0.5. Type 1 is
            // incoming, every other type is treated as sent.
            yield return Record(origin, ArtifactType.Message, "Samsung Messages", $"{number}: {Snip(text)}", text.Length > 0 ? $"{text} …" : "(no text kept)", when,
                new Dictionary<string, string>
                {
                    ["Conversation"] = number, ["Direction"] = incoming ? "Received" : "Sent", [incoming ? "From" : "To"] = number,
                    ["Kind"] = chat ? "Chat message (RCS)" : "SMS",
                    ["Found in"] = "Samsung call and message history (keeps only the first characters)",
                    ["Original deleted"] = chat ? "Possibly: Samsung's history lists this chat message; chat messages are kept outside the SMS store, so it may still be on the phone"
                        : "Probably: Samsung's history still lists this message, but the phone's messages no longer hold it",
                }) with { Integrity = IntegrityScore.Partial(0.5, "only the first characters of the message are kept in Samsung's history") };
        }

        // Calendar events.
        await foreach (var line in ReadArrayAsync(Path.Combine(dir, "calendar.json"), ct))
        {
            var title = Str(line, "title") is { Length: > 0 } t ? t : "(no title)";
            // Only a JSON true marks an all-day event; strings or numbers do not.
            var allDay = line.TryGetProperty("allDay", out var ad) && ad.ValueKind == JsonValueKind.True;
            // All-day events show only the date, others date and time with a "UTC" suffix; a
            // missing time gives "", so the field is dropped.
            static string When(DateTimeOffset? x, bool day)
            {
                if (x is null) return "";
                return day ? x.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : x.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
            }

            var start = Epoch(line, "start");
            var end = Epoch(line, "end");
            var location = Str(line, "location");
            var deleted = Bool(line, "deleted");
            yield return Record(origin, ArtifactType.CalendarEvent, "Calendar", title,
                string.Join(" · ", new[] { title, When(start, allDay), location, Str(line, "description") }.Where(x => x.Length > 0)),
                start, new Dictionary<string, string>
                {
                    ["Kind"] = "Event", ["Calendar"] = Str(line, "calendar"), ["Start"] = When(start, allDay),
                    ["End"] = allDay ? "" : When(end, allDay), ["All day"] = allDay ? "Yes" : "", ["Location"] = location,
                    ["Repeats"] = Str(line, "repeats"), ["Original deleted"] = deleted ? DeletedPendingSync : "",
                });
        }

        // Blocked numbers: the block list keeps only the number; blocked calls in the call list add how often, when and by which app.
        var blockedCalls = new Dictionary<string, (int Count, long Latest, string App)>(StringComparer.Ordinal);
        // The call log is read a second time, taking only type 6 entries (the same code shown as
        // "Blocked" above) that have a number.
        await foreach (var check in ReadArrayAsync(Path.Combine(dir, "calllog.json"), ct))
        {
            if (Long(check, "type") != 6 || Str(check, "number") is not { Length: > 0 } phone) continue;
            // Keys by the last ten digits so that a call logged as "+15550109999" and a block-list
            // entry of "5550109999" meet.
            var key = NumberKey(phone);
            if (key.Length == 0) continue;
            var when = Long(check, "date");
            var app = Str(check, "app");
            var from = app is { Length: > 0 } && app is not ("com.android.phone" or "com.android.server.telecom")
                ? GalteNia.Core.Recovery.AppNames.Of(app) : "Phone";
            // A key not yet seen gives the default tuple, so the first call starts the count at 1
            // and sets Latest to its date.
            var seen = blockedCalls.GetValueOrDefault(key);
            // The app comes from the newest call; on equal dates the later line in the file wins.
            blockedCalls[key] = (seen.Count + 1, Math.Max(seen.Latest, when), when >= seen.Latest ? from : seen.App);
        }
        await foreach (var line in ReadArrayAsync(Path.Combine(dir, "blocked.json"), ct))
        {
            if (Str(line, "number") is not { Length: > 0 } number) continue;
            var e164 = Str(line, "e164");
            var meta = new Dictionary<string, string> { ["Kind"] = "Blocked number", ["Number"] = number };
            if (e164.Length > 0 && e164 != number) meta["International format"] = e164;
            (int Count, long Latest, string App)? target = null;
            // The number as stored is tried first, then its international form, and the first key
            // that has blocked calls is used.
            foreach (var key in new[] { NumberKey(number), NumberKey(e164) })
            {
                if (key.Length > 0 && blockedCalls.TryGetValue(key, out var match)) { target = match; break; }
            }
            var title = $"Blocked number: {number}";
            DateTimeOffset? when = null;
            if (target is { } hit)
            {
                // The latest call date is read as Unix milliseconds; without a date the record
                // keeps no timestamp.
                var latest = hit.Latest > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(hit.Latest).UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC" : "";
                meta["Blocked calls"] = hit.Count.ToString(CultureInfo.InvariantCulture);
                if (latest.Length > 0) { meta["Last blocked call"] = latest; when = DateTimeOffset.FromUnixTimeMilliseconds(hit.Latest); }
                meta["Blocked by app"] = hit.App;
                // E.g. three blocked calls through the phone app read "Blocked number: … · 3
                // blocked call(s), last … UTC · via Phone".
                title += $" · {hit.Count} blocked call(s)" + (latest.Length > 0 ? $", last {latest}" : "") + $" · via {hit.App}";
            }
            meta["Note"] = "The phone keeps only the number on its block list — not who added it, when, or from which app.";
            yield return Record(origin, ArtifactType.Contact, "Blocked numbers", number, title, when, meta);
        }

        // Deleted contacts.
        await foreach (var line in ReadArrayAsync(Path.Combine(dir, "deleted-contacts.json"), ct))
        {
            // Rows in this file hold only a deletion time, so each record says a contact was
            // deleted without naming anyone.
            var deletedAt = Epoch(line, "deletedAt");
            var deletedShown = deletedAt is { } d ? d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC" : "";
            yield return Record(origin, ArtifactType.Contact, "Contacts", "Deleted contact",
                deletedShown.Length > 0 ? $"A contact was deleted on {deletedShown}. Its name and numbers were already removed from the phone." : "A contact was deleted from the phone.",
                deletedAt, new Dictionary<string, string>
                {
                    ["Kind"] = "Deleted contact", ["Deleted"] = deletedShown, ["Original deleted"] = "Purged from the phone's contacts (name and numbers gone)",
                });
        }

        // The media manifest is only counted; the photos and videos themselves are copied from the phone's storage.
        var mediaItems = 0;
        // The manifest's entries are only counted, and the count reaches the user as a warning,
        // not as records.
        await foreach (var check in ReadArrayAsync(Path.Combine(dir, "media-manifest.json"), ct)) mediaItems++;
        if (mediaItems > 0) warnings.Add($"MRP-Agent listed {mediaItems:N0} photos/videos on the phone; they are copied directly from its storage, not from the agent's list.");
    }

    // A missing file, a file that is not JSON, or JSON that is not an array yields nothing.
    static async IAsyncEnumerable<JsonElement> ReadArrayAsync(string path, [EnumeratorCancellation] CancellationToken ct)
    {
        if (!File.Exists(path)) yield break;
        JsonDocument doc;
        try
        {
            // Only JSON errors are caught here, and the whole file is read into memory before
            // parsing.
            doc = JsonDocument.Parse(await File.ReadAllTextAsync(path, ct));
        }
        catch (JsonException)
        {
            yield break;
        }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array) yield break;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Cancellation is checked between elements, so a large array can be stopped part
                // way.
                ct.ThrowIfCancellationRequested();
                // Each element is cloned because the document is disposed after the loop, and
                // elements of a disposed document can no longer be read.
                yield return item.Clone();
            }
        }
    }

    /// <summary>
    /// Builds a display file name from the name the phone stored for a part, falling back to the
    /// local file's name.
    /// </summary>
    internal static string PartName(string stored, string local)
    {
        var fallback = Path.GetFileName(local);
        if (stored.Length == 0) return fallback;
        // Back slashes are turned into slashes so the last path segment can be found in either
        // style; "photo.jpg?x=1" ends up as "photo.jpg".
        var name = stored.Replace('\\', '/').TrimEnd('/');
        name = name[(name.LastIndexOf('/') + 1)..];
        var cut = name.IndexOfAny(['?', '#']);
        if (cut >= 0) name = name[..cut];
        if (name.Length == 0) return fallback;
        // The dot counts toward the six, so an extension like ".backup" is treated as missing and
        // the fallback's extension is appended.
        if (!Path.HasExtension(name) || Path.GetExtension(name).Length > 6) name += Path.GetExtension(fallback); // "content://mms/part/962" has no extension of its own
        return FileTypes.SafeFileName(name, fallback);
    }

    /// <summary>
    /// The MIME prefix decides first, compared without case; otherwise the file name is classified,
    /// and anything unclassified counts as Document, e.g. "application/pdf" with "report.pdf"
    /// depends on FileTypes.Classify.
    /// </summary>
    internal static ArtifactType PartType(string mime, string local)
    {
        var type = mime.ToLowerInvariant();
        if (type.StartsWith("image/", StringComparison.Ordinal)) return ArtifactType.Photo;
        if (type.StartsWith("video/", StringComparison.Ordinal)) return ArtifactType.Video;
        if (type.StartsWith("audio/", StringComparison.Ordinal)) return ArtifactType.Audio;
        var byName = FileTypes.Classify(Path.GetFileName(local));
        return byName is ArtifactType.UnknownBinary or ArtifactType.Unknown ? ArtifactType.Document : byName;
    }

    /// <summary>
    /// Mutable collector for one merged contact; the lists keep first-seen order and are
    /// de-duplicated by the caller.
    /// </summary>
    private sealed class Person(string name, bool deleted)
    {
        public string Name { get; } = name;
        public bool Deleted { get; } = deleted;
        public List<string> Numbers { get; } = [];
        public List<string> Emails { get; } = [];
        public List<string> Addresses { get; } = [];
        public List<string> Accounts { get; } = [];
        public string? Organization, JobTitle, Note, Birthday;
        public bool Starred;
    }

    // --- what one line has to be read as ------------------------------------------------------------------------------------

    static (string App, string SentBy) MessagingApp(string package)
    {
        var owner = GalteNia.Core.Recovery.AppNames.Of(package);
        if (owner is null) return ("Messages", "");
        return GalteNia.Core.Recovery.ResultCategories.IsChatApp(owner) || GalteNia.Core.Recovery.ResultCategories.IsChatApp(package)
            ? ("Messages", owner) : (owner, "");
    }

    /// <summary>
    /// Points at content still on the phone; a length of -1 is used because the size is not known
    /// yet.
    /// </summary>
    static ContentLocator OnPhone(string uri, string name, string deviceId) => new()
    {
        Kind = ContentLocatorKind.DeviceFile, Path = uri, DeviceId = deviceId, Length = -1, FileName = name,
    };

    /// <summary>
    /// Points at a whole bundle file on the host, from offset 0 over its full size.
    /// </summary>
    static ContentLocator Local(string path, string name, long size) => new()
    {
        Kind = ContentLocatorKind.HostFileRange, Path = path, Offset = 0, Length = size, FileName = name,
    };

    /// <summary>
    /// Only a JSON true counts; "true" as a string, 1 or a missing key all give false.
    /// </summary>
    static bool Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Yields the non-empty strings of an array property; other element kinds are skipped, and a
    /// missing or non-array property yields nothing.
    /// </summary>
    static IEnumerable<string> Strings(JsonElement e, string k)
    {
        if (!e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Array) yield break;
        foreach (var item in v.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } s) yield return s;
    }

    /// <summary>
    /// Short texts are kept whole; longer ones keep 77 characters plus "…", e.g. a 100-character
    /// body becomes 78 characters. Line breaks become spaces either way.
    /// </summary>
    static string Snip(string s) => s.Length <= 80 ? s.ReplaceLineEndings(" ") : s[..77].ReplaceLineEndings(" ") + "…";

    /// <summary>
    /// Never returns null: missing or null values give "", and numbers, booleans or objects come
    /// back as their JSON text.
    /// </summary>
    static string Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) ? (v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Null or JsonValueKind.Undefined => "", var kind => v.ToString() }) : "";

    /// <summary>
    /// Missing, non-numeric or non-integer values and numbers too large for a long all read as 0.
    /// </summary>
    static long Long(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    static DateTimeOffset? Epoch(JsonElement e, string k)
    {
        var v = Long(e, k);
        // Zero and negative values mean "no time". Values above 100,000,000,000 are read as
        // milliseconds and smaller ones as seconds, e.g. 1,700,000,000 is read as seconds and
        // 1,700,000,000,000 as milliseconds.
        return v <= 0 ? null : v > 100_000_000_000 ? DateTimeOffset.FromUnixTimeMilliseconds(v) : DateTimeOffset.FromUnixTimeSeconds(v);
    }

    // Digits only, at most the last ten, so a number matches with or without its country code.
    internal static string NumberKey(string? n)
    {
        var digits = new string((n ?? "").Where(char.IsDigit).ToArray());
        // E.g. "+1 (555) 010-9999" gives "15550109999", which is cut to "5550109999"; a text with
        // no digits gives "", which callers skip.
        return digits.Length <= 10 ? digits : digits[^10..];
    }

    /// <summary>
    /// An RCS rich card's text: every non-empty "title", "description" and "text" string in the card's JSON, in order and
    /// without repeats.
    /// </summary>
    internal static string? RichCardText(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // At most the first 64 KiB are read; if that cut leaves invalid JSON, the
            // JsonException below makes the method return null.
            var buffer = new byte[Math.Min(stream.Length, 64 * 1024)];
            var total = 0;
            int read;
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0) total += read;
            using var doc = JsonDocument.Parse(buffer.AsMemory(0, total));
            var lines = new List<string>();
            Collect(doc.RootElement);
            // A card with no matching strings gives null, so the caller adds no card text.
            return lines.Count > 0 ? string.Join("\n", lines) : null;

            void Collect(JsonElement e)
            {
                if (e.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in e.EnumerateObject())
                    {
                        // Strings under other keys are ignored, and any non-matching value is
                        // searched recursively, so texts nested at any depth inside objects and
                        // arrays are found.
                        if (p.Value.ValueKind == JsonValueKind.String && p.Name is "title" or "description" or "text" && p.Value.GetString() is { Length: > 0 } s && !lines.Contains(s))
                            lines.Add(s.Trim());
                        else Collect(p.Value);
                    }
                }
                else if (e.ValueKind == JsonValueKind.Array) foreach (var item in e.EnumerateArray()) Collect(item);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
