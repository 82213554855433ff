using System.Runtime.CompilerServices;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Extraction.AppParsers;
using GalteNia.Extraction.Archive;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Copies every readable file off a connected Android phone's shared storage into the scan's
/// output folder, mirroring its folders: photos, videos, audio, documents and app files. Files
/// in a recycle bin are marked as such (<see cref="RecycleBin"/>), and media-cache thumbnails
/// are held until the phone's media library says whether their originals are still there
/// (<see cref="ThumbnailEvidence"/>). The phone is only read from.
/// </summary>
public sealed class AndroidLiveMediaExtractor : IArtifactExtractor
{
    public string Name => "Android accessible media copier";

    /// <summary>Every type: each file's type is only known once it is classified.</summary>
    public IReadOnlyCollection<ArtifactType> Produces { get; } = Enum.GetValues<ArtifactType>();

    /// <summary>
    /// A Quick scan only lists the files (<see cref="StorageIndexExtractor"/>); the deeper scans
    /// copy them.
    /// </summary>
    public bool CanHandle(ExtractionContext ctx) => ctx.Request.Mode != ScanMode.Quick && CanReadStorage(ctx);

    /// <summary>A live Android phone whose shared storage the session can list: file transfer or better.</summary>
    public static bool CanReadStorage(ExtractionContext ctx) =>
        ctx.Session.Device.Platform == MobilePlatform.Android
        && ctx.Session.Device.ImportedKind is null
        && ctx.Session.Device.AccessLevel >= AccessLevel.MediaTransfer;

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(ExtractionContext ctx,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var root = Path.Combine(ctx.Request.OutputDirectory, "Phone storage");
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var thumbnails = new ThumbnailEvidence(ctx);
        int failed = 0;

        await foreach (var file in StorageWalker.FilesAsync(ctx.Session, ctx.Warnings, ctx.Work, ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            if (file.SizeBytes == 0 || RecycleBin.IsBookkeeping(file.FullPath)) continue;
            var type = FileTypes.Classify(file);
            bool thumbData = ThumbnailCache.IsThumbData(file.FullPath);
            bool thumbnail = ThumbnailEvidence.IsThumbnailFile(file.FullPath);
            if (!thumbData && !ctx.Request.Wants(type)) continue;

            var name = FileTypes.DisplayName(file);
            var local = MirrorPath(root, file.FullPath[..(file.FullPath.LastIndexOf('/') + 1)] + name, used);
            var pulled = await ctx.Session.PullFileAsync(file.FullPath, local, null, ct).ConfigureAwait(false);
            if (pulled.IsFailure || !File.Exists(local)) { failed++; continue; }
            var app = AppOf(file.FullPath);

            // A thumbnail data file holds many thumbnails; they are unpacked rather than kept whole.
            if (thumbData && thumbnails.DecodeThumbData(local, file, app)) continue;

            long length = new FileInfo(local).Length;
            var item = RecycleBin.Mark(new RecoveredArtifact
            {
                Type = type,
                Source = ArtifactSource.LiveFilesystem,
                Method = RecoveryMethod.DirectCopy,
                Title = name,
                SourceApp = app,
                OriginalPath = file.FullPath,
                OutputPath = local,
                SizeBytes = length,
                ContentTimestampUtc = file.ModifiedUtc,
                Integrity = length == file.SizeBytes
                    ? IntegrityScore.Verified("byte-for-byte copy of the file on the phone")
                    : IntegrityScore.Partial(0.6, $"copy is {length:N0} bytes, the phone listed {file.SizeBytes:N0}"),
                Locator = new ContentLocator
                {
                    Kind = ContentLocatorKind.DeviceFile,
                    Path = file.FullPath,
                    DeviceId = ctx.Request.DeviceId,
                    Length = file.SizeBytes,
                    FileName = name,
                },
                Metadata = new Dictionary<string, string> { [DeviceArtifactFetcher.DeviceKey] = ctx.Request.DeviceId },
            });
            if (thumbnail) { thumbnails.Hold(item); continue; }
            yield return item;
        }

        await foreach (var item in thumbnails.ResolveAsync(ct).ConfigureAwait(false))
            yield return item;
        if (failed > 0) ctx.Warnings.Add($"{failed} file(s) listed on the phone could not be copied.");
    }

    /// <summary>
    /// Where a file from the phone goes under <paramref name="root"/>: the same folders, each
    /// part made safe for this PC, and a name no other file of this run (nor one on disk) has.
    /// </summary>
    public static string MirrorPath(string root, string remote, HashSet<string> used)
    {
        var parts = remote.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p is not ("." or ".."))
            .Select(p => FileTypes.SafeFileName(p, "_")).ToArray();
        var path = parts.Length == 0 ? Path.Combine(root, "_") : Path.Combine([root, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return DeviceArtifactFetcher.Unique(path, used);
    }

    /// <summary>The app a path on the phone belongs to, or null when no rule places it.</summary>
    public static string? AppOf(string path) => AppArchiveMap.Classify(path).App;

    /// <summary>
    /// The key a media path recorded by WhatsApp is found under in a copied Media tree:
    /// "media/" and the path below its Media folder, in lower case. Null when the path has no
    /// Media folder.
    /// </summary>
    public static string? WhatsAppMediaKey(string waPath)
    {
        var p = waPath.Replace('\\', '/');
        var lower = p.ToLowerInvariant();
        int at = lower.StartsWith("media/", StringComparison.Ordinal) ? 0 : lower.LastIndexOf("/media/", StringComparison.Ordinal) + 1;
        if (at == 0 && !lower.StartsWith("media/", StringComparison.Ordinal)) return null;
        var rest = lower[(at + "media/".Length)..];
        return rest.Length == 0 ? null : "media/" + rest;
    }
}
