using System.Collections.Concurrent;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Ios;
using GalteNia.Devices.Usb;
using Microsoft.Extensions.Logging;

namespace GalteNia.Devices;

/// <summary>
/// Detects devices by combining USB change notifications with polling of
/// adb / idevice_id, MTP and removable drives. A USB change triggers a
/// refresh; the refresh reads the actual identity of each device.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DeviceMonitor : IDeviceMonitor, IImportedSourceHost, IDisposable
{
    /// <summary>
    /// Android devices are listed and identified through adb.
    /// </summary>
    private readonly AdbClient _adb;
    private readonly AppleDeviceClient _ios;
    private readonly IDeviceCatalog _catalog;
    private readonly ILogger<DeviceMonitor> _log;
    private readonly UsbChangeWatcher _usb = new();
    private readonly Mtp.MtpClient _mtp;
    /// <summary>
    /// Keyed by device id and only written inside a refresh pass, except where TryRemove drops an
    /// entry that has gone.
    /// </summary>
    private readonly ConcurrentDictionary<string, MobileDevice> _devices = new();
    /// <summary>
    /// Imported sources live apart from detected devices, so a refresh never counts them as gone
    /// and never raises a disconnect for them.
    /// </summary>
    private readonly ConcurrentDictionary<string, MobileDevice> _imported = new();
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private int _refreshPending;
    /// <summary>
    /// Ids whose identity read has succeeded while connected; cleared when the device leaves
    /// Connected or disappears.
    /// </summary>
    private readonly HashSet<string> _identified = new();
    // hardware serial read over adb for each device id, so a wireless or MTP
    // entry can be mapped onto the device's real identity.
    private readonly Dictionary<string, string> _hardwareSerial = new();

    public DeviceMonitor(AdbClient adb, AppleDeviceClient ios, IDeviceCatalog catalog,
        ILogger<DeviceMonitor> log, Mtp.MtpClient mtp)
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

    /// <summary>
    /// A fresh snapshot on each call: detected devices first, then imported sources.
    /// </summary>
    public IReadOnlyList<MobileDevice> CurrentDevices => _devices.Values.Concat(_imported.Values).ToList();

    public Result<MobileDevice> AddImportedSource(string path)
    {
        // Map the chosen folder/archive to a source kind and root.
        var resolved = ImportedSourceDetector.Resolve(path);
        if (!resolved.IsSuccess) return Result.Fail<MobileDevice>(resolved.Error!);
        var (kind, root) = resolved.Value;

        var device = ImportedSourceDetector.ToDevice(root, kind);
        // Opening the same root twice returns the first entry and raises no second
        // DeviceConnected.
        if (_imported.TryGetValue(device.DeviceId, out var existing)) return Result.Ok(existing);

        _imported[device.DeviceId] = device;
        _log.LogInformation("imported source opened: {Kind} {Path}", kind, device.ImportedPath);
        DeviceConnected?.Invoke(this, device);
        return Result.Ok(device);
    }

    public bool RemoveImportedSource(string deviceId)
    {
        // Only imported ids are removed here; a detected device with the same id stays put.
        if (!_imported.TryRemove(deviceId, out _)) return false;
        DeviceDisconnected?.Invoke(this, deviceId);
        return true;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // A handler exception never escapes, because SafeRefreshAsync logs and swallows it.
        _usb.Changed += async (_, _) => await SafeRefreshAsync().ConfigureAwait(false);
        _usb.Start();
        // The first pass is not awaited, so StartAsync returns before any device has been listed.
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

    /// <summary>
    /// When a pass is already running, this returns the current list at once instead of waiting.
    /// </summary>
    public async Task<IReadOnlyList<MobileDevice>> RefreshAsync(CancellationToken ct = default)
    {
        // never let two passes run at once: a second USB event would otherwise
        // race the first and emit duplicate Connected events for the same device; the running
        // pass starts one more pass when it ends
        Interlocked.Exchange(ref _refreshPending, 1);
        if (!await _refreshGate.WaitAsync(0, ct).ConfigureAwait(false)) return CurrentDevices;
        try
        {
        Interlocked.Exchange(ref _refreshPending, 0);
        // Every id upserted in this pass; whatever is in _devices but not here counts as
        // disconnected at the end.
        var seen = new HashSet<string>();

        // --- Android via adb (USB and wireless) ---
        var adbList = await _adb.ListDevicesAsync(ct).ConfigureAwait(false);
        // wireless entries carry no hardware serial, so the USB entries are
        // identified first; wireless entries whose hardware serial already
        // has a USB twin are skipped below.
        var identifiedNow = new List<(MobileDevice dev, bool identified)>();
        if (adbList.IsSuccess)
        {
            foreach (var dev in adbList.Value)
            {
                var identified = false;
                // Only read the identity of a device not yet identified. The
                // state follows what adb reports, so a device that drops out of
                // Connected is read again when it comes back.
                if (dev.ConnectionState != ConnectionState.Connected) _identified.Remove(dev.DeviceId);
                if (dev.ConnectionState == ConnectionState.Connected && !_identified.Contains(dev.DeviceId))
                {
                    var pop = await _adb.PopulateIdentityAsync(dev, ct).ConfigureAwait(false);
                    if (pop.IsSuccess)
                    {
                        _identified.Add(dev.DeviceId);
                        identified = true;
                        // the USB device's serial is the hardware serial —
                        // remember it so a wireless twin can be mapped onto it
                        var hw = dev.Details.FirstOrDefault(d => d.Label == "Hardware serial")?.Value;
                        // An empty serial is not stored, so HardwareSerial falls back to the
                        // normalized id.
                        if (hw is not null && hw.Length > 0) _hardwareSerial[dev.DeviceId] = Norm(hw);
                    }
                    else
                    {
                        _log.LogWarning("identity read failed for {DeviceId}: {Error}", dev.DeviceId, pop.Error);
                    }
                }
                identifiedNow.Add((dev, identified));
            }
        }
        // Only USB entries go in; a wireless entry's own hardware serial is looked up against this
        // set.
        var hardwareSerials = identifiedNow
            .Where(a => !IsNetworkSerial(a.dev.DeviceId))
            .Select(a => HardwareSerial(a.dev.DeviceId))
            .ToHashSet();

        foreach (var (dev, identified) in identifiedNow)
        {
            // Skip a wireless entry whose hardware serial already has a USB
            // twin, so the device is listed once.
            if (IsNetworkSerial(dev.DeviceId)
                && hardwareSerials.Contains(HardwareSerial(dev.DeviceId)))
            {
                continue;
            }

            // identified is true only on the pass that read the identity, which is when Upsert
            // replaces the full detail set.
            Upsert(dev, seen, identified);
        }

        // --- Apple via libimobiledevice ---
        var udids = await _ios.ListUdidsAsync(ct).ConfigureAwait(false);
        if (udids.IsSuccess)
        {
            foreach (var udid in udids.Value)
            {
                // A connected device described within the last minute is only
                // marked as seen; describing it again runs the device tools and
                // the catalog lookup.
                if (_devices.TryGetValue(udid, out var known)
                    && known.ConnectionState == ConnectionState.Connected
                    && _iosDescribedUtc.TryGetValue(udid, out var describedAt)
                    && DateTime.UtcNow - describedAt < TimeSpan.FromMinutes(1))
                {
                    // Marking it seen keeps it from being reported as disconnected at the end of
                    // the pass.
                    seen.Add(udid);
                    known.LastSeenUtc = DateTimeOffset.UtcNow;
                    continue;
                }

                var dev = await _ios.DescribeAsync(udid, ct).ConfigureAwait(false);
                if (dev.IsSuccess && dev.Value.ConnectionState == ConnectionState.Connected)
                {
                    // Only a connected description starts the one-minute window, so a device that
                    // was not connected is described again on the next poll.
                    _iosDescribedUtc[udid] = DateTime.UtcNow;
                }
                if (dev.IsSuccess) Upsert(dev.Value, seen, false);
            }
        }

        // --- MTP devices, the wired path for phones without adb ---
        // MTP stays a fallback for what the other enumerations never see:
        // a phone in file-transfer mode, or one with USB debugging off.
        if (DateTime.UtcNow - _mtpPolledUtc > TimeSpan.FromSeconds(10))
        {
            _mtpPolledUtc = DateTime.UtcNow;
            try
            {
                _mtpCache = await _mtp.ListDevicesAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                or InvalidOperationException or PlatformNotSupportedException)
            {
                _log.LogDebug(ex, "MTP enumeration failed");
                // A failed enumeration clears the cache, so MTP entries are reported as
                // disconnected on this pass.
                _mtpCache = Array.Empty<Mtp.MtpClient.MtpDevice>();
            }
        }

        // Connected Apple or BlackBerry entries already found without MTP; these cover the same
        // number of Apple MTP rows.
        var iosSeen = _devices.Values
            .Count(d => d.MtpShellPath is null && seen.Contains(d.DeviceId)
                && d.Platform is MobilePlatform.Ios or MobilePlatform.BlackBerry10
                && d.ConnectionState == ConnectionState.Connected);
        var iosMtps = _mtpCache.Count(m => m.VendorId == "05AC");

        foreach (var m in _mtpCache)
        {
            // Example: with 1 Apple device seen through the device tools and 1 Apple MTP row, the
            // row is skipped; with 0 seen, it is listed.
            if (m.VendorId == "05AC" && iosSeen >= iosMtps) continue;
            // Skip an MTP row for a phone already listed under its own id or its hardware serial;
            // an Android entry counts in any connection state.
            if (_devices.Values.Any(d => d.MtpShellPath is null && seen.Contains(d.DeviceId)
                    && (d.ConnectionState == ConnectionState.Connected || d.Platform == MobilePlatform.Android)
                    && (Norm(d.DeviceId) == Norm(m.Serial) || HardwareSerial(d.DeviceId) == Norm(m.Serial)))) continue;
            var isApple = m.VendorId == "05AC";
            var mtp = new MobileDevice
            {
                DeviceId = "mtp:" + m.Serial,
                SerialNumber = m.Serial,
                Platform = isApple ? MobilePlatform.Ios : MobilePlatform.Android,
                ConnectionState = ConnectionState.Connected,
                AccessLevel = AccessLevel.MediaTransfer,
                Model = m.Name + " · MTP",
                UsbVendorId = m.VendorId,
                UsbProductId = m.ProductId,
                MtpShellPath = m.ShellPath,
            };
            mtp.Capabilities.Notes.Add(isApple
                ? "Photo access only (MTP): present photos and videos in DCIM. Pair the iPhone (Trust) for device info and backups."
                : "File-transfer mode only (MTP): present files in shared storage. Turn on USB debugging for app data, device info and backups.");
            Upsert(mtp, seen, false);
        }

        // --- USB mass storage volumes (camera cards, card readers, phones:
        // DCIM, Pictures, Recordings and the rest are plain files there).
        foreach (var drive in RemovableDrives())
        {
            // A name such as "E:\" becomes "E".
            var letter = drive.Name.TrimEnd('\\', ':');
            var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Removable storage" : drive.VolumeLabel;
            // Stays false when no identity is found for the letter.
            var isBlackBerry = Storage.UsbStorageIdentity.ForDriveLetter(letter)?.IsBlackBerry == true;
            var storage = new MobileDevice
            {
                DeviceId = "drive:" + letter,
                SerialNumber = drive.RootDirectory.FullName,
                Platform = MobilePlatform.Storage,
                ConnectionState = ConnectionState.Connected,
                AccessLevel = AccessLevel.MediaTransfer,
                Manufacturer = isBlackBerry ? "BlackBerry" : "USB storage",
                Model = isBlackBerry
                    ? $"BlackBerry · memory card ({letter}:)"
                    : $"{label} ({letter}:)",
                OsVersion = drive.DriveFormat,
                TotalStorageBytes = drive.TotalSize,
                FreeStorageBytes = drive.AvailableFreeSpace,
            };
            // a mass storage volume says nothing about whether the phone
            // itself is encrypted
            storage.Capabilities.EncryptedAtRest = false;
            storage.Capabilities.Notes.Add(
                $"USB mass storage ({drive.DriveFormat}): present files are copied directly; deleted photos, videos and " +
                "documents are recovered by imaging the volume (Scan › Create card image) and carving it.");
            if (isBlackBerry)
            {
                // Manufacturer is already set above for this case.
                storage.Manufacturer = "BlackBerry";
                // the BlackBerry volume only exposes the removable card
                storage.Capabilities.Notes.Add(
                    "This is the phone's memory card only. Internal memory — contacts, call logs, messages, email and internal photos — is encrypted and is NOT reachable over mass storage.");
                storage.Capabilities.Notes.Add(
                    "To recover internal data: make a BlackBerry Link backup (.bbb) and open it here, or (BlackBerry 10) turn on Developer Mode on the phone for a live pull.");
            }
            Upsert(storage, seen, identified: false);
        }

        // --- anything that left ---
        foreach (var id in _devices.Keys.ToList())
        {
            // When TryRemove fails, the entry has already gone, so no second disconnect is raised.
            if (seen.Contains(id) || !_devices.TryRemove(id, out _)) continue;
            // Per-device state is dropped as well, so a device that returns is read and described
            // again.
            _identified.Remove(id);
            _hardwareSerial.Remove(id);
            _iosDescribedUtc.TryRemove(id, out _);
            if (id.StartsWith("drive:", StringComparison.Ordinal))
                Storage.UsbStorageIdentity.Forget(id["drive:".Length..]);
            _log.LogInformation("device disconnected: {DeviceId}", id);
            DeviceDisconnected?.Invoke(this, id);
        }

        return CurrentDevices;
        }
        finally
        {
            _refreshGate.Release();
            if (Interlocked.Exchange(ref _refreshPending, 0) == 1) _ = SafeRefreshAsync();
        }
    }

    /// <summary>
    /// Returns the existing access level only when a connected Android entry, connected before and
    /// now, reads as locked without a fresh identity read and is not backed by MTP. Otherwise the
    /// incoming level wins.
    /// </summary>
    internal static AccessLevel KeptAccess(MobileDevice existing, MobileDevice incoming, bool identified)
    {
        var downgrades = !identified
            && incoming.AccessLevel == AccessLevel.None
            && incoming.MtpShellPath is null
            && incoming.Platform == MobilePlatform.Android
            && incoming.ConnectionState == ConnectionState.Connected
            && existing.ConnectionState == ConnectionState.Connected;
        return downgrades ? existing.AccessLevel : incoming.AccessLevel;
    }

    private void Upsert(MobileDevice incoming, HashSet<string> seen, bool identified)
    {
        seen.Add(incoming.DeviceId);
        // Enrichment runs before comparing or merging, so the catalog data reaches both a new and
        // an existing entry.
        _catalog.Enrich(incoming);

        if (_devices.TryGetValue(incoming.DeviceId, out var existing))
        {
            // Compare only the connection state and the access level.
            var changed = existing.ConnectionState != incoming.ConnectionState
                || existing.AccessLevel != incoming.AccessLevel;
            // A connected Android device that reads as locked without a fresh
            // identity read keeps the access level it had.
            incoming.AccessLevel = KeptAccess(existing, incoming, identified);

            // The existing instance is updated in place, so holders of the object already given
            // out by events see the change.
            existing.ConnectionState = incoming.ConnectionState;
            existing.AccessLevel = incoming.AccessLevel;
            existing.LastSeenUtc = DateTimeOffset.UtcNow;
            // Only fill in what is still missing; the full replace below
            // happens once the device has been identified.
            existing.Model ??= incoming.Model;
            existing.ModelCode ??= incoming.ModelCode;
            existing.OsVersion ??= incoming.OsVersion;

            // A changed number of detail rows counts as a fresh identity read
            // for these platforms, so a later, richer detail set replaces the
            // first snapshot.
            var needsIdentity = !identified
                && incoming.Platform is MobilePlatform.Ios or MobilePlatform.BlackBerry10;
            if (needsIdentity && incoming.Details.Count > 0
                && existing.Details.Count != incoming.Details.Count)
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
                // keep the known serial when the incoming entry has none
                existing.SerialNumber = incoming.SerialNumber ?? existing.SerialNumber;
                existing.Details = incoming.Details;
                // A full identity replace always raises DeviceStateChanged.
                changed = true;
            }

            if (changed) DeviceStateChanged?.Invoke(this, existing);
        }
        else
        {
            _devices[incoming.DeviceId] = incoming;
            _log.LogInformation("device connected: {Platform} {Device} ({State})",
                incoming.Platform, incoming.DisplayName, incoming.ConnectionState);
            DeviceConnected?.Invoke(this, incoming);
        }
    }

    public void Dispose() => _usb.Dispose();

    /// <summary>
    /// Removable volumes worth exposing: removable drive type, ready, and with
    /// a non-zero size.
    /// </summary>
    private static IEnumerable<System.IO.DriveInfo> RemovableDrives()
    {
        foreach (var d in System.IO.DriveInfo.GetDrives())
        {
            bool ready;
            // Reading IsReady or TotalSize can throw for a drive that is not ready or that is
            // denied, so that drive is skipped.
            try { ready = d.DriveType == System.IO.DriveType.Removable && d.IsReady && d.TotalSize > 0; }
            catch (System.IO.IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            if (ready) yield return d;
        }
    }

    /// <summary>
    /// True when an adb serial is a wireless endpoint — an <c>ip:port</c> TCP
    /// connection or an <c>adb-…._adb-tls-connect._tcp</c> mDNS name — rather than
    /// the device's own hardware serial.
    /// </summary>
    public static bool IsNetworkSerial(string serial) =>
        serial.Contains(':', StringComparison.Ordinal) ||
        serial.Contains("._adb", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The serial to identify a device by: the resolved hardware serial for an
    /// adb device, falling back to the normalized device id.
    /// </summary>
    private string HardwareSerial(string deviceId) =>
        _hardwareSerial.TryGetValue(deviceId, out var hw) ? hw : Norm(deviceId);

    /// <summary>
    /// Drops an "mtp:" prefix and any dashes, then upper-cases the id, so adb, MTP and hardware
    /// serials compare equal.
    /// </summary>
    private static string Norm(string id) =>
        (id.StartsWith("mtp:", StringComparison.Ordinal) ? id["mtp:".Length..] : id)
        .Replace("-", "", StringComparison.Ordinal).ToUpperInvariant();

    /// <summary>
    /// Cached MTP enumeration, refreshed at most every ten seconds. MTP rows
    /// survive across cached polls so the device doesn't flap offline→online.
    /// </summary>
    private IReadOnlyList<Mtp.MtpClient.MtpDevice> _mtpCache = Array.Empty<Mtp.MtpClient.MtpDevice>();
    /// <summary>
    /// MinValue makes the first pass enumerate MTP.
    /// </summary>
    private DateTime _mtpPolledUtc = DateTime.MinValue;

    /// <summary>
    /// When each Apple device was last described while connected; a recent
    /// description means the device is not described again on this poll.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _iosDescribedUtc = new();
}
