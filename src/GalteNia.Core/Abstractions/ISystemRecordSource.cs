using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

// answers a named system query on the device as text
public interface ISystemRecordSource
{
    /// <summary>
    /// Every query answers as a single string, whatever its kind.
    /// </summary>
    Task<Result<string>> QueryAsync(SystemQuery query, CancellationToken ct = default);
}
