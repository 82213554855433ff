namespace GalteNia.Core.Abstractions;

/// <summary>
/// Reads file entries, including removed ones, from an extracted filesystem image.
/// </summary>
public interface IVolumeFileSystemReader
{
    /// <summary>Enumerates every file entry — allocated and removed — the layout administers.</summary>
    IEnumerable<Recovery.VolumeFileEntry> Read(Stream image, ICollection<string> notes, CancellationToken ct = default);
}
