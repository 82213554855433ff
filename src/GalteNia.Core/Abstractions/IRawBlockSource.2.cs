/*
 * Declares locating the data block device along with its size, and copying a block device to a
 * local path with byte progress.
 */
using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>Read-only source of raw block-device data.</summary>
public interface IRawBlockSource
{
    Task<Result<(string Device, long Size)>> DataBlockDeviceAsync(CancellationToken ct = default);
    Task<Result> CopyBlockDeviceAsync(string device, string localPath, IProgress<long>? bytes = null, CancellationToken ct = default);
}
