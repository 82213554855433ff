using System.Runtime.CompilerServices;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Extraction.AppParsers;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// On a rooted Android phone, copies each catalogued app's private database out of
/// <c>/data/data</c> (<see cref="AppDataCatalog"/>) and reads its messages, calls, contacts or
/// history row by row, then the deleted records still in the file. A file that is not plain
/// SQLite is reported as what <see cref="DatabaseProfile"/> makes of it. The phone is only read.
/// </summary>
public sealed class AndroidRootDatabaseExtractor(ISqliteRecovery sqlite) : IArtifactExtractor
{
    public string Name => "Android rooted app-database recovery";

    /// <summary>
    /// This covers every primary type in the catalogue, plus ApplicationData for files reported
    /// whole, each once.
    /// </summary>
    public IReadOnlyCollection<ArtifactType> Produces { get; } =
        AppDataCatalog.Stores.Select(s => s.PrimaryType).Append(ArtifactType.ApplicationData).Distinct().ToArray();

    /// <summary>
    /// Only live rooted Android devices qualify: imported sources and Quick scans are left out.
    /// </summary>
    public bool CanHandle(ExtractionContext ctx) =>
        ctx.Session.Device.Platform == MobilePlatform.Android
        && ctx.Session.Device.ImportedKind is null
        && ctx.Session.Device.AccessLevel >= AccessLevel.AdbRoot
        && ctx.Request.Mode != ScanMode.Quick;

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(ExtractionContext ctx,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var staging = Path.Combine(ctx.WorkingDirectory, "app-databases");
        Directory.CreateDirectory(staging);
        // The stores are filtered before planning, so the planned count is the stores actually
        // read.
        var stores = AppDataCatalog.Stores.Where(s => s.AndroidDbPath is not null && ctx.Request.Wants(s.PrimaryType)).ToList();
        ctx.Work.Measure(WorkUnit.None);
        ctx.Work.AddPlanned(stores.Count, 0);
        foreach (var store in stores)
        {
            ct.ThrowIfCancellationRequested();
            ctx.Work.SetActivity($"Reading {store.AppName}");
            var remote = "/data/data/" + store.AndroidDbPath;
            // Slashes become underscores so every copy lands directly in the staging folder.
            var local = Path.Combine(staging, store.AndroidDbPath!.Replace('/', '_'));
            var pulled = await ctx.Session.PullFileAsync(remote, local, null, ct).ConfigureAwait(false);
            // Work advances right after the pull, whether it worked or not, so progress reaches
            // the plan even when apps are missing.
            ctx.Work.Advance(1, 0);
            // An app that is not installed has no database: nothing to say about it.
            if (pulled.IsFailure || !File.Exists(local)) continue;
            // The write-ahead log holds the newest rows and the journal older page images; each is read with the database when there is one.
            await ctx.Session.PullFileAsync(remote + "-wal", local + "-wal", null, ct).ConfigureAwait(false);
            // Failures of either side pull are ignored, and the database is read with whatever
            // arrived.
            await ctx.Session.PullFileAsync(remote + "-journal", local + "-journal", null, ct).ConfigureAwait(false);

            var listed = await sqlite.ListTablesAsync(local, ct).ConfigureAwait(false);
            // A failed table listing leaves tables null, and the file is then reported whole like
            // a non-SQLite one.
            var tables = listed.IsSuccess ? listed.Value : null;
            var profile = DatabaseProfile.Inspect(local, remote, tables);
            var locator = new ContentLocator { Kind = ContentLocatorKind.DeviceFile, Path = remote, DeviceId = ctx.Request.DeviceId, FileName = Path.GetFileName(remote) };
            if (!profile.IsSqlite || tables is null)
            {
                // The file is reported as one item carrying the profile's verdict, and none of its
                // rows are read.
                yield return new RecoveredArtifact
                {
                    Type = ArtifactType.ApplicationData,
                    Source = ArtifactSource.LiveFilesystem,
                    Method = RecoveryMethod.DirectCopy,
                    Title = $"{store.AppName} database",
                    TextContent = profile.Compatibility,
                    SourceApp = store.AppName,
                    OriginalPath = remote,
                    OutputPath = local,
                    SizeBytes = new FileInfo(local).Length,
                    Integrity = IntegrityScore.Good(0.8, "copied from the phone"),
                    Locator = locator,
                    Metadata = profile.Metadata().ToDictionary(k => k.Key, k => k.Value),
                };
                continue;
            }

            var map = store.Columns(ios: false);
            // Only the store's message tables are read, matched by name ignoring case.
            foreach (var table in tables.Where(t => store.MessageTables.Any(m => string.Equals(t, m, StringComparison.OrdinalIgnoreCase))))
            {
                var read = await sqlite.ReadActiveAsync(local, table, ct).ConfigureAwait(false);
                // An unreadable table is a warning, and the store's other tables are still read.
                if (read.IsFailure) { ctx.Warnings.Add($"{store.AppName}: table {table} could not be read ({read.Error})."); continue; }
                foreach (var row in read.Value)
                {
                    var (text, at) = Read(row.Columns, row.Values, map);
                    if (text is null) continue;
                    // Titles keep text up to 80 characters. Longer text becomes its first 77
                    // characters plus an ellipsis.
                    yield return new RecoveredArtifact
                    {
                        Type = store.PrimaryType,
                        Source = ArtifactSource.AppDatabase,
                        Method = RecoveryMethod.RelationalParse,
                        Title = $"{store.AppName}: {(text.Length <= 80 ? text : text[..77] + "…")}",
                        TextContent = text,
                        SourceApp = store.AppName,
                        OriginalPath = remote,
                        ContentTimestampUtc = at,
                        Integrity = IntegrityScore.Verified("live row of the app's database"),
                        Metadata = new Dictionary<string, string> { ["Table"] = table, ["Database"] = remote },
                    };
                }
            }
            // Deleted rows are carved from each database read as SQLite, whether or not any
            // message table matched.
            await foreach (var carved in sqlite.CarveDeletedAsync(local, ct).ConfigureAwait(false))
            {
                if (!RowInterpreter.HasReadableText(carved.Values)) continue;
                yield return new RecoveredArtifact
                {
                    Type = store.PrimaryType,
                    Source = ArtifactSource.SqliteDeletedRow,
                    Method = carved.Method,
                    Title = $"{store.AppName}: deleted {(carved.SourceTableGuess ?? "record")}",
                    TextContent = RowInterpreter.Preview(null, carved.Values, null),
                    SourceApp = store.AppName,
                    OriginalPath = remote,
                    Integrity = carved.Integrity,
                };
            }
        }
        ctx.Work.SetActivity(null);
    }

    /// <summary>The row's text and time, read the way its store's map says the body is held.</summary>
    private static (string? Text, DateTimeOffset? At) Read(IReadOnlyList<string>? columns, IReadOnlyList<object?> values, ColumnMap? map)
    {
        switch (map?.Format)
        {
            case BodyFormat.TelegramTl:
                // Telegram rows must look like a message and parse, and their time is Unix
                // seconds.
                return ChatBlobText.LooksLikeTelegramMessage(columns, values) && ChatBlobText.Telegram(columns, values) is { } tl
                    ? (tl.Text, RowInterpreter.Decode(tl.At, TimeEpoch.UnixSeconds))
                    : (null, null);
            case BodyFormat.InstagramJson:
                return (ChatBlobText.Instagram(values), RowInterpreter.Timestamp(columns, values, map));
            default:
                // With a column map every row is previewed, readable or not. Without one, only
                // rows with readable text are.
                return RowInterpreter.HasReadableText(values) || map is not null
                    ? (RowInterpreter.Preview(columns, values, map), RowInterpreter.Timestamp(columns, values, map))
                    : (null, null);
        }
    }
}
