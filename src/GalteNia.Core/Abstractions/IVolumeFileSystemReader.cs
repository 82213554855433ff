using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Reads a volume's directory tree and reports each file found in it.
/// </summary>
public interface IVolumeFileSystemReader
{
    /// <summary>
    /// Produces a flat list of every file found in <paramref name="image"/>.
    /// </summary>
    IEnumerable<VolumeFileEntry> Read(
        Stream image, ICollection<string> notes,
        CancellationToken ct = default);
}
