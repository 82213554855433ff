/*
 * Reads a BlackBerry IPD backup from disk and turns its records into recovered artifacts.
 * ExtractAsync loads the whole file, and Parse walks the header, the table of store names and the
 * records into an IpdBackup. Any fault Parse meets comes back as a Problem string next to the
 * records read before it. Records are grouped by database id, and TypeOf maps each store's name to
 * an artifact type. Unrecognised stores give one Summary artifact each; the rest give one artifact
 * per record from Build. Build sorts the readable strings from Values into phones, e-mails and
 * plain words, and takes its time from Timestamp.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// BlackBerry "Inter@ctive Pager Backup/Restore" files (.ipd) read in place.
/// <para>
/// The file holds a fixed header, a table of record-store names, then records of
/// (database, length, attributes) and typed fields.
/// </para>
/// <para>
/// Fields are read <em>by their content</em> rather than by their code: every field
/// is asked whether it is a phone number, an e-mail address or text, and every
/// artifact is marked partial. A record's time is the first instant that is
/// plausible in milliseconds <em>or</em> seconds since 1970.
/// </para>
/// </summary>
public sealed class BlackBerryIpdExtractor : IArtifactExtractor
{
    /// <summary>
    /// These are the exact header bytes, trailing newline included; Parse requires the file to
    /// start with them and reads on from just after them.
    /// </summary>
    public static ReadOnlySpan<byte> Magic => "Inter@ctive Pager Backup/Restore File\n"u8;

    public string Name => "BlackBerry backup";

    public IReadOnlyCollection<ArtifactType> Produces
    {
        get;
    } = [
        ArtifactType.Contact, ArtifactType.Message, ArtifactType.CallLog,
        ArtifactType.CalendarEvent, ArtifactType.Note, ArtifactType.Email,
        ArtifactType.Url, ArtifactType.UnknownBinary,
    ];

    /// <summary>
    /// The choice rests on the session's imported kind, not the file bytes; a file without the
    /// header still reaches Parse, which returns it with a Problem and no records.
    /// </summary>
    public bool CanHandle(ExtractionContext ctx) => ctx.Session.Device.ImportedKind is ImportedSourceKind.BlackBerryBackup;

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(ExtractionContext ctx, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var file = ctx.Session.Device.ImportedPath!;
        ctx.Progress?.Report(new() { Stage = Name, CurrentItem = file });
        IpdBackup backup;
        try
        {
            // The filter keeps cancellation out of the catch so it still propagates; any other
            // failure becomes a warning and an empty result.
            backup = Parse(await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            ctx.Warnings.Add($"BlackBerry backup '{Path.GetFileName(file)}' could not be read: {ex.Message}");
            yield break;
        }
        // A Problem does not stop extraction: records parsed before the fault are still yielded.
        if (backup.Problem is not null)
            ctx.Warnings.Add($"BlackBerry backup '{Path.GetFileName(file)}': {backup.Problem}");

        var byDatabase = backup.Records.GroupBy(r => r.DatabaseId).ToDictionary(g => g.Key, g => g.ToList());
        var contacts = 0;
        var messages = 0;
        var calls = 0;
        var calendar = 0;
        var memos = 0;
        var other = 0;
        foreach (var (databaseId, records) in byDatabase)
        {
            ct.ThrowIfCancellationRequested();
            // An id beyond the name table, e.g. 7 with five names, becomes "Database 7", which
            // TypeOf maps to UnknownBinary.
            var name = databaseId < backup.Databases.Count ? backup.Databases[databaseId] : $"Database {databaseId}";
            var type = TypeOf(name);
            // The requested-type filter runs once per store, before any record of it is built.
            if (!ctx.Request.Wants(type))
                continue;
            if (type == ArtifactType.UnknownBinary)
            {
                yield return Summary(name, records, file);
                other++;
                continue;
            }
            foreach (var record in records)
            {
                ct.ThrowIfCancellationRequested();
                // Build returns null for a record with neither readable text nor a timestamp; such
                // records are skipped and not counted.
                if (Build(type, name, record, file) is not { } artifact)
                    continue;
                // Email and Url artifacts land in the default branch and count as other, which the
                // closing summary does not report.
                switch (type)
                {
                    case ArtifactType.Contact:
                        contacts++;
                        break;
                    case ArtifactType.Message:
                        messages++;
                        break;
                    case ArtifactType.CallLog:
                        calls++;
                        break;
                    case ArtifactType.CalendarEvent:
                        calendar++;
                        break;
                    case ArtifactType.Note:
                        memos++;
                        break;
                    default:
                        other++;
                        break;
                }
                yield return artifact;
            }
        }

        // "No records" is reported only for a clean parse with zero records. The count summary
        // appears only if a contact, message, call, calendar or memo artifact was yielded.
        if (backup.Records.Count == 0 && backup.Problem is null)
            ctx.Warnings.Add($"BlackBerry backup '{Path.GetFileName(file)}' holds no records.");
        else if (contacts + messages + calls + calendar + memos > 0)
            ctx.Warnings.Add($"BlackBerry backup: {contacts:N0} contact(s), {messages:N0} message(s), {calls:N0} call(s), " +
                             $"{calendar:N0} calendar entr{(calendar == 1 ? "y" : "ies")}, {memos:N0} memo(s). Fields are read by their " +
                             "content (numbers, e-mails, dates, text), not by BlackBerry's field codes — check them against the device.");
    }

    // -- mapping ---------------------------------------------------------------

    private static RecoveredArtifact? Build(ArtifactType type, string db, IpdRecord r, string file)
    {
        // The texts are distinct and in field order, so words is also distinct; each string lands
        // in exactly one of phones, e-mails or words.
        var texts = Values(r);
        var when = Timestamp(r);
        var phones = texts.Where(IsPhone).Distinct().ToList();
        var emails = texts.Where(IsEmail).Distinct().ToList();
        var words = texts.Where(t => !IsPhone(t) && !IsEmail(t)).ToList();
        // A record with only a timestamp is still kept, and its title then falls back to the
        // per-type default.
        if (texts.Count == 0 && when is null)
            return null;

        var meta = new Dictionary<string, string> { ["App"] = "BlackBerry", ["Database"] = db, ["In backup"] = Path.GetFileName(file) };
        meta["Record id"] = r.UniqueId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (when is { } t)
            meta[type switch { ArtifactType.CalendarEvent => "Start", ArtifactType.CallLog => "Time", _ => "Date" }] = Stamp(t);

        string title;
        string? body = null;
        switch (type)
        {
            case ArtifactType.Contact:
                // The name is the word with the most letters: "Jane Smith" (9) beats "Apt 4B" (4);
                // ties keep the earlier field. Only the first other word becomes "Other".
                var name = words.OrderByDescending(LetterCount).FirstOrDefault();
                if (name is not null)
                    meta["Name"] = name;
                PutMany(meta, "Phone", phones);
                PutMany(meta, "Email", emails);
                // A contact has no body, so its TextContent falls back to all its texts joined.
                if (words.Where(t => t != name).FirstOrDefault() is { } note)
                    meta["Other"] = note;
                title = name ?? phones.FirstOrDefault() ?? emails.FirstOrDefault() ?? "Contact";
                break;

            case ArtifactType.Message:
                var sender = phones.FirstOrDefault() ?? emails.FirstOrDefault();
                // The message text is the longest word; the sender is the first phone, otherwise
                // the first e-mail.
                var text = words.OrderByDescending(t => t.Length).FirstOrDefault() ?? "";
                if (sender is not null)
                    meta["Number"] = sender;
                title = (sender ?? "Message") + ": " + Snip(text);
                body = text;
                break;

            case ArtifactType.CallLog:
                var number = phones.FirstOrDefault();
                var caller = words.OrderByDescending(LetterCount).FirstOrDefault();
                if (number is not null)
                    meta["Number"] = number;
                if (caller is not null)
                    meta["Name"] = caller;
                // Trim drops the trailing space when there is neither a caller nor a number,
                // leaving "Call".
                title = ("Call " + (caller ?? number ?? "")).Trim();
                body = string.Join("\n", texts);
                break;

            case ArtifactType.CalendarEvent:
                var subject = words.OrderByDescending(t => t.Length).FirstOrDefault();
                if (subject is not null)
                    meta["Subject"] = subject;
                // Among the words other than the subject, the one with the most letters is shown
                // as location or details.
                if (words.Where(t => t != subject).OrderByDescending(LetterCount).FirstOrDefault() is { } where)
                    meta["Location / details"] = where;
                title = subject ?? "Calendar entry";
                body = string.Join("\n", texts);
                break;

            default: // memos, tasks and the rest: all texts form the body, the first text names it
                body = string.Join("\n", texts);
                PutMany(meta, "Email", emails);
                var memo = words.FirstOrDefault();
                // The title is the first word, otherwise a snippet of the body (e.g. when there
                // are only phones or e-mails), otherwise the store name.
                title = memo is { Length: > 0 } ? Snip(memo) : body.Length > 0 ? Snip(body) : db;
                break;
        }

        return new RecoveredArtifact
        {
            Type = type, Source = ArtifactSource.CommandLine, Method = RecoveryMethod.UserExport,
            Title = title, TextContent = body is {Length: > 0} ? body : string.Join("\n", texts),
            SourceApp = "BlackBerry · " + db, ContentTimestampUtc = when,
            Integrity = IntegrityScore.Partial(0.5, "read from the BlackBerry record by field content (numbers, e-mails, dates, text); not decoded by field code"),
            Metadata = meta,
        };
    }

    /// <summary>
    /// The text covers only the first 50 records, one line each with the record's values joined by
    /// " · "; records with no readable value add no line.
    /// </summary>
    private static RecoveredArtifact Summary(string db, List<IpdRecord> records, string file) => new()
    {
        Type = ArtifactType.UnknownBinary, Source = ArtifactSource.CommandLine, Method = RecoveryMethod.UserExport,
        Title = $"{db} ({records.Count:N0} records)",
        TextContent = string.Join("\n", records.Take(50).Select(r => string.Join(" · ", Values(r))).Where(s => s.Length > 0)).Trim(),
        SourceApp = "BlackBerry · " + db, Integrity = IntegrityScore.Partial(0.5, "readable fields of a BlackBerry record; this database is not modelled"),
        Metadata = new() { ["App"] = "BlackBerry", ["Database"] = db, ["Records"] = records.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), ["In backup"] = Path.GetFileName(file) },
    };

    // -- parsing ---------------------------------------------------------------

    /// <summary>The readable string fields of a record, first occurrence of each value, in record order.</summary>
    public static List<string> Values(IpdRecord r)
    {
        var values = new List<string>();
        foreach (var (_, data) in r.Fields)
        {
            // Duplicates are found by exact, case-sensitive string equality.
            var text = ReadText(data);
            if (text is not null && !values.Contains(text))
                values.Add(text);
        }
        return values;
    }

    /// <summary>A field's bytes, taken as UTF-8 if they are UTF-8, otherwise as the UTF-16LE the device sometimes used.<br/>
    /// A field being one of those is how this tells a string from a number or a date.</summary>
    public static string? ReadText(ReadOnlySpan<byte> data)
    {
        // Fields under two bytes are never text. The UTF-8 decoder throws on invalid bytes, so
        // such data falls through to the UTF-16 test instead of being decoded with replacement
        // characters.
        if (data.Length < 2)
            return null;
        var decoded = TryDecode(data, new UTF8Encoding(false, true));
        // UTF-16LE ASCII is also valid UTF-8, but its interleaved NULs fail the printable test.
        // "Hi" as 48 00 69 00 decodes to "H\0i" after trimming; 2 of 3 characters is under 90%, so
        // it reaches the branch below.
        if (decoded is not null)
            return decoded;
        // UTF-16LE text typically alternates bytes with zeros — where the high bytes are mostly zero, read it that way.
        if (data.Length % 2 == 0 && data.Length >= 4 && HighBytesMostlyZero(data))
            return TryDecode(data, Encoding.Unicode);
        return null;
    }

    private static bool HighBytesMostlyZero(ReadOnlySpan<byte> d)
    {
        // It checks the odd-index bytes, the high byte of each little-endian code unit: 10 bytes
        // make 5 units and need at least 4 zero bytes.
        int zeros = 0, total = d.Length / 2;
        for (int i = 1; i < d.Length; i += 2)
            if (d[i] == 0)
                zeros++;
        return zeros >= total * 0.8;
    }

    private static string? TryDecode(ReadOnlySpan<byte> data, Encoding enc)
    {
        string s;
        // NULs, spaces and line breaks are trimmed from both ends before the tests; only the
        // strict UTF-8 decoder raises DecoderFallbackException here.
        try { s = enc.GetString(data).Trim('\0', ' ', '\r', '\n', '\t'); }
        catch (DecoderFallbackException) { return null; }
        if (s.Length < 1)
            return null;
        // Mostly printable and containing letters or digits — otherwise it is a number or a timestamp.
        if (s.Count(c => !char.IsControl(c) || c is '\t' or '\n' or '\r') < s.Length * 0.9 || !s.Any(char.IsLetterOrDigit))
            return null;
        return s;
    }

    /// <summary>
    /// An optional leading + or (, a digit at each end and 4 to 18 digits or separators between;
    /// IsPhone also needs 6 to 15 digits. "+1 (555) 123-4567" has 11 digits and passes, and so does
    /// a bare "123456".
    /// </summary>
    private static readonly Regex PhoneRx = new(@"^[+(]?\d[\d\s()./-]{4,18}\d$", RegexOptions.Compiled);
    /// <summary>
    /// It requires one @ with no whitespace, and after it a dot followed by at least two
    /// characters.
    /// </summary>
    private static readonly Regex EmailRx = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$", RegexOptions.Compiled);
    public static bool IsPhone(string s) => PhoneRx.IsMatch(s) && s.Count(char.IsDigit) is >= 6 and <= 15;
    public static bool IsEmail(string s) => EmailRx.IsMatch(s) && s.Length <= 254;
    private static int LetterCount(string s) => s.Count(char.IsLetter);

    /// <summary>The first plausible millisecond- or second-since-1970 instant in a record, in either endianness.</summary>
    public static DateTimeOffset? Timestamp(IpdRecord r)
    {
        // Fields are tried in order and the first one in range wins. Little-endian is read before
        // big-endian, and any 8- or 4-byte field counts, whatever its code or whether it also
        // reads as text.
        foreach (var (_, data) in r.Fields)
        {
            if (data.Length == 8)
            {
                foreach (var ms in new[] { System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(data), System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(data) })
                {
                    // The lower bound is 2000-01-01 in milliseconds; the 4-byte branch uses the
                    // same bounds in seconds.
                    if (ms is >= 946684800000 and <= 2145916800000) // 2000-01-01 .. 2038
                        return DateTimeOffset.FromUnixTimeMilliseconds(ms);
                }
            }
            else if (data.Length == 4)
            {
                foreach (var sec in new[] { System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data), System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data) })
                {
                    if (sec is >= 946684800 and <= 2145916800)
                        return DateTimeOffset.FromUnixTimeSeconds(sec);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The 'UTC' label holds because FromUnixTime values carry a zero offset.
    /// </summary>
    private static string Stamp(DateTimeOffset t) => t.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture);
    private static void PutMany(Dictionary<string, string> meta, string key, List<string> values)
    {
        // The first value goes under the bare key and later ones under "Phone 2", "Phone 3" and so
        // on.
        for (var i = 0; i < values.Count; i++)
            meta[i == 0 ? key : $"{key} {i + 1}"] = values[i];
    }
    /// <summary>
    /// Line endings become spaces; text over 60 characters keeps its first 57 and gains an
    /// ellipsis.
    /// </summary>
    private static string Snip(string s) => s.ReplaceLineEndings(" ").Trim() is var t && t.Length <= 60 ? t : t[..57] + "…";

    /// <summary>Magic, record-store counts, the records themselves.</summary>
    public static IpdBackup Parse(ReadOnlySpan<byte> d)
    {
        if (!d.StartsWith(Magic))
            return new IpdBackup(0, [], [], "not an IPD file (header missing)");
        int p = Magic.Length;
        // Four bytes follow the header: a version byte, a big-endian store count and one padding
        // byte.
        if (d.Length < p + 4)
            return new IpdBackup(0, [], [], "the file ends inside its header");
        int version = d[p++];
        int stores = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(d[p..]);
        p += 2;
        p++; // padding
        var names = new List<string>(stores);
        for (int i = 0; i < stores; i++)
        {
            if (p + 2 > d.Length)
                return new IpdBackup(version, names, [], "the database list is cut short");
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(d[p..]);
            p += 2;
            // A zero-length name is treated as a fault and ends parsing with the names read so
            // far.
            if (length == 0 || p + length > d.Length)
                return new IpdBackup(version, names, [], "a database name runs past the end of the file");
            // Each name's position in this list is the database id that records refer to; trailing
            // NULs are removed.
            names.Add(Encoding.UTF8.GetString(d.Slice(p, length)).TrimEnd('\0'));
            p += length;
        }

        var records = new List<IpdRecord>();
        while (p < d.Length)
        {
            // Each record starts with a 6-byte header, a little-endian 2-byte database id and a
            // 4-byte length, followed by its attributes.
            if (p + 6 > d.Length)
                return new IpdBackup(version, names, records, $"{d.Length - p} stray byte(s) after the last record");
            var database = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(d[p..]);
            // Clamping keeps the cast from going negative, and end < attributes catches overflow
            // of the sum.
            var length = (int)Math.Min(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(d[(p + 2)..]), int.MaxValue);
            var attributes = p + 6;
            var end = attributes + length;
            // The length must cover the 7-byte attribute block, whose bytes 3 to 6 hold the
            // little-endian unique id.
            if (length < 7 || end > d.Length || end < attributes)
                return new IpdBackup(version, names, records, $"record {records.Count + 1} runs past the end of the file");
            var unique = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(d[(attributes + 3)..]);

            var fields = new List<(byte Code, byte[] Data)>();
            var q = attributes + 7;
            // Each field is a 2-byte little-endian length, a code byte and the data. A field
            // overrunning the record ends field reading, but the record is kept, and parsing
            // resumes at its declared end.
            while (q + 3 <= end)
            {
                var flen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(d[q..]);
                var fcode = d[q + 2];
                if (q + 3 + flen > end)
                    break;
                // ToArray copies the bytes so the record outlives the span.
                fields.Add((fcode, d.Slice(q + 3, flen).ToArray()));
                q += 3 + flen;
            }
            records.Add(new IpdRecord(database, unique, fields));
            p = end;
        }
        // Problem is null only when every byte was consumed by whole records.
        return new IpdBackup(version, names, records, null);
    }

    /// <summary>Which artifact a record-store holds, judged by its name; a store that is not recognised is UnknownBinary, not dropped.</summary>
    public static ArtifactType TypeOf(string db) => db switch
    {
        _ when db.StartsWith("Address Book", StringComparison.OrdinalIgnoreCase) => ArtifactType.Contact,
        _ when db.Contains("SMS", StringComparison.OrdinalIgnoreCase) || db.Contains("MMS", StringComparison.OrdinalIgnoreCase)
            || db.Contains("PIN Message", StringComparison.OrdinalIgnoreCase) || db.Contains("Text Message", StringComparison.OrdinalIgnoreCase) => ArtifactType.Message,
        _ when db.Contains("Call Log", StringComparison.OrdinalIgnoreCase) || db.Contains("Phone Call", StringComparison.OrdinalIgnoreCase) => ArtifactType.CallLog,
        _ when db.StartsWith("Calendar", StringComparison.OrdinalIgnoreCase) => ArtifactType.CalendarEvent,
        _ when db.StartsWith("Memo", StringComparison.OrdinalIgnoreCase) || db.StartsWith("Task", StringComparison.OrdinalIgnoreCase) => ArtifactType.Note,
        _ when db.Equals("Messages", StringComparison.OrdinalIgnoreCase) || db.StartsWith("Email", StringComparison.OrdinalIgnoreCase) => ArtifactType.Email,
        _ when db.StartsWith("Browser", StringComparison.OrdinalIgnoreCase) => ArtifactType.Url,
        _ => ArtifactType.UnknownBinary,
    };

    /// <summary>Every string field, whatever its code.</summary>
    public static IEnumerable<string> Texts(IpdRecord r) => Values(r);
}
