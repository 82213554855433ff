using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Reads the leading bytes of files in a staged tree.
/// </summary>
public interface IFileHeaderProbe
{
    /// <summary>
    /// The result maps string keys to the bytes read; count sets how many leading bytes each file
    /// gives.
    /// </summary>
    Task<Result<IReadOnlyDictionary<string, byte[]>>> ReadHeadersAsync(
        string root, IReadOnlyCollection<string> extensions, int count,
        CancellationToken ct = default);
}
