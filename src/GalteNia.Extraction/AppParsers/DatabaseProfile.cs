namespace GalteNia.Extraction.AppParsers;

using System.Buffers.Binary;
using System.Globalization;

/// <summary>
/// What a database file is, read from its first 100 bytes: the SQLite header is a published,
/// fixed format.
///
/// <para>
/// It names the app the file belongs to, the database's own settings (page size, schema
/// version, journal mode), the reader that applies to it, and whether a file without the
/// SQLite header looks encrypted; it does not decrypt.
/// </para>
/// </summary>
public sealed record DatabaseProfile
{
    /// <summary>A file that could be read and carries the SQLite header.</summary>
    public required bool IsSqlite { get; init; }
    /// <summary>No SQLite header found and the content is high-entropy — an
    /// end-to-end-encrypted app's database, say. Reported, not read.</summary>
    public bool LooksEncrypted { get; init; }
    /// <summary>SQLite page size in bytes, 0 when the file is not SQLite.</summary>
    public int PageSize { get; init; }
    /// <summary>PRAGMA user_version — the database's own schema version.</summary>
    public int UserVersion { get; init; }
    /// <summary>PRAGMA application_id, 0 when unset.</summary>
    public int ApplicationId { get; init; }
    /// <summary>WAL journal mode (both file-format-version bytes are 2).</summary>
    public bool WalMode { get; init; }
    /// <summary>App whose directory the file sits in, null when unknown.</summary>
    public string? App { get; init; }
    /// <summary>Package name where the path names one.</summary>
    public string? Package { get; init; }
    /// <summary>What this build reads out of the file — a sentence, not a promise, and the
    /// reader that will be used rather than the format (a schema not recognised).</summary>
    public required string Reader { get; init; }
    /// <summary>Whether this schema is one whose own reader exists, or a generic catalogue
    /// match, with the name of the condition for the user's report.</summary>
    public required string Compatibility { get; init; }

    /// <summary>The (name, value) pairs for the detail sidecar, with fixed labels.</summary>
    public IEnumerable<KeyValuePair<string, string>> Metadata()
    {
        // Figures are written in the invariant culture.
        var inv = CultureInfo.InvariantCulture;
        // Each line appears only when its value is known. SQLite settings follow only for a file
        // with the header, since they are zero otherwise.
        if (App is not null) yield return new("App", App);
        if (Package is not null) yield return new("Package", Package);
        if (IsSqlite)
        {
            yield return new("Schema version", UserVersion.ToString(inv) + " (PRAGMA user_version)");
            yield return new("Journal", WalMode ? "write-ahead log (WAL)" : "rollback journal");
            // Shown only when set, as eight hex digits: 255 becomes 0x000000FF.
            if (ApplicationId != 0)
                yield return new("Application id", "0x" + ApplicationId.ToString("X8", inv));
            yield return new("Page size", PageSize.ToString(inv) + " bytes");
        }
        // Stated for an unencrypted file too (plain SQLite), so the line is always there
        // for the user to find, not only in the encrypted case.
        yield return new("Encryption", LooksEncrypted
            ? "Encrypted (no SQLite header): not readable without the app's key"
            : (IsSqlite ? "None (plain SQLite)" : "Not a SQLite database"));
        yield return new("Read as", Reader);
        yield return new("Compatibility", Compatibility);
    }

    // File names of databases with a dedicated reader: the reader's description and the
    // tables it expects to find.
    static readonly (string Name, string? App, string[] Tables)[] Dedicated =
    [
        ("msgstore.db", "WhatsApp messages (2021+ 'message' table, or the older 'messages' table)", ["message", "messages"]),
        ("wa.db", "WhatsApp contact names", ["wa_contacts"]),
        ("mmssms.db", "Android SMS/MMS", ["sms", "pdu"]),
        ("contacts2.db", "Android contacts", ["raw_contacts"]),
        ("calllog.db", "Android call log", ["calls"]),
        ("sms.db", "iPhone Messages", ["message"]),
        ("ChatStorage.sqlite", "WhatsApp (iPhone) chats", ["ZWAMESSAGE"]),
        ("CallHistory.storedata", "iPhone call history", ["ZCALLRECORD"]),
        ("AddressBook.sqlitedb", "iPhone contacts", ["ABPerson"]),
        ("NoteStore.sqlite", "Apple Notes", ["ZICCLOUDSYNCINGOBJECT"]),
        ("Calendar.sqlitedb", "iPhone Calendar", ["CalendarItem"]),
        ("History", "Chrome history", ["urls"]),
        ("History.db", "Safari history", ["history_items"]),
    ];

    /// <summary>Inspects a file already recovered to disk. The header decides whether it is
    /// SQLite; the original path then picks a dedicated reader by file name, or a catalogued
    /// app store.</summary>
    /// <param name="tables">The tables the database holds, as listed by the caller; null when
    /// they could not be listed. Used to tell whether the expected tables are present.</param>
    public static DatabaseProfile Inspect(string localPath, string originalPath, IReadOnlyCollection<string>? tables)
    {
        // The SQLite header is exactly the first 100 bytes.
        var header = new byte[100];
        var got = 0;
        try
        {
            // ReadWrite sharing lets the file open while another handle still writes to it.
            using var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Read may return fewer bytes than asked, so it loops until 100 bytes or end of file.
            while (got < header.Length)
            {
                var n = fs.Read(header, got, header.Length - got);
                if (n <= 0) break;
                got += n;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        (var app, var package) = AppOf(originalPath);
        // A failed read, or a file shorter than 100 bytes, leaves got below 100, so the file is
        // reported as not SQLite.
        var isSqlite = got >= 100
            && header.AsSpan(0, 16).SequenceEqual("SQLite format 3\0"u8);
        if (!isSqlite)
        {
            // Files under 64 bytes are never flagged. From at most 100 bytes the entropy tops out
            // near log2(100), about 6.64 bits, so 5.0 asks for a wide, even spread of byte values.
            var encrypted = got >= 64 && Entropy(header.AsSpan(0, got)) > 5.0;
            return new DatabaseProfile
            {
                IsSqlite = false,
                LooksEncrypted = encrypted,
                App = app,
                Package = package,
                Reader = "Not read (the file is not a plain SQLite database)",
                Compatibility = encrypted
                    ? "Encrypted database (for example SQLCipher): its records need the app's own key, which stays on the phone. Listed for the record."
                    : "Not a SQLite database: listed as a file.",
            };
        }
        // Page size is big-endian at offset 16; the value 1 stands for 65536, which does not fit
        // in two bytes.
        int pageSize = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(16));
        if (pageSize == 1) pageSize = 65536;
        // Backslashes become slashes so the file name comes out the same for Windows-style paths
        // on any platform.
        var name = System.IO.Path.GetFileName(originalPath.Replace('\\', '/'));
        // Unlisted tables give an empty set here; the null case is told apart below by testing
        // tables itself.
        var have = tables != null
            ? tables.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A dedicated reader by file name first, else a catalogued app store.
        var (_, dedicated, needs) = Dedicated.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        // The catalogue match is looked up even when a dedicated reader exists, but it is used
        // only without one.
        var store = AppDataCatalog.Stores.FirstOrDefault(s =>
        {
            // An Android path names its package; an iOS backup names its home-directory suffix.
            var pkg = s.AndroidDbPath;
            if (pkg is not null && string.Equals(System.IO.Path.GetFileName(pkg), name, StringComparison.OrdinalIgnoreCase))
            {
                // The first segment of the catalogue path must appear anywhere in the original
                // path, case-insensitively.
                var root = pkg.Split('/')[0];
                if (originalPath.Contains(root, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            var rel = s.IosBackupRelativePath;
            // iOS backup paths match by suffix.
            return rel is not null && originalPath.EndsWith(rel, StringComparison.OrdinalIgnoreCase);
        });
        string reader;
        string compatibility;
        // With no file-name match, FirstOrDefault yields the default tuple, so dedicated is null.
        if (dedicated != null)
        {
            reader = dedicated;
            // Null means the tables could not be listed. An empty list is a real answer and falls
            // to "Schema not recognised".
            compatibility = tables == null
                ? "Its tables could not be listed; the database is listed with its file."
                : needs.Any(have.Contains)
                    ? "Supported: the tables this reader was written for are present."
                    : "Schema not recognised: none of the expected tables ("
                        + string.Join(", ", needs)
                        + ") is in this version of the database. Its tables and rows are counted and deleted records rebuilt, but its records are not decoded — send a sample to add this version.";
        }
        else if (store != null)
        {
            reader = store.AppName + ": catalogue columns (" + string.Join(", ", store.MessageTables) + ")";
            compatibility = tables == null
                ? "Its tables could not be listed; the database is listed with its file."
                : store.MessageTables.Any(have.Contains)
                    ? "Supported: the expected tables are present."
                    : "Schema not recognised: none of the expected tables ("
                        + string.Join(", ", store.MessageTables)
                        + ") is in this version. Counted and carved, not decoded.";
            // The catalogue's app name fills in only when the path gave no label.
            app ??= store.AppName;
        }
        else
        {
            reader = "General SQLite reading: tables and rows counted, deleted records rebuilt from free space, WAL and journal";
            compatibility = "No app-specific reader for this database: its records are listed as found, without app meaning.";
        }
        // Header fields follow the SQLite format, all big-endian: bytes 18 and 19 both 2 mean WAL,
        // user_version is at offset 60, and application_id is at 68.
        return new DatabaseProfile
        {
            IsSqlite = true,
            PageSize = pageSize,
            WalMode = header[18] == 2 && header[19] == 2,
            UserVersion = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(60)),
            ApplicationId = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(68)),
            App = app,
            Package = package,
            Reader = reader,
            Compatibility = compatibility,
        };
    }

    // An app's own directory in a backup: Android shell-data paths, iOS AppDomain domains.
    static (string? App, string? Package) AppOf(string path)
    {
        var p = path.Replace('\\', '/');
        // Markers are tried in array order, not by where they occur; the first one found in the
        // path wins.
        foreach (var marker in new[] { "/data/data/", "/data/user/0/", "/Android/data/", "/Android/media/", "AppDomain-", "AppDomainGroup-" })
        {
            var i = p.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (i < 0) continue;
            // The id is the segment right after the marker:
            // "/data/data/com.example.chat/databases/x.db" gives "com.example.chat".
            var id = p[(i + marker.Length)..].Split('/')[0];
            // A marker at the end of the path, or followed by a slash, gives an empty id, and the
            // next marker is tried.
            if (id.Length == 0) continue;
            var label = AppDataCatalog.ForPackage(id)?.AppName;
            // The package is returned even when the catalogue has no label for it.
            return (label, id);
        }
        // Without an app directory, the shared-storage WhatsApp folders still name the app, with
        // no package.
        if (p.Contains("/WhatsApp Business/", StringComparison.OrdinalIgnoreCase)) return ("WhatsApp Business", null);
        if (p.Contains("/WhatsApp/", StringComparison.OrdinalIgnoreCase)) return ("WhatsApp", null);
        return (null, null);
    }

    // Shannon entropy in bits per byte (0..8) over the bytes read.
    static double Entropy(ReadOnlySpan<byte> data)
    {
        Span<int> freq = stackalloc int[256];
        foreach (var b in data) freq[b]++;
        var h = 0.0;
        foreach (var c in freq)
        {
            if (c == 0) continue;
            // Callers pass at least 64 bytes, so the division never sees zero. Two byte values in
            // equal halves give 1 bit; all 256 values equally often give 8.
            var pr = (double)c / data.Length;
            h -= pr * Math.Log2(pr);
        }
        return h;
    }
}
