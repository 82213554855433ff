using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Opt-in destructive write path. Deliberately NOT part of <see cref="IDeviceSession"/>:
/// the read/acquisition path never has write capability at all.
/// </summary>
public interface IWritableDeviceSession
{
    /// <summary>
    /// The one write operation, copying a host file onto the device.
    /// </summary>
    Task<Result> PushFileAsync(string localPath, string devicePath, CancellationToken ct = default);
}
