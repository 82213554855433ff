using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Whole-tree directory listing for a session in one call; sessions without it fall back
/// to per-directory ListDirectoryAsync.
/// </summary>
public interface IBulkFileListing
{
    /// <summary>
    /// Returns a plain list, not a Result, so no error text comes back with the roots.
    /// </summary>
    Task<IReadOnlyList<string>> StorageRootsAsync(CancellationToken ct = default);

    /// <summary>
    /// Every entry under <paramref name="root"/>.
    /// </summary>
    Task<Result<IReadOnlyList<FileSystemNode>>> ListTreeAsync(
        string root,
        CancellationToken ct = default);
}
