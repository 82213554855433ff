/*
 * Reports phones through three events, where a disconnect carries only the device id string, and
 * through CurrentDevices; RefreshAsync returns the list on demand.
 */
using GalteNia.Core.Devices;

namespace GalteNia.Core.Abstractions;

public interface IDeviceMonitor
{
    event EventHandler<MobileDevice> DeviceConnected;
    event EventHandler<MobileDevice> DeviceStateChanged;
    event EventHandler<string> DeviceDisconnected;

    IReadOnlyList<MobileDevice> CurrentDevices { get; }

    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);

    Task<IReadOnlyList<MobileDevice>> RefreshAsync(CancellationToken ct = default);
}
