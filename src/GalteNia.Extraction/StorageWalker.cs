using System.Runtime.CompilerServices;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction;

/// <summary>
/// The device's storage, walked level by level. A folder that refuses to be listed is counted
/// and skipped, so if the phone has locked the Android data folder, the rest of the phone still
/// comes through.
/// </summary>
public static class StorageWalker
{
    // Symlink loop guard. Shared storage is a fixed, shallow tree; 64 levels of descent means
    // we're going around in circles, not still going down.
    private const int LoopGuardDepth = 64;

    /// <summary>
    /// What this device actually exposes: every storage volume it mounts, or /sdcard when the
    /// session cannot name its volumes.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RootsAsync(IDeviceSession session, CancellationToken ct)
        => session is IBulkFileListing platform
            ? await platform.StorageRootsAsync(ct).ConfigureAwait(false)
            : ["/sdcard"];

    /// <summary>
    /// Every readable file on shared storage, without progress reporting.
    /// </summary>
    public static async IAsyncEnumerable<FileSystemNode> FilesAsync(
        IDeviceSession session, ICollection<string> warnings, [EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var node in FilesAsync(session, warnings, null, ct).ConfigureAwait(false))
            yield return node;
    }

    /// <summary>
    /// Every readable file on shared storage, volume by volume. With a bulk listing the whole
    /// volume comes at once and its files are planned up front; otherwise the folders are walked
    /// one level at a time, and a folder that refuses the walk is a counted denial, not a stop.
    /// </summary>
    public static async IAsyncEnumerable<FileSystemNode> FilesAsync(
        IDeviceSession session,
        ICollection<string> warnings,
        ScanWork? work,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Paths already delivered; a path listed under more than one parent is delivered once.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        var roots = await RootsAsync(session, ct).ConfigureAwait(false);
        work?.SetActivity("Listing the files on the device");
        foreach (var root in roots)
        {
            IReadOnlyList<FileSystemNode>? nodes = null;
            if (session is IBulkFileListing platform)
            {
                var listing = await platform.ListTreeAsync(root, ct).ConfigureAwait(false);
                // A failed bulk listing leaves nodes null, so this root falls back to the
                // folder-by-folder walk below.
                if (listing.IsSuccess) nodes = listing.Value;
            }
            IReadOnlyDictionary<string, byte[]>? heads = null;

            // Header bytes are only fetched when some file's type has to be told from its content.
            if (session is IFileHeaderProbe probe &&
                (nodes == null || nodes.Any(n => !n.IsDirectory && n.SizeBytes > 0 &&
                    FileTypes.NeedsSniffing(n.Name))))
            {
                // One request covers the whole root: 16 bytes from each file with an opaque
                // extension.
                var headResult = await probe.ReadHeadersAsync(
                    root, FileTypes.OpaqueExtensions, 16, ct).ConfigureAwait(false);
                if (headResult.IsSuccess)
                    heads = headResult.Value;
            }

            if (nodes != null)
            {
                var selected = nodes.Where(n =>
                    !n.IsDirectory && !seen.Contains(n.FullPath)).ToList();
                if (work != null)
                {
                    work.Measure(WorkUnit.Files);
                    // Negative sizes count as zero, so an unknown size cannot shrink the planned
                    // byte total.
                    work.AddPlanned(selected.Count, selected.Sum(n => Math.Max(0L, n.SizeBytes)));
                    work.SetActivity(null);
                }
                foreach (var node in selected)
                {
                    // The filter above only drops paths delivered from earlier volumes. A path
                    // listed twice within this volume's own listing is dropped here, after it has
                    // already been planned.
                    if (!seen.Add(node.FullPath)) continue;
                    work?.Advance(1, Math.Max(0L, node.SizeBytes));
                    yield return Typed(node, heads);
                }
                // A root served by the bulk listing is never walked as well.
                continue;
            }

            // The count is kept per root, so each volume gets its own warning.
            var unread = 0;
            work?.SetActivity($"Going through the folders of {root}");
            await foreach (var node in WalkAsync(session, root, 0, () => unread++, ct).ConfigureAwait(false))
            {
                if (!seen.Add(node.FullPath)) continue;
                work?.Advance(1, Math.Max(0L, node.SizeBytes));
                yield return Typed(node, heads);
            }
            work?.SetActivity(null);
            if (unread > 0)
                warnings?.Add($"{unread} folder(s) under {root} could not be opened (the phone denies access to them).");
        }
    }

    /// <summary>
    /// A file whose name says nothing about its content gets the type its header bytes show,
    /// when those bytes were read.
    /// </summary>
    private static FileSystemNode Typed(
        FileSystemNode n, IReadOnlyDictionary<string, byte[]>? heads)
    {
        // A file with no header entry, or an unrecognised header, keeps the type its name gives.
        if (heads != null && FileTypes.NeedsSniffing(n.Name) &&
            heads.TryGetValue(n.FullPath, out var head))
        {
            var sig = FileTypes.Sniff(head);
            if (sig != null)
            {
                // Every field is copied across by hand, and only ContentExtension differs. A
                // property not named here is lost on sniffed files.
                return new FileSystemNode
                {
                    Name = n.Name,
                    FullPath = n.FullPath,
                    IsDirectory = n.IsDirectory,
                    SizeBytes = n.SizeBytes,
                    ModifiedUtc = n.ModifiedUtc,
                    Permissions = n.Permissions,
                    IsReadable = n.IsReadable,
                    ContentExtension = sig,
                };
            }
        }
        return n;
    }

    private static async IAsyncEnumerable<FileSystemNode> WalkAsync(
        IDeviceSession session, string path, int depth, Action denied,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Depths 0 through 64 are listed, so at most 65 levels. Anything deeper is cut off
        // silently and not counted as a denial.
        if (depth > LoopGuardDepth) yield break;
        var listed = await session.ListDirectoryAsync(path, ct).ConfigureAwait(false);
        if (listed.IsFailure)
        {
            // The storage root refusing is not counted as a folder gap; a subfolder refusing is
            // just a gap to count.
            if (depth > 0) denied();
            yield break;
        }
        foreach (var node in listed.Value)
        {
            // An unreadable entry, whether file or folder, is counted once and is never descended
            // into or delivered.
            if (!node.IsReadable) { denied(); continue; }
            if (!node.IsDirectory)
            {
                yield return node;
                continue;
            }
            await foreach (var child in WalkAsync(session, node.FullPath, depth + 1, denied, ct).ConfigureAwait(false))
                yield return child;
        }
    }
}
