using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Reads the first N bytes of files under a tree.
/// </summary>
public interface IFileHeaderProbe
{
    /// <summary>Header bytes keyed by relative path.</summary>
    Task<Result<IReadOnlyDictionary<string, byte[]>>> ReadHeadersAsync(string root,
        IReadOnlyCollection<string> extensions, int count, CancellationToken ct = default);
}
