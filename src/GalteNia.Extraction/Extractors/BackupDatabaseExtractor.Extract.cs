using System.Runtime.CompilerServices;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Extraction.AppParsers;

namespace GalteNia.Extraction.Extractors;

public sealed partial class BackupDatabaseExtractor
{
    private static readonly string[] DatabaseExtensions = [".db", ".sqlite", ".sqlitedb", ".storedata"];

    /// <summary>
    /// Every discovered backup in turn: its own records (an iOS backup's plists), then each app
    /// database it holds, read by the app's own parser where there is one and by the catalog
    /// otherwise, then its media files, listed to be copied out when saved.
    /// </summary>
    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(ExtractionContext ctx,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var index = 0;
        foreach (var backup in ctx.DiscoveredBackups.Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            ct.ThrowIfCancellationRequested();
            if (Directory.Exists(backup) && File.Exists(Path.Combine(backup, "Info.plist")))
                foreach (var record in await IosBackupRecordsAsync(backup, ctx, ct).ConfigureAwait(false))
                    yield return record;

            var parser = _parsers.FirstOrDefault(p => p.CanParse(backup));
            if (parser is null) { ctx.Warnings.Add($"'{backup}' is not a backup this build can read."); continue; }
            var listed = await parser.EnumerateAsync(backup, ctx.Request.BackupPassword, ct).ConfigureAwait(false);
            if (listed.IsFailure) { ctx.Warnings.Add($"{parser.FormatName} '{backup}': {listed.Error}"); continue; }

            var entries = listed.Value;
            var ios = entries.Any(e => IsIosDomain(e.LogicalPath));
            var staging = Path.Combine(ctx.WorkingDirectory, "backup-db", (index++).ToString(System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(staging);
            var byPath = new Dictionary<string, BackupEntry>(StringComparer.Ordinal);
            foreach (var e in entries) byPath.TryAdd(e.LogicalPath, e);
            var staged = new Dictionary<string, string?>(StringComparer.Ordinal);

            // Copies one entry out of the backup once; null when it is not there or will not come out.
            async Task<string?> StageAsync(string logical)
            {
                if (staged.TryGetValue(logical, out var have)) return have;
                string? local = null;
                if (byPath.TryGetValue(logical, out var entry))
                {
                    local = Path.Combine(staging, SafeName(logical));
                    var done = await parser.ExtractEntryAsync(backup, entry, local, ctx.Request.BackupPassword, ct).ConfigureAwait(false);
                    if (done.IsFailure || !File.Exists(local)) local = null;
                }
                return staged[logical] = local;
            }

            // An attachment the resolver copied out lies in the scan's working folder, which goes when the scan ends:
            // the item keeps its backup entry instead, copied out when the item is saved.
            RecoveredArtifact Attached(RecoveredArtifact a)
            {
                if (!a.Metadata.Remove(RecoveredArtifact.AttachmentFileKey, out var file)) return a;
                return a with { AttachmentLocator = Locate(backup, byPath[staged.First(s => s.Value == file).Key]) };
            }

            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                var logical = entry.LogicalPath;
                var lower = logical.ToLowerInvariant();
                if (DatabaseExtensions.Contains(Path.GetExtension(lower)) || lower.EndsWith("/history", StringComparison.Ordinal))
                {
                    var local = await StageAsync(logical).ConfigureAwait(false);
                    if (local is null) { ctx.Warnings.Add($"{logical} in '{backup}' could not be copied out of the backup."); continue; }
                    // The recovery reads a database's journal and WAL from beside it, so those held by the backup go beside the copy.
                    foreach (var side in new[] { "-wal", "-journal" })
                        if (byPath.TryGetValue(logical + side, out var sideEntry))
                            await parser.ExtractEntryAsync(backup, sideEntry, local + side, ctx.Request.BackupPassword, ct).ConfigureAwait(false);
                    var notes = new List<string>();
                    List<RecoveredArtifact> parsed;
                    try
                    {
                        if (IsAndroidMsgstore(logical))
                        {
                            var waDb = await StageAsync(logical[..logical.LastIndexOf('/')] + "/wa.db").ConfigureAwait(false);
                            parsed = AndroidWhatsAppParser.Parse(local, AppOfPath(logical) ?? "WhatsApp", logical, waDb, null, notes)
                                .Select(r => r.Artifact).ToList();
                        }
                        else if (ios)
                        {
                            // The app parsers read the files beside a database (attachments, a
                            // second store) through the resolver, which copies them out on demand.
                            string? Resolve(string path) => StageAsync(path).GetAwaiter().GetResult();
                            parsed = IosAppParsers.Parse(logical, local, Resolve, notes).ToList();
                        }
                        else parsed = [];
                    }
                    catch (Exception x) when (x is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
                    {
                        ctx.Warnings.Add($"{logical} in '{backup}' could not be read ({x.Message}).");
                        continue;
                    }
                    foreach (var note in notes) ctx.Warnings.Add(note);
                    foreach (var a in parsed) yield return Attached(a);
                    // A database no parser of its own read is read by the catalog, and a read one
                    // is still searched for deleted records.
                    await foreach (var a in FromDatabaseAsync(local, Locate(backup, entry), ios, ct, carveOnly: parsed.Count > 0).ConfigureAwait(false))
                        yield return a;
                    continue;
                }

                if (DumpFileType(lower) is { } media && ctx.Request.Wants(media))
                    yield return new RecoveredArtifact
                    {
                        Type = media,
                        Source = ArtifactSource.CommandLine,
                        Method = RecoveryMethod.UserExport,
                        Title = Path.GetFileName(logical),
                        SourceApp = AppOfPath(logical),
                        OriginalPath = logical,
                        SizeBytes = Math.Max(0, entry.SizeBytes),
                        Integrity = IntegrityScore.Good(0.8, "listed in the backup; copied and verified when saved"),
                        Locator = Locate(backup, entry),
                    };
            }
        }
    }
}
