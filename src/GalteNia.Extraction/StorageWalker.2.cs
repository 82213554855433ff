using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;

namespace GalteNia.Extraction;

/// <summary>
/// Walks a device's storage tree one directory at a time over the facade's
/// <see cref="IDeviceSession.ListDirectoryAsync"/>. When the session also offers a bulk listing,
/// each root arrives as up to two round trips (the whole tree in one, a header batch in the next)
/// rather than one listing per directory.
/// </summary>
public static class StorageWalker
{
    /// <summary>
    /// No real device's storage nests this deep; a deeper directory is either a loop the symlink
    /// check missed (an Android bind mount, FAT32's <c>.</c>/<c>..</c> aliasing) or an adversarial
    /// backup, so the walk stops there rather than chasing it forever.
    /// </summary>
    private const int LoopGuardDepth = 64;

    /// <summary>
    /// The top-level directories worth listing for this device: the storage roots a bulk-listing
    /// session reports (one tree per volume), else the single default path <c>/sdcard</c>.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RootsAsync(
        IDeviceSession session, CancellationToken ct)
    {
        return session is IBulkFileListing bulk
            ? await bulk.StorageRootsAsync(ct).ConfigureAwait(false)
            : ["/sdcard"];
    }

    /// <summary>
    /// Every file under <see cref="RootsAsync"/>, unreadable directories skipped. Directories
    /// themselves are not yielded. <paramref name="warnings"/> receives one line per walked root
    /// under which the device would not open some folders below the walk's start. A start folder
    /// the device names but cannot open stays silent.
    /// </summary>
    public static async IAsyncEnumerable<FileSystemNode> FilesAsync(
        IDeviceSession session,
        ICollection<string>? warnings,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // A phone can expose the same directory two ways, so a subtree can surface twice;
        // emit each path once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var root in await RootsAsync(session, ct).ConfigureAwait(false))
        {
            // The counter is reset for each root, so each warning line reports only that root's
            // denials.
            var unreadable = 0;
            Action denied = () => unreadable++;

            // The bulk listing delivers the root's whole tree in one round trip. A failed listing
            // degrades to the per-directory walk rather than dropping the root.
            IReadOnlyList<FileSystemNode>? bulk = null;
            if (session is IBulkFileListing bulkListing)
            {
                // A failed tree leaves bulk null, so the probe and walk below go on as if no bulk
                // listing existed.
                var tree = await bulkListing.ListTreeAsync(root, ct).ConfigureAwait(false);
                if (tree.IsSuccess)
                {
                    bulk = tree.Value;
                }
            }

            // Contents of the files whose names say nothing the typer measures: one batched probe
            // per root, only when there is something to look at.
            IReadOnlyDictionary<string, byte[]>? heads = null;
            // Without a bulk tree the walk has not run yet, so there is no way of knowing in
            // advance whether any file needs sniffing, and the probe is always sent. With a tree,
            // empty files and directories never trigger it.
            if (session is IFileHeaderProbe probe
                && (bulk is null || bulk.Any(n => !n.IsDirectory && n.SizeBytes > 0
                        && FileTypes.NeedsSniffing(n.Name))))
            {
                var headers = await probe.ReadHeadersAsync(
                        root, FileTypes.OpaqueExtensions, length: 16, ct)
                    .ConfigureAwait(false);
                if (headers.IsSuccess)
                {
                    heads = headers.Value;
                }
            }

            if (bulk is not null)
            {
                foreach (var node in bulk)
                {
                    if (!node.IsDirectory && seen.Add(node.FullPath))
                    {
                        yield return Typed(node, heads);
                    }
                }

                // The bulk branch never calls WalkAsync, so unreadable stays at zero and a root
                // listed in one round trip never adds a warning.
                continue;
            }

            await foreach (var node in WalkAsync(session, root, 0, denied, ct).ConfigureAwait(false))
            {
                // The shared set makes the first root to surface a path the one that yields it; a
                // later root that reaches the same path through another mount skips it.
                if (seen.Add(node.FullPath))
                {
                    yield return Typed(node, heads);
                }
            }

            if (unreadable > 0)
            {
                warnings?.Add(
                    $"{unreadable} folder(s) under {root} could not be opened (the phone denies access to them).");
            }
        }
    }

    /// <summary>
    /// The node as the typer should see it: when its name says nothing the typer can use and its
    /// header answers with a known signature, that signature's type becomes its content extension.
    /// </summary>
    private static FileSystemNode Typed(
        FileSystemNode node, IReadOnlyDictionary<string, byte[]>? heads)
    {
        // A header counts only when the name needs sniffing and the probe returned bytes for this
        // exact path. A null result from Sniff leaves the node as listed.
        if (heads is not null && FileTypes.NeedsSniffing(node.Name)
            && heads.TryGetValue(node.FullPath, out var head)
            && FileTypes.Sniff(head) is { } detectedType)
        {
            // Every listed property is carried over, so only ContentExtension differs from the
            // listed node.
            return new FileSystemNode
            {
                Name = node.Name,
                FullPath = node.FullPath,
                IsDirectory = node.IsDirectory,
                SizeBytes = node.SizeBytes,
                ModifiedUtc = node.ModifiedUtc,
                Permissions = node.Permissions,
                IsReadable = node.IsReadable,
                ContentExtension = detectedType,
            };
        }

        return node;
    }

    private static async IAsyncEnumerable<FileSystemNode> WalkAsync(
        IDeviceSession session,
        string path,
        int depth,
        Action denied,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Depth counts levels below the root, so with the guard at 64 the deepest directory still
        // listed sits 64 levels down; a level-65 directory returns empty without any listing call
        // and raises no warning.
        if (depth > LoopGuardDepth)
        {
            yield break;
        }

        var result = await session.ListDirectoryAsync(path, ct).ConfigureAwait(false);
        if (result.IsFailure)
        {
            // Every failing listing below the start runs through here, so a folder that appears in
            // its parent's listing yet fails to open is counted once, by this branch.
            if (depth > 0) // a start folder that cannot be opened is not counted
            {
                denied();
            }

            yield break;
        }

        foreach (var node in result.Value)
        {
            // Any entry the listing marks unreadable counts once toward the root's warning,
            // directory or file alike, and is neither yielded nor descended into.
            if (!node.IsReadable)
            {
                denied();
                continue;
            }

            if (node.IsDirectory)
            {
                await foreach (var child in WalkAsync(session, node.FullPath, depth + 1, denied, ct)
                                   .ConfigureAwait(false))
                {
                    yield return child;
                }
            }
            else
            {
                yield return node;
            }
        }
    }
}
