/*
 * Declares a device watcher. StartAsync and StopAsync bracket monitoring, events report connects,
 * state changes and disconnects, and disconnects carry a string rather than a MobileDevice.
 */
using GalteNia.Core.Devices;

namespace GalteNia.Core.Abstractions;

public interface IDeviceMonitor
{
    IReadOnlyList<MobileDevice> CurrentDevices { get; }
    event EventHandler<MobileDevice>? DeviceConnected;
    event EventHandler<MobileDevice>? DeviceStateChanged;
    event EventHandler<string>? DeviceDisconnected;
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
    Task<IReadOnlyList<MobileDevice>> RefreshAsync(CancellationToken ct = default);
}
