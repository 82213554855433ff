using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Turns an <see cref="ArchiveRequest"/> into a device archive.
/// </summary>
public interface IDeviceArchiver
{
    /// <summary>
    /// progress and ct are optional; the archive arrives wrapped in a Result.
    /// </summary>
    Task<Result<ArchiveResult>> CreateAsync(ArchiveRequest request,
        IProgress<ArchiveProgress>? progress = null,
        CancellationToken ct = default);
}
