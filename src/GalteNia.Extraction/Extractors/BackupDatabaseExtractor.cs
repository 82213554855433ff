/*
 * Turns backup copies into recovered artifacts. Root plists become backup records tagged with
 * their backup path. Each dumped database is matched against the app catalog by its logical path.
 * An unmatched database yields one summary record, while a matched one yields its message-table
 * rows and then its carved deleted records. Static helpers build entry locators, classify dumped
 * files by extension, attribute logical paths to apps and flatten paths into file names.
 */
using System.Globalization;
using System.Xml;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Engine.Backups;
using GalteNia.Extraction.AppParsers;
using GalteNia.Extraction.SystemRecords;
using GalteNia.Core.Common;

namespace GalteNia.Extraction.Extractors;

/// <summary>Reads app databases from a backup copy without changing the backup.</summary>
public sealed partial class BackupDatabaseExtractor(IEnumerable<IBackupParser> parsers, ISqliteRecovery sqlite) : IArtifactExtractor
{
    private readonly IEnumerable<IBackupParser> _parsers = parsers;
    /// <summary>
    /// Every database access in FromDatabaseAsync goes through this: table listing, active-row
    /// reads and deleted-record carving, each on the dumped file path.
    /// </summary>
    private readonly ISqliteRecovery _sqlite = sqlite;
    private const string EntryRef = "backup-entry:";

    public string Name => "Backup database & media extractor";
    /// <summary>
    /// Every type: a backup's databases and media can hold any of them.
    /// </summary>
    public IReadOnlyCollection<ArtifactType> Produces { get; } = Enum.GetValues<ArtifactType>();

    /// <summary>
    /// True as soon as at least one backup has been discovered. Whether the backup holds any
    /// database is not checked here.
    /// </summary>
    public bool CanHandle(ExtractionContext context) => context.DiscoveredBackups.Count > 0;

    /// <summary>
    /// `Info.plist` and `Manifest.plist` at the backup root → backup records,
    /// each tagged with the backup it came from. A plist that cannot be read
    /// is recorded as a warning and passed on as absent.
    /// </summary>
    private static async Task<List<RecoveredArtifact>> IosBackupRecordsAsync(string backup, ExtractionContext ctx, CancellationToken ct)
    {
        // Local function capturing backup, ctx and ct, so both plists are read with the same error
        // handling.
        async Task<object?> ReadPlistAsync(string name)
        {
            var path = Path.Combine(backup, name);
            // A missing plist is treated as absent without a warning. Only a file that exists but
            // fails to parse is reported.
            if (!File.Exists(path)) return null;
            try
            {
                return await PropertyList.ParseFileAsync(path, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is FormatException or XmlException or IOException or InvalidDataException)
            {
                // Only the four listed exception types are turned into warnings. Any other
                // exception, including cancellation, propagates to the caller.
                ctx.Warnings.Add($"{name} of '{backup}' could not be read ({e.Message}).");
                return null;
            }
        }

        // The two reads run one after the other, and either result may be null; the record parser
        // receives both as they are.
        var info = await ReadPlistAsync("Info.plist").ConfigureAwait(false);
        var manifest = await ReadPlistAsync("Manifest.plist").ConfigureAwait(false);
        var records = SystemRecordParsers.IosBackupRecords(info, manifest);
        // Each record is stamped with the backup folder so that records from several backups stay
        // distinguishable.
        foreach (var rec in records)
            rec.Metadata["Backup"] = backup;
        return records;
    }

    /// <summary>
    /// One dumped database. A database no catalog store claims is summarized
    /// as a single record; a known store's message tables are emitted row by
    /// row, followed by the deleted records carved from the file.
    /// </summary>
    private async IAsyncEnumerable<RecoveredArtifact> FromDatabaseAsync(string dbPath, ContentLocator source, bool ios,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct, bool carveOnly = false)
    {
        // The logical path inside the backup, not the dump file path, drives store matching and
        // naming. dbPath is only used for reading bytes.
        var logical = source.EntryPath;
        var store = GuessStore(logical);
        // Null when no store matched. RowInterpreter then previews rows without catalog column
        // hints.
        var columns = store is null ? null : AppDataCatalog.Columns(store, ios);
        var type = store?.PrimaryType ?? ArtifactType.ApplicationData;
        // Without a store, the app name is the file name minus extension, so
        // ".../databases/notes.db" is titled "notes".
        var app = store?.AppName ?? Path.GetFileNameWithoutExtension(logical);

        // With carveOnly set, the table reads are skipped and only the carving loop at the end
        // runs.
        if (!carveOnly)
        {
            var listed = await _sqlite.ListTablesAsync(dbPath, ct).ConfigureAwait(false);
            // A failed listing leaves an empty table list. An unknown store then counts only
            // carved fragments, and a known store emits no active rows but still carves.
            var tables = listed.IsSuccess ? listed.Value : Array.Empty<string>();

            if (store is null)
            {
                // Kept as long so that large row and fragment counts cannot overflow.
                long rows = 0, fragments = 0;
                foreach (var table in tables)
                {
                    var read = await _sqlite.ReadActiveAsync(dbPath, table, ct).ConfigureAwait(false);
                    if (read.IsSuccess) rows += read.Value.Count;
                }
                // Carved records are only counted here and then discarded. An unknown database
                // never emits them individually.
                await foreach (var _ in _sqlite.CarveDeletedAsync(dbPath, ct).ConfigureAwait(false))
                    fragments++;

                // A database with no readable rows and nothing carved produces no artifact at all.
                if (rows == 0 && fragments == 0) yield break;

                // The only artifact of an unknown database carries the locator, so the file itself
                // can be opened or exported later. The row and fragment counts go into both the
                // text and the metadata, formatted invariantly.
                yield return new RecoveredArtifact
                {
                    Type = ArtifactType.ApplicationData,
                    Source = ArtifactSource.CommandLine,
                    Method = RecoveryMethod.UserExport,
                    Title = app + " database",
                    TextContent = $"{tables.Count} tables, {rows:N0} rows, {fragments:N0} deleted-record fragments. " +
                                  "Open or export the database file to inspect it.",
                    OriginalPath = logical,
                    SizeBytes = new FileInfo(dbPath).Length,
                    Integrity = new IntegrityScore(IntegrityLevel.Unknown, 0d, "database found in the backup; copied when saved"),
                    Locator = source,
                    Metadata = new Dictionary<string, string>
                    {
                        ["Tables"] = tables.Count.ToString(CultureInfo.InvariantCulture),
                        ["Rows"] = rows.ToString(CultureInfo.InvariantCulture),
                        ["Deleted fragments"] = fragments.ToString(CultureInfo.InvariantCulture)
                    }
                };
                // Returning here skips the per-record carving loop below for unmatched databases.
                yield break;
            }

            // Case-insensitive substring match: a catalog entry "message" also selects a table
            // named "Message_fts". The query is evaluated lazily as the loop runs.
            var wanted = tables.Where(t => store.MessageTables.Any(mt => t.Contains(mt, StringComparison.OrdinalIgnoreCase)));
            foreach (var table in wanted)
            {
                var read = await _sqlite.ReadActiveAsync(dbPath, table, ct).ConfigureAwait(false);
                // A table that fails to read is skipped, and the remaining wanted tables are still
                // read.
                if (read.IsFailure) continue;
                foreach (var row in read.Value)
                {
                    // One artifact per active row, previewed and timestamped through the store's
                    // column map and scored as verified.
                    yield return new RecoveredArtifact
                    {
                        Type = type,
                        Source = ArtifactSource.AppDatabase,
                        Method = RecoveryMethod.RelationalParse,
                        Title = app + ": " + table,
                        TextContent = RowInterpreter.Preview(row.Columns, row.Values, columns),
                        ContentTimestampUtc = RowInterpreter.Timestamp(row.Columns, row.Values, columns),
                        SourceApp = store?.Package,
                        OriginalPath = logical,
                        Integrity = IntegrityScore.Verified("active row")
                    };
                }
            }
        }

        // Reached for matched stores and for every carveOnly call. With carveOnly and no store,
        // records are typed ApplicationData and titled by the file name.
        await foreach (var carved in _sqlite.CarveDeletedAsync(dbPath, ct).ConfigureAwait(false))
        {
            // Carved values have no column names, so the preview uses neither names nor a column
            // map. The title falls back to "record" when no source table was guessed.
            yield return new RecoveredArtifact
            {
                Type = type,
                Source = ArtifactSource.SqliteDeletedRow,
                Method = carved.Method,
                Title = app + ": " + (carved.SourceTableGuess ?? "record"),
                TextContent = RowInterpreter.Preview(null, carved.Values, null),
                SourceApp = store?.Package,
                OriginalPath = logical,
                Integrity = carved.Integrity
            };
        }
    }

    /// <summary>Locator of a backup entry, carrying its decryption key.</summary>
    public static ContentLocator Locate(string backup, BackupEntry e) => new()
    {
        Kind = ContentLocatorKind.BackupEntry,
        Path = backup,
        EntryPath = e.LogicalPath,
        EntryFileId = e.FileId,
        EntryEncrypted = e.IsEncrypted,
        EntryKey = e.DecryptionKey,
        Length = e.SizeBytes > 0 ? e.SizeBytes : -1,
        FileName = Path.GetFileName(e.LogicalPath)
    };

    private static ArtifactType? MediaType(string lower)
    {
        // Matching is against lowercase literals, so the caller must pass a lowercased path. For
        // example, "IMG.HEIC" unlowered falls to default and gets null, while "img.heic" gives
        // Photo.
        switch (Path.GetExtension(lower))
        {
            case ".jpg":
            case ".png":
            case ".gif":
            case ".jpeg":
            case ".heic":
            case ".webp":
                return ArtifactType.Photo;
            case ".mp4":
            case ".mov":
            case ".3gp":
                return ArtifactType.Video;
            case ".caf":
            case ".wav":
            case ".m4a":
            case ".aac":
            case ".amr":
            case ".mp3":
            case ".opus":
                return ArtifactType.Audio;
            case ".pdf":
            case ".doc":
            case ".xls":
            case ".ppt":
            case ".key":
            case ".docx":
            case ".xlsx":
            case ".pptx":
            case ".pages":
            case ".numbers":
                return ArtifactType.Document;
            case ".vcf":
                return ArtifactType.Contact;
            case ".ics":
                return ArtifactType.CalendarEvent;
            case ".eml":
                return ArtifactType.Email;
            default:
                return null;
        }
    }

    /// <summary>
    /// FileTypes.Classify decides only photo, video and audio. Any other result falls back to the
    /// extension table, which also covers documents, contacts, calendar events and email.
    /// </summary>
    private static ArtifactType? DumpFileType(string lower) => FileTypes.Classify(lower) switch
    {
        ArtifactType.Photo => ArtifactType.Photo,
        ArtifactType.Video => ArtifactType.Video,
        ArtifactType.Audio => ArtifactType.Audio,
        _ => MediaType(lower)
    };

    /// <summary>
    /// Ordinal and case-sensitive, and it expects forward slashes. Both package variants must end
    /// exactly in databases/msgstore.db.
    /// </summary>
    private static bool IsAndroidMsgstore(string logical) =>
        logical.EndsWith("com.whatsapp/databases/msgstore.db", StringComparison.Ordinal) ||
        logical.EndsWith("com.whatsapp.w4b/databases/msgstore.db", StringComparison.Ordinal);

    /// <summary>
    /// "AppDomain" has no trailing slash, so prefixes such as "AppDomainGroup-..." also count as
    /// iOS domains.
    /// </summary>
    private static bool IsIosDomain(string logical) =>
        logical.StartsWith("HomeDomain/", StringComparison.Ordinal) ||
        logical.StartsWith("CameraRollDomain/", StringComparison.Ordinal) ||
        logical.StartsWith("MediaDomain/", StringComparison.Ordinal) ||
        logical.StartsWith("AppDomain", StringComparison.Ordinal);

    /// <summary>
    /// The app a logical backup path belongs to, told by its domain or the
    /// app's package name; null when the path names none.
    /// </summary>
    internal static string? AppOfPath(string logicalPath)
    {
        // Lowercasing once makes every check below case-insensitive.
        var p = logicalPath.ToLowerInvariant();
        // Checks run in order and the first match wins. A path containing this package substring
        // is attributed to it even under an SMS or camera-roll folder.
        if (p.Contains("whatsapp")) return "WhatsApp";
        if (p.StartsWith("mediadomain/library/sms/", StringComparison.Ordinal)) return "Messages";
        if (p.StartsWith("mediadomain/media/recordings/", StringComparison.Ordinal)) return "Voice Memos";
        // Covers both the CameraRollDomain prefix and the DCIM folder of MediaDomain.
        if (p.StartsWith("cameraroll", StringComparison.Ordinal) || p.StartsWith("mediadomain/media/dcim/", StringComparison.Ordinal)) return "Camera Roll";
        if (p.Contains("telegram")) return "Telegram";
        if (p.Contains("instagram") || p.Contains("burbn")) return "Instagram";
        if (p.Contains("facebook.messenger")) return "Messenger";
        if (p.Contains("viber")) return "Viber";
        if (p.Contains("linecorp.line") || p.Contains("jp.naver.line")) return "LINE";
        if (p.Contains("com.kik.chat") || p.StartsWith("kik.android", StringComparison.Ordinal)) return "Kik";
        if (p.Contains("com.tencent.xin") || p.Contains("com.tencent.mm")) return "WeChat";
        if (p.StartsWith("mediadomain/media/photostreamsdata/", StringComparison.Ordinal)) return "Shared Albums";
        return null;
    }

    /// <summary>The catalog store whose database file name the path contains, else the one whose package it contains.</summary>
    private static AppDataStore? GuessStore(string logicalPath)
    {
        // Both the path and every catalog name are lowercased before the substring tests. A null
        // result sends the database down the summary path in FromDatabaseAsync.
        var p = logicalPath.ToLowerInvariant();
        // A store whose own database file name occurs in the path wins over one that only shares
        // its package (calllog.db of the contacts provider is the Call Log); catalog order decides
        // among stores matched the same way.
        return AppDataCatalog.Stores.FirstOrDefault(s =>
            (s.AndroidDbPath is not null && p.Contains(Path.GetFileName(s.AndroidDbPath).ToLowerInvariant())) ||
            (s.IosBackupRelativePath is not null && p.Contains(Path.GetFileName(s.IosBackupRelativePath).ToLowerInvariant())))
            ?? AppDataCatalog.Stores.FirstOrDefault(s => p.Contains(s.Package.ToLowerInvariant()));
    }

    /// <summary>Flattens a logical path into a file name, keeping at most its last 150 characters.</summary>
    private static string SafeName(string logical)
    {
        // Both separator kinds become underscores, so "HomeDomain/Library/SMS/sms.db" becomes
        // "HomeDomain_Library_SMS_sms.db".
        var name = logical.Replace('/', '_').Replace('\\', '_');
        // Replaces whatever the current platform rejects in file names, so the result depends on
        // the OS.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // Keeps the tail, where the file name is: a 200-character name keeps characters 50 to 199.
        return name.Length <= 150 ? name : name[^150..];
    }
}
