using System.Management;

namespace GalteNia.Devices.Usb;

/// <summary>
/// Raises <see cref="Changed"/> when a USB device arrives or leaves. Windows signals this through
/// WMI device-change events; elsewhere there is no such signal and the watcher stays quiet.
/// </summary>
public sealed class UsbChangeWatcher : IDisposable
{
    private ManagementEventWatcher? _watcher;

    public event EventHandler? Changed;

    public void Start()
    {
        if (!OperatingSystem.IsWindows() || _watcher is not null) return;
        // EventType 2 = arrival, 3 = removal.
        _watcher = new ManagementEventWatcher(new WqlEventQuery(
            "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));
        _watcher.EventArrived += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _watcher.Start();
    }

    public void Dispose()
    {
        if (!OperatingSystem.IsWindows() || _watcher is null) return;
        _watcher.Stop();
        _watcher.Dispose();
        _watcher = null;
    }
}
