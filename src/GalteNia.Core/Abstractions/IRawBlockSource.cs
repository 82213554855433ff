/*
 * Finds the data block device and its size in bytes, and copies a named block device to a local
 * path.
 */
using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

public interface IRawBlockSource
{
    Task<Result<(string Device, long SizeBytes)>> DataBlockDeviceAsync(CancellationToken ct = default);

    Task<Result> CopyBlockDeviceAsync(string device, string localPath, IProgress<long>? bytes = null, CancellationToken ct = default);
}
