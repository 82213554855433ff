using System.Collections.Concurrent;
using System.Runtime.Versioning;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Ios;
using GalteNia.Devices.Mtp;
using GalteNia.Devices.Storage;
using GalteNia.Devices.Usb;
using Microsoft.Extensions.Logging;

namespace GalteNia.Devices;

/// <summary>
/// Refreshes the list of connected phones, MTP devices, removable drives and imported
/// sources whenever USB changes, and raises events when devices connect, change state,
/// or disconnect.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DeviceMonitor : IDeviceMonitor, IImportedSourceHost, IDisposable
{
    private readonly AdbClient _adb;
    private readonly AppleDeviceClient _ios;
    private readonly IDeviceCatalog _catalog;
    private readonly ILogger<DeviceMonitor> _log;
    private readonly MtpClient _mtp;
    /// <summary>
    /// Imported sources live apart from _devices, so the refresh pass never removes them; only
    /// RemoveImportedSource does.
    /// </summary>
    private readonly ConcurrentDictionary<string, MobileDevice> _imported = new();
    private readonly UsbChangeWatcher _usb = new();
    private readonly ConcurrentDictionary<string, MobileDevice> _devices = new();
    private readonly System.Threading.SemaphoreSlim _refreshGate = new(1, 1);
    private int _refreshPending;
    private readonly HashSet<string> _identified = [];
    private readonly Dictionary<string, string> _hardwareSerial = [];
    private IReadOnlyList<MtpClient.MtpDevice> _mtpCache = [];
    private DateTime _mtpPolledUtc = DateTime.MinValue;
    private readonly Dictionary<string, DateTime> _usbFirstSeen = [];
    private readonly ConcurrentDictionary<string, DateTime> _iosDescribedUtc = new();

    public DeviceMonitor(AdbClient adb, AppleDeviceClient ios, IDeviceCatalog catalog, ILogger<DeviceMonitor> log, MtpClient mtp)
    {
        _adb = adb;
        _ios = ios;
        _catalog = catalog;
        _log = log;
        _mtp = mtp;
    }

    public event EventHandler<MobileDevice>? DeviceConnected;
    public event EventHandler<MobileDevice>? DeviceStateChanged;
    public event EventHandler<string>? DeviceDisconnected;
    public IReadOnlyList<MobileDevice> CurrentDevices =>
        _devices.Values.Concat(_imported.Values).ToList();

    public Result<MobileDevice> AddImportedSource(string path)
    {
        var resolved = ImportedSourceDetector.Resolve(path);
        if (resolved.IsFailure) return Result.Fail<MobileDevice>(resolved.Error);
        var (kind, root) = resolved.Value;
        var device = ImportedSourceDetector.ToDevice(root, kind);
        // Reopening a source with the same DeviceId returns the open record and raises no event.
        if (_imported.TryGetValue(device.DeviceId, out var existing))
            return Result.Ok(existing);               // already open -- do not duplicate
        _imported[device.DeviceId] = device;
        _log.LogInformation("imported source opened: {Kind} {Path}", kind, device.ImportedPath);
        DeviceConnected?.Invoke(this, device);
        return Result.Ok(device);
    }

    public bool RemoveImportedSource(string deviceId)
    {
        if (!_imported.TryRemove(deviceId, out _)) return false;
        DeviceDisconnected?.Invoke(this, deviceId);
        return true;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Runs on each USB change; SafeRefreshAsync catches and logs failures, so none escapes the
        // handler.
        _usb.Changed += async (_, _) => await SafeRefreshAsync().ConfigureAwait(false);
        _usb.Start();
        // The first pass is not awaited; StartAsync returns before any device is listed.
        _ = SafeRefreshAsync();
        await Task.CompletedTask.ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        _usb.Dispose();
        return Task.CompletedTask;
    }

    private async Task SafeRefreshAsync()
    {
        try { await RefreshAsync().ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning(ex, "device refresh failed"); }
    }

    /// <summary>Single refresh pass: merges ADB, iOS, MTP, USB-only phones and removable drives.</summary>
    public async Task<IReadOnlyList<MobileDevice>> RefreshAsync(CancellationToken ct = default)
    {
        // Tries the gate without waiting. A pass that finds another one running returns the
        // current list at once rather than queuing behind it, and the running pass starts one
        // more pass when it ends. The plain HashSet and Dictionary fields are only touched
        // inside this gate.
        System.Threading.Interlocked.Exchange(ref _refreshPending, 1);
        if (!await _refreshGate.WaitAsync(0, ct).ConfigureAwait(false)) return CurrentDevices; // a pass is already running
        try
        {
        System.Threading.Interlocked.Exchange(ref _refreshPending, 0);
        var seen = new HashSet<string>();
        var adbRes = await _adb.ListDevicesAsync(ct).ConfigureAwait(false);
        var android = new List<(MobileDevice Device, bool Identified)>();
        if (adbRes.IsSuccess)
        {
            foreach (var d in adbRes.Value)
            {
                var identified = false;
                // A phone that leaves Connected (e.g. unauthorised or offline) loses its
                // identified mark, so its identity is read again when it returns.
                if (d.ConnectionState != ConnectionState.Connected) _identified.Remove(d.DeviceId);
                if (d.ConnectionState == ConnectionState.Connected && !_identified.Contains(d.DeviceId))
                {
                    var pop = await _adb.PopulateIdentityAsync(d, ct).ConfigureAwait(false);
                    if (pop.IsSuccess)
                    {
                        _identified.Add(d.DeviceId);
                        identified = true;
                        // The phone's real serial stays known even when a network transport
                        // replaced SerialNumber with an ip:port: MTP always reports the USB
                        // serial under "mtp:<serial>", and the two are one physical phone.
                        var hw = d.Details.FirstOrDefault(x => x.Label == "Hardware serial")?.Value;
                        // Stored normalised so it compares directly with Norm of an MTP serial.
                        if (hw is { Length: > 0 }) _hardwareSerial[d.DeviceId] = Norm(hw);
                    }
                    else _log.LogWarning("identity read failed for {DeviceId}: {Error}", d.DeviceId, pop.Error);
                }
                android.Add((d, identified));
            }
        }
        // A network transport is the same phone as its USB cable, not a second one.
        var physical = android.Where(a => !IsNetworkSerial(a.Device.DeviceId))
                              .Select(a => HardwareSerial(a.Device.DeviceId)).ToHashSet();
        foreach (var (phone, identified) in android)
            if (!IsNetworkSerial(phone.DeviceId) || !physical.Contains(HardwareSerial(phone.DeviceId)))
                Upsert(phone, seen, identified);

        var udids = await _ios.ListUdidsAsync(ct).ConfigureAwait(false);
        if (udids.IsSuccess)
        {
            foreach (var udid in udids.Value)
            {
                // Once an iPhone has reported full info at a Connected
                // state, reuse that record for a minute instead of
                // describing it again on every pass.
                if (_devices.TryGetValue(udid, out var known) &&
                    known.ConnectionState == ConnectionState.Connected &&
                    _iosDescribedUtc.TryGetValue(udid, out var when) &&
                    DateTime.UtcNow - when < TimeSpan.FromMinutes(1))
                {
                    seen.Add(udid);
                    known.LastSeenUtc = DateTimeOffset.UtcNow;
                    continue;
                }
                var d = await _ios.DescribeAsync(udid, ct).ConfigureAwait(false);
                // Only a Connected description starts the one-minute reuse; a phone in any other
                // state is described again on every pass.
                if (d.IsSuccess && d.Value.ConnectionState == ConnectionState.Connected)
                    _iosDescribedUtc[udid] = DateTime.UtcNow;
                if (d.IsSuccess) Upsert(d.Value, seen, false);
            }
        }

        // MTP is enumerated at most once every 10 s and the cached list is reused in between. On
        // the caught failures the cache is emptied, so stale MTP entries drop out on this pass.
        if (DateTime.UtcNow - _mtpPolledUtc > TimeSpan.FromSeconds(10))
        {
            _mtpPolledUtc = DateTime.UtcNow;
            try { _mtpCache = await _mtp.ListDevicesAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or PlatformNotSupportedException)
            { _log.LogDebug(ex, "MTP enumeration failed"); _mtpCache = []; }
        }
        // Counts iOS and BlackBerry 10 records seen on this pass that are Connected and not
        // MTP-backed. Each is set against the MTP entries with vendor id 05AC. With two such
        // entries and two paired iPhones, both entries are skipped. With only one paired, both
        // fall through to the serial check below.
        var physicalPhones = _devices.Values.Count(d => d.MtpShellPath is null && seen.Contains(d.DeviceId) &&
                                                        d.Platform is MobilePlatform.Ios or MobilePlatform.BlackBerry10 &&
                                                        d.ConnectionState == ConnectionState.Connected);
        var iPhones = _mtpCache.Count(m => m.VendorId == "05AC");
        foreach (var m in _mtpCache)
        {
            // MTP enumerates iPhones in USB order and names each "iPhone" on every line, so
            // naming cannot tell them apart -- only a count alone proves which one is missing.
            if (m.VendorId == "05AC" && physicalPhones >= iPhones) continue;
            // An MTP entry is hidden when a non-MTP device seen on this pass has the same serial,
            // directly or through its hardware serial. Android records match in any state, so an
            // unauthorised phone is not listed twice; other platforms match only when Connected.
            if (_devices.Values.Any(d => d.MtpShellPath is null && seen.Contains(d.DeviceId) &&
                                         (d.ConnectionState == ConnectionState.Connected ||
                                          d.Platform == MobilePlatform.Android) &&
                                         (Norm(d.DeviceId) == Norm(m.Serial) ||
                                          HardwareSerial(d.DeviceId) == Norm(m.Serial)))) continue;
            var isIphone = m.VendorId == "05AC";
            var device = new MobileDevice
            {
                DeviceId = "mtp:" + m.Serial,
                SerialNumber = m.Serial,
                Platform = isIphone ? MobilePlatform.Ios : MobilePlatform.Android,
                ConnectionState = ConnectionState.Connected,
                AccessLevel = GalteNia.Core.AccessLevel.MediaTransfer,
                Model = m.Name + " · MTP",
                UsbVendorId = m.VendorId,
                UsbProductId = m.ProductId,
                MtpShellPath = m.ShellPath,
            };
            device.Capabilities.Notes.Add(isIphone
                ? "Photo access only (MTP): present photos and videos in DCIM. Pair the iPhone (Trust) for device info and backups."
                : "File-transfer mode only (MTP): present files in shared storage. Turn on USB debugging for app data, device info and backups.");
            Upsert(device, seen, false);
        }
        // Without a successful ADB listing no Android phone is in seen. Every phone on the cable
        // would then be reported as USB-only.
        if (adbRes.IsSuccess) AddUsbOnlyPhones(seen);

        foreach (var drive in RemovableDrives())
        {
            // "E:\" becomes "E".
            var letter = drive.Name.TrimEnd('\\', ':');
            var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Removable storage" : drive.VolumeLabel;
            var isBlackBerry = UsbStorageIdentity.ForDriveLetter(letter)?.IsBlackBerry == true;
            var storage = new MobileDevice
            {
                DeviceId = "drive:" + letter,
                SerialNumber = drive.RootDirectory.FullName,
                Platform = MobilePlatform.Storage,
                ConnectionState = ConnectionState.Connected,
                AccessLevel = GalteNia.Core.AccessLevel.MediaTransfer,
                Manufacturer = isBlackBerry ? "BlackBerry" : "USB storage",
                Model = (isBlackBerry ? "BlackBerry · memory card" : label) + " (" + letter + ":)",
                OsVersion = drive.DriveFormat,
                TotalStorageBytes = drive.TotalSize,
                FreeStorageBytes = drive.AvailableFreeSpace,
            };
            storage.Capabilities.EncryptedAtRest = false;
            storage.Capabilities.Notes.Add("USB mass storage (" + drive.DriveFormat +
                                     "): present files are copied directly; deleted photos, videos and documents are recovered by imaging the volume (Scan › Create card image) and carving it.");
            if (isBlackBerry)
            {
                storage.Manufacturer = "BlackBerry";
                storage.Capabilities.Notes.Add("This is the phone's memory card only. Internal memory — contacts, call logs, messages, email and internal photos — is encrypted and is NOT reachable over mass storage.");
                storage.Capabilities.Notes.Add("To recover internal data: make a BlackBerry Link backup (.bbb) and open it here, or (BlackBerry 10) turn on Developer Mode on the phone for a live pull.");
            }
            Upsert(storage, seen, false);
        }

        // Anything not upserted on this pass is gone. Clearing its identity, hardware serial and
        // iOS timestamp makes a reconnect read everything afresh. key[6..] strips "drive:".
        foreach (var key in _devices.Keys.Where(k => !seen.Contains(k)).ToList())
            if (_devices.TryRemove(key, out _))
            {
                _identified.Remove(key);
                _hardwareSerial.Remove(key);
                _iosDescribedUtc.TryRemove(key, out _);
                // Strips "drive:" and passes the bare drive letter.
                if (key.StartsWith("drive:", StringComparison.Ordinal))
                    UsbStorageIdentity.Forget(key[6..]);
                _log.LogInformation("device disconnected: {DeviceId}", key);
                DeviceDisconnected?.Invoke(this, key);
            }

        return CurrentDevices;
        }
        finally
        {
            _refreshGate.Release();
            if (System.Threading.Interlocked.Exchange(ref _refreshPending, 0) == 1) _ = SafeRefreshAsync();
        }
    }

    /// <summary>
    /// How long a phone must be physically on the USB cable before it is reported:
    /// long enough to be past the cable-being-pushed-in transient, short enough to feel live.
    /// </summary>
    private static readonly TimeSpan UsbOnlyGrace = TimeSpan.FromSeconds(3);

    /// <summary>
    /// A phone on the cable but invisible to ADB -- debugging off, or the composite's USB
    /// debugging interface without a driver -- still has to be listed, so the user can be
    /// told why it does not appear instead of being given nobody to look at.
    /// Grace is keyed on the hardware instance path.
    /// </summary>
    private void AddUsbOnlyPhones(HashSet<string> seen)
    {
        IReadOnlyList<UsbPhoneScanner.UsbPhone> phones;
        try { phones = UsbPhoneScanner.Scan(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or System.ComponentModel.Win32Exception)
        { _log.LogDebug(ex, "USB phone scan failed"); return; }

        var now = DateTime.UtcNow;
        // Drops grace timestamps for instances no longer on the cable, so a replug restarts the
        // full wait.
        foreach (var stale in _usbFirstSeen.Keys.Where(k => phones.All(p => p.InstanceId != k)).ToList())
            _usbFirstSeen.Remove(stale);
        var connected = _devices.Values.Where(d =>
            seen.Contains(d.DeviceId) && d.Platform == MobilePlatform.Android && d.UsbOnly == UsbOnlyReason.None).ToList();
        var connectedSerials = connected.SelectMany(d => new[] { Norm(d.DeviceId), HardwareSerial(d.DeviceId), Norm(d.SerialNumber ?? "") })
            .Where(s => s.Length > 0).ToHashSet();
        // A phone ADB recognised but could not verify (its USB debugging interface has no
        // driver) carries no serial to match on -- so a composite whose child was matched
        // cannot be identified by serial. A live match is then taken as the proof.
        var anyConnected = connectedSerials.Count > 0;
        foreach (var p in phones)
        {
            // With no serial to match, any listed Android phone counts as this one.
            if (p.Serial.Length > 0 ? connectedSerials.Contains(Norm(p.Serial)) : anyConnected)
            {
                _usbFirstSeen.Remove(p.InstanceId);
                continue; // already listed as a normal device
            }
            if (!_usbFirstSeen.TryGetValue(p.InstanceId, out var since))
            {
                // First sighting. It may be the device ADB has not caught up to yet, or a
                // cable/power plug-in artifact that vanishes a few seconds later. Start the
                // clock and come back once the window has passed, rather than waiting for
                // some unrelated pass.
                _usbFirstSeen[p.InstanceId] = now;
                // Schedules a pass just after the grace window ends. The extra 300 ms keeps the
                // timer from landing a hair before 3 s and skipping the phone again.
                _ = Task.Delay(UsbOnlyGrace + TimeSpan.FromMilliseconds(300)).ContinueWith(
                    _ => SafeRefreshAsync(), TaskScheduler.Default);
                continue;
            }
            // Example: first seen at t=0, a pass at t=2 s still skips it, and the scheduled pass
            // at t=3.3 s lists it.
            if (now - since < UsbOnlyGrace) continue;
            var d = new MobileDevice
            {
                DeviceId = "usb:" + (p.Serial.Length > 0 ? p.Serial : p.InstanceId),
                SerialNumber = p.Serial.Length > 0 ? p.Serial : null,
                Platform = MobilePlatform.Android,
                ConnectionState = ConnectionState.Detected,
                AccessLevel = GalteNia.Core.AccessLevel.None,
                Manufacturer = p.Maker,
                Model = p.Product ?? "Phone",
                UsbVendorId = p.VendorId,
                UsbProductId = p.ProductId,
                UsbOnly = p.Reason,
                UsbBadDriverInf = p.BadDriverInf,
            };
            d.Capabilities.Notes.Add(p.Reason switch
            {
                UsbOnlyReason.DebuggingOff => "On the cable, but USB debugging is off: turn it on to read the phone.",
                UsbOnlyReason.WrongDriver => "On the cable, but another program's driver (" + p.BadDriverInf +
                                                             ") holds the whole phone, so its USB debugging part never appears.",
                UsbOnlyReason.Driver => "On the cable, but Windows has no driver for its USB debugging part.",
                _ => "On the cable with USB debugging on, but the phone is not answering. Unplug it and plug it in again.",
            });
            Upsert(d, seen, false);
        }
    }

    /// <summary>
    /// An Android phone whose identity was not read on this pass keeps the access level
    /// it had, as long as it stays Connected and reports no access of its own.
    /// </summary>
    internal static AccessLevel KeptAccess(MobileDevice existing, MobileDevice incoming, bool identified) =>
        !identified && incoming.AccessLevel == AccessLevel.None &&
        incoming.MtpShellPath is null &&
        incoming.Platform == MobilePlatform.Android &&
        incoming.ConnectionState == ConnectionState.Connected &&
        existing.ConnectionState == ConnectionState.Connected
            ? existing.AccessLevel
            : incoming.AccessLevel;

    private void Upsert(MobileDevice incoming, HashSet<string> seen, bool identified)
    {
        seen.Add(incoming.DeviceId);
        _catalog.Enrich(incoming);
        if (_devices.TryGetValue(incoming.DeviceId, out var existing))
        {
            var changed = existing.ConnectionState != incoming.ConnectionState ||
                          existing.AccessLevel != incoming.AccessLevel ||
                          existing.UsbOnly != incoming.UsbOnly;
            // Applied before the copy below, so a kept access level is what gets stored on the
            // existing record.
            incoming.AccessLevel = KeptAccess(existing, incoming, identified);
            existing.ConnectionState = incoming.ConnectionState;
            existing.AccessLevel = incoming.AccessLevel;
            existing.UsbOnly = incoming.UsbOnly;
            existing.UsbBadDriverInf = incoming.UsbBadDriverInf;
            existing.LastSeenUtc = DateTimeOffset.UtcNow;
            // Fills only gaps; existing values are replaced only when identified is true below.
            existing.Model ??= incoming.Model;
            existing.ModelCode ??= incoming.ModelCode;
            existing.OsVersion ??= incoming.OsVersion;
            // An iOS or BlackBerry 10 record whose details changed replaces the stored profile.
            if (!identified && incoming.Details.Count > 0 &&
                incoming.Platform is MobilePlatform.Ios or MobilePlatform.BlackBerry10 &&
                existing.Details.Count != incoming.Details.Count)
                identified = true;
            if (identified)
            {
                existing.Manufacturer = incoming.Manufacturer;
                existing.Model = incoming.Model;
                existing.ModelCode = incoming.ModelCode;
                existing.OsVersion = incoming.OsVersion;
                existing.BuildNumber = incoming.BuildNumber;
                existing.Chipset = incoming.Chipset;
                existing.TotalStorageBytes = incoming.TotalStorageBytes;
                existing.FreeStorageBytes = incoming.FreeStorageBytes;
                existing.Capabilities = incoming.Capabilities;
                existing.Imei = incoming.Imei;
                // An incoming record without a serial keeps the stored one.
                existing.SerialNumber = incoming.SerialNumber ?? existing.SerialNumber;
                existing.Details = incoming.Details;
                changed = true;
            }
            if (changed) DeviceStateChanged?.Invoke(this, existing);
        }
        else
        {
            // The incoming object itself is stored. Later passes update this same instance, so a
            // subscriber holding it sees the updates.
            _devices[incoming.DeviceId] = incoming;
            _log.LogInformation("device connected: {Platform} {Device} ({State})", incoming.Platform, incoming.DisplayName, incoming.ConnectionState);
            DeviceConnected?.Invoke(this, incoming);
        }
    }

    public void Dispose() => _usb.Dispose();

    private static IEnumerable<System.IO.DriveInfo> RemovableDrives()
    {
        foreach (var d in System.IO.DriveInfo.GetDrives())
        {
            bool ok;
            // IsReady is checked before TotalSize, so an empty card reader is skipped. A drive
            // that vanishes or refuses access mid-read is skipped instead of failing the pass.
            try { ok = d.DriveType == System.IO.DriveType.Removable && d.IsReady && d.TotalSize > 0; }
            catch (System.IO.IOException) { ok = false; }
            catch (UnauthorizedAccessException) { ok = false; }
            if (ok) yield return d;
        }
    }

    /// <summary>True if <paramref name="serial"/> is an ADB network or local-proxy transport id.</summary>
    public static bool IsNetworkSerial(string serial) =>
        serial.Contains(':', StringComparison.Ordinal) ||     // ip:port, 127.0.0.1:1234 or adb-<id>._adb-tls-connect._tcp
        serial.Contains("._adb", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Falls back to the normalised id when no hardware serial was read.
    /// </summary>
    private string HardwareSerial(string deviceId) =>
        _hardwareSerial.GetValueOrDefault(deviceId) is { Length: > 0 } hw ? hw : Norm(deviceId);

    /// <summary>
    /// Strips a leading "mtp:", removes hyphens and uppercases. Example: "mtp:ab-12cd" becomes
    /// "AB12CD".
    /// </summary>
    private static string Norm(string id) =>
        (id.StartsWith("mtp:", StringComparison.Ordinal) ? id["mtp:".Length..] : id).Replace("-", "", StringComparison.Ordinal).ToUpperInvariant();
}
