using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Fast bulk whole-device enumeration into <see cref="FileSystemNode"/> trees.
/// Adapters that can't enumerate in bulk don't implement this.
/// </summary>
public interface IBulkFileListing
{
    /// <summary>The plausible whole-filesystem entry points for this device.</summary>
    Task<IReadOnlyList<string>> StorageRootsAsync(CancellationToken ct = default);

    /// <summary>
    /// Enumerates an entire directory tree (or a single path — a path that already
    /// names a file is returned as one leaf node).
    /// </summary>
    Task<Result<IReadOnlyList<FileSystemNode>>> ListTreeAsync(string root, CancellationToken ct = default);
}
