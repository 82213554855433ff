using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Devices;
using GalteNia.Devices.Adb;

namespace GalteNia.App.ViewModels;

/// <summary>The shared list of phones and tablets (Android and iPhone/iPad), one row each.</summary>
/// <remarks>
///   The device monitor raises its events off the UI thread, so each handler posts onto WPF's dispatcher
///   before touching the plain <see cref="ObservableCollection{DeviceItem}"/> of rows.
/// </remarks>
public sealed partial class DeviceStore : ObservableObject
{
    private static readonly TimeSpan LiveEvery = TimeSpan.FromSeconds(10);

    private readonly IDeviceMonitor _monitor;
    private readonly bool _androidTools;
    private readonly bool _appleTools;
    private readonly AdbClient? _adb;

    /// <summary>A phone is plugged in over USB but its iPhone/iPad tools are missing (its watcher can't start).</summary>
    private bool _appleUsbSeen;

    public DeviceStore(IDeviceMonitor monitor, ToolLocator tools, AdbClient? adb = null)
    {
        _monitor = monitor;
        _adb = adb;
        _androidTools = tools.AdbAvailable;
        _appleTools = tools.IosToolsAvailable;

        foreach (var device in monitor.CurrentDevices)
            Devices.Add(new DeviceItem(device));

        // Passing --snapshot on the command line leaves both background polls unstarted, so the
        // list stays exactly as the monitor first reported it.
        var snapshot = Environment.GetCommandLineArgs().Contains("--snapshot");
        if (adb != null && !snapshot) LiveLoopAsync();
        if (!_appleTools && !snapshot) WatchAppleUsbAsync();

        // The monitor raises these on a background thread, so post to the UI thread before touching the
        // row collection or values observers are reading.
        monitor.DeviceConnected += (_, d) => OnUi(() =>
        {
            var existing = Find(d.DeviceId);
            if (existing == null) Devices.Add(new DeviceItem(d));
            else existing.Refresh();
            DropMtpTwins();
            Notify();
        });
        monitor.DeviceDisconnected += (_, id) => OnUi(() =>
        {
            var row = Find(id);
            if (row != null) Devices.Remove(row);
            Notify();
        });
        monitor.DeviceStateChanged += (_, d) => OnUi(() =>
        {
            Find(d.DeviceId)?.Refresh();
            // A phone plugged in without debug mode later switches the debug bridge on, so it appears here with
            // the MTP row already mirroring it; drop the now-redundant MTP row once both refer to one phone.
            DropMtpTwins();
            Notify();
        });
    }

    public string? ToolsWarning
    {
        // Each message names the missing part and the fix.
        get
        {
            // The checks run in order. Both tools missing gives the combined message only when an
            // iPhone/iPad is seen. A missing Android part warns even with no phone attached. A
            // missing iPhone/iPad part warns only once one is seen. When nothing is missing the
            // result is null.
            return !_androidTools && !_appleTools && AppleSeen ? GalteNia.App.Localization.Loc.T("Part of GalteNia Pro is missing, so no phone can be found. Reinstall GalteNia Pro, then restart it.")
                : !_androidTools ? GalteNia.App.Localization.Loc.T("Part of GalteNia Pro that talks to Android phones is missing. Reinstall GalteNia Pro, then restart it.")
                : !_appleTools && AppleSeen ? GalteNia.App.Localization.Loc.T("Part of GalteNia Pro that talks to iPhones and iPads is missing. Reinstall GalteNia Pro, then restart it.")
                : null;
        }
    }

    public bool AndroidToolsReady => _androidTools;
    public bool AppleToolsReady => _appleTools;

    /// <summary>True when an iPhone/iPad is connected, or one is plugged in but its tools are missing.</summary>
    public bool AppleSeen => Devices.Any(d => d.IsApple) || _appleUsbSeen;
    public int Count => Devices.Count;
    public int AndroidCount => Devices.Count(d => !d.IsApple && d.Platform is not (MobilePlatform.Unknown or MobilePlatform.Other));
    public int AppleCount => Devices.Count(d => d.IsApple);
    /// <summary>True while a full refresh is underway.</summary>
    [ObservableProperty] private bool _isRefreshing;
    /// <summary>When the device list was last refreshed, shown beside Refresh so the user can tell it is current.</summary>
    [ObservableProperty] private DateTime? _lastRefreshed;
    public event EventHandler? Changed;

    public ObservableCollection<DeviceItem> Devices { get; } = [];

    /// <summary>True when the device with this id is busy with another job, so the live refresh leaves it alone.</summary>
    public Func<string, bool>? IsDeviceBusy { get; set; }

    public DeviceItem? Find(string? deviceId) => deviceId == null ? null : Devices.FirstOrDefault(x => x.DeviceId == deviceId);
    public DeviceItem? Find(MobileDevice? device) => Find(device?.DeviceId);

    /// <summary>Drops each MTP row that is the same phone as a row on the debug bridge.</summary>
    private void DropMtpTwins()
    {
        // The matches are copied with ToList first, because removing from an ObservableCollection
        // while enumerating it throws.
        foreach (var mtp in Devices.Where(x => AdbTwinOf(x) != null).ToList())
            Devices.Remove(mtp);
    }

    /// <summary>The debug bridge row that is the same phone as this row, when this is an MTP row paired with one.</summary>
    public DeviceItem? AdbTwinOf(DeviceItem mtp)
    {
        // Only MTP rows, those with a shell path, can have a twin. The twin must be an Android row
        // with no shell path, so an MTP row never pairs with another MTP row.
        if (mtp == null || mtp.Model.MtpShellPath == null) return null;
        var serial = NormalizeSerial(mtp.Model.SerialNumber);
        // A blank serial never pairs. Otherwise every MTP row lacking a serial would match any
        // bridge row with a blank serial.
        if (serial.Length == 0) return null;
        return Devices.FirstOrDefault(d => d.IsAndroid
            && d.Model.MtpShellPath == null
            && (NormalizeSerial(d.DeviceId) == serial || NormalizeSerial(d.Model.SerialNumber) == serial));
    }

    /// <summary>
    /// Case and surrounding spaces are ignored, so " ab12 " and "AB12" both give "AB12". A null
    /// serial gives an empty string.
    /// </summary>
    internal static string NormalizeSerial(string? s) => (s ?? "").Trim().ToUpperInvariant();

    public async Task RefreshAsync()
    {
        // If a refresh is already running, a second call returns at once instead of queueing.
        if (IsRefreshing) return;
        IsRefreshing = true;
        try
        {
            var now = await _monitor.RefreshAsync();
            foreach (var d in now)
            {
                var row = Find(d.DeviceId);
                if (row != null) row.Refresh();
                else Devices.Add(new DeviceItem(d));
            }
            // Remove anything no longer reported.
            foreach (var gone in Devices.Where(x => now.All(d => d.DeviceId != x.DeviceId)).ToList())
                Devices.Remove(gone);
            // Twins are dropped only after new rows are added, so a bridge row that arrived in
            // this refresh can still retire its MTP twin.
            DropMtpTwins();
            // The time is set only when the refresh succeeds. Notify still runs in the finally, so
            // counts and the warning update even after a failure.
            LastRefreshed = DateTime.Now;
        }
        finally { IsRefreshing = false; Notify(); }
    }

    private async Task LiveLoopAsync()
    {
        using var timer = new PeriodicTimer(LiveEvery);
        // The first live refresh comes one full interval (10 s) after start, not immediately. The
        // loop ends when the timer is disposed.
        while (await timer.WaitForNextTickAsync().ConfigureAwait(false))
        {
            // Reading the list must happen on the dispatcher; the ADB queries below need not.
            List<DeviceItem> phones;
            // If the dispatcher shuts down, the read is cancelled and the loop ends instead of
            // throwing.
            try { phones = await OnUiAsync(() => Devices.Where(IsLive).ToList()).ConfigureAwait(false); }
            catch (TaskCanceledException) { return; }
            foreach (var d in phones)
            {
                // The busy check runs per phone on every pass, so a phone held by another job is
                // simply skipped until a later tick.
                if (IsDeviceBusy?.Invoke(d.DeviceId) == true) continue; // another job already has this device busy
                // Phones are queried one after another, so a slow phone delays the rest of this
                // pass.
                await RefreshLiveAsync(d).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A row qualifies only if it is a ready Android phone with at least Standard access and is not
    /// an MTP row.
    /// </summary>
    private static bool IsLive(DeviceItem d) => d != null && d.IsAndroid && d.IsReady && d.Model.AccessLevel >= AccessLevel.Debug && d.Model.MtpShellPath == null; // MTP rows come from WPD; nothing comes down their control line

    /// <summary>
    /// Re-reads just this phone's live facts (battery, free space) and refreshes its row, so the
    /// "X of Y free" figure follows the phone as it is used.
    /// </summary>
    public async Task RefreshLiveAsync(DeviceItem phone)
    {
        if (_adb == null) return;
        try
        {
            var result = await _adb.ReadLiveStatsAsync(phone.DeviceId).ConfigureAwait(false);
            // A failed read leaves the row's old figures in place.
            if (result.IsFailure) return;
            var s = result.Value;
            // Assign and dereference on the UI thread: this loop runs off it, and the rows this reads
            // (and their owning view models) live there.
            OnUi(() =>
            {
                // The stats came back off the UI thread, so this check is the first point where
                // the row can be confirmed as still listed.
                if (Find(phone.DeviceId) == null) return; // the phone left while its stats were in flight
                // Free space is written only when a total comes back, so the row never shows a
                // free figure against a stale total.
                if (s.TotalBytes is { } total) { phone.Model.TotalStorageBytes = total; phone.Model.FreeStorageBytes = s.FreeBytes; }
                phone.SetBattery(s.BatteryPercent, s.Charging, s.BatteryText);
                phone.Refresh();
            });
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException) { /* try again next cycle */ }
    }

    /// <summary>Runs <paramref name="read"/> on the UI thread and returns its result (immediately when already on it).</summary>
    private static Task<T> OnUiAsync<T>(Func<T> read)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Off the UI thread the read is marshalled and awaited. With no application, or already on
        // the dispatcher, it runs inline.
        if (dispatcher != null && !dispatcher.CheckAccess()) return dispatcher.InvokeAsync(read).Task;
        return Task.FromResult(read());
    }

    private void Notify()
    {
        OnPropertyChanged(nameof(ToolsWarning));
        OnPropertyChanged(nameof(AppleSeen));
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(AndroidCount));
        OnPropertyChanged(nameof(AppleCount));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Polls for an iPhone/iPad attached while its tools are missing, since no watcher reports it.</summary>
    private async Task WatchAppleUsbAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        // This is a do-while loop, so the first check runs at once and then every 5 s.
        do
        {
            var seen = await Task.Run(AppleUsbPresent).ConfigureAwait(false); // the WMI query blocks
            // The comparison reads the field off the UI thread. The field is written only inside
            // OnUi, and each change raises AppleSeen, ToolsWarning and Changed once.
            if (seen != _appleUsbSeen)
            {
                OnUi(() =>
                {
                    _appleUsbSeen = seen;
                    OnPropertyChanged(nameof(AppleSeen));
                    OnPropertyChanged(nameof(ToolsWarning));
                    Changed?.Invoke(this, EventArgs.Empty);
                });
            }
        }
        while (await timer.WaitForNextTickAsync().ConfigureAwait(false));
    }

    /// <summary>True when the PC sees an iPhone or iPad plugged in, whether or not its tools are installed.</summary>
    private static bool AppleUsbPresent()
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                @"SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\VID_05AC&PID_12%'");
            using var hits = s.Get();
            // One matching PnP entry is enough. A failed query counts as not present.
            return hits.Count > 0;
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or System.Runtime.InteropServices.COMException
                                     or System.UnauthorizedAccessException or InvalidOperationException)
        { return false; }
    }

    /// <summary>
    /// Runs <paramref name="a"/> on the UI thread, inline when already on it.
    /// </summary>
    /// <remarks>
    /// The monitor notifies on background threads, so its handlers must post before touching anything the UI
    /// observes (rows, <see cref="Count"/>, warning and busy flags). With no running application the call runs inline.
    /// </remarks>
    internal static void OnUi(Action a)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no running application there is no dispatcher, so the action runs inline on the
        // calling thread.
        if (dispatcher == null || dispatcher.CheckAccess()) a();
        // Posted in order, so a device's removal is handled after the arrival posted before it.
        else dispatcher.BeginInvoke(a);
    }
}
