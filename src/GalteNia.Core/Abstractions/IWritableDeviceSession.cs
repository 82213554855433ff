using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Write side of a device session — a capability beyond the read-only
/// <see cref="IDeviceSession"/>.
/// </summary>
public interface IWritableDeviceSession
{
    /// <summary>Pushes a local file onto the device at an absolute device path (e.g. an APK).</summary>
    Task<Result> PushFileAsync(string localPath, string devicePath, CancellationToken ct = default);
}
