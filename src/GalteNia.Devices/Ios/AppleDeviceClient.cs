/*
 * Drives the libimobiledevice command-line tools through ProcessRunner to list connected iPhones,
 * read their identity, battery and storage, pair with them, and make full backups. Each public
 * operation first checks that ToolLocator found the executable it needs and returns a failed
 * Result if not. It then runs the tool and turns the exit status and text output into a Result.
 * DescribeAsync parses ideviceinfo's "key: value" lines with ParseKeyValues. When that read fails,
 * it starts a pairing attempt, throttled per device through the shared _lastPairAttempt map.
 */
namespace GalteNia.Devices.Ios;

using System.Collections.Concurrent;
using System.Globalization;
using GalteNia.Core;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

/// <summary>
/// Apple iPhone operations via libimobiledevice CLI tools: discovery, pairing, device info,
/// and backup creation.
/// </summary>
public sealed class AppleDeviceClient
{
    /// <summary>
    /// Used for every tool run except the backup, which gets six hours.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private readonly ProcessRunner _runner;
    private readonly ToolLocator _tools;
    /// <summary>
    /// UTC time of the last automatic pair attempt per UDID, read and written only by
    /// DescribeAsync; keys use the default case-sensitive comparer, and the concurrent dictionary
    /// lets overlapping calls update it without extra locking.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastPairAttempt = new();

    public AppleDeviceClient(ProcessRunner runner, ToolLocator tools)
    {
        _runner = runner;
        _tools = tools;
    }

    // -------- discovery --------

    public async Task<Result<IReadOnlyList<string>>> ListUdidsAsync(CancellationToken ct = default)
    {
        if (_tools.IDeviceIdPath is null)
        {
            return Result.Fail<IReadOnlyList<string>>("libimobiledevice not installed (idevice_id.exe missing)");
        }

        var run = await _runner.RunAsync(_tools.IDeviceIdPath, new[] { "-l" }, DefaultTimeout, ct).ConfigureAwait(false);
        // A failed idevice_id run reports its trimmed stderr as the error text.
        if (!run.Success)
        {
            return Result.Fail<IReadOnlyList<string>>(run.StdErr.Trim());
        }

        // Distinct keeps the first spelling, so "U (usb)" and "u (network)" for the same
        // 25-character UDID yield one entry; tokens shorter than 24 characters are dropped.
        var list = run.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Split(' ')[0])  // idevice_id -l often returns "udid (network)" or "udid (usb)"
            .Where(x => x.Length >= 24)    // Apple UDIDs are 40 chars (older) or 25 chars (newer)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return Result.Ok<IReadOnlyList<string>>(list);
    }

    public async Task<Result<MobileDevice>> DescribeAsync(string udid, CancellationToken ct = default)
    {
        if (_tools.IDeviceInfoPath is null)
        {
            return Result.Fail<MobileDevice>("ideviceinfo.exe missing");
        }

        // The UDID doubles as DeviceId and SerialNumber until a trusted read supplies the real
        // serial.
        var device = new MobileDevice
        {
            DeviceId = udid,
            SerialNumber = udid,
            Platform = MobilePlatform.Ios,
            ConnectionState = ConnectionState.Detected,
        };
        device.Capabilities.SupportsLockdownPairing = true;
        device.Capabilities.EncryptedAtRest = true;

        var run = await _runner.RunAsync(_tools.IDeviceInfoPath, new[] { "-u", udid }, DefaultTimeout, ct).ConfigureAwait(false);
        // An untrusted phone still returns Ok, with NeedsAuthorization as its state, so callers
        // see a device rather than an error.
        if (!run.Success)
        {
            // Trust hasn't happened yet (or was revoked). Kick off pairing (at most every 20 seconds
            // per device) and report an Unauthorized state so the UI can prompt the user to tap Trust
            // on the phone — then the next scan sees a clean ideviceinfo.
            if (_tools.IDevicePairPath is not null
                && DateTime.UtcNow - (_lastPairAttempt.TryGetValue(udid, out var last) ? last : DateTime.MinValue) > TimeSpan.FromSeconds(20))
            {
                // The time is stored before pairing runs, so a slow or failing pair still counts
                // toward the throttle. For a new UDID the missing entry reads as
                // DateTime.MinValue, so pairing runs; a second call 10 seconds later is skipped
                // because 10 s is not over 20 s.
                _lastPairAttempt[udid] = DateTime.UtcNow;
                // The pair result is discarded; trust only shows up on a later DescribeAsync.
                _ = await _runner.RunAsync(_tools.IDevicePairPath, new[] { "-u", udid, "pair" }, DefaultTimeout, ct).ConfigureAwait(false);
            }
            device.ConnectionState = ConnectionState.NeedsAuthorization;
            device.Capabilities.Notes.Add("Device not trusted yet — tap 'Trust' on the iPhone and enter its passcode.");
            return Result.Ok(device);
        }

        var dict = ParseKeyValues(run.StdOut);
        device.ModelCode = dict.GetValueOrDefault("ProductType");
        // DeviceName is used as the model only when ProductType is absent.
        device.Model = device.ModelCode ?? dict.GetValueOrDefault("DeviceName");
        device.OsVersion = dict.GetValueOrDefault("ProductVersion");
        device.BuildNumber = dict.GetValueOrDefault("BuildVersion");
        device.Manufacturer = "Apple";
        // A ProductType starting with "iPad" selects IPad; anything else, including a missing
        // value, stays Ios.
        device.Platform = device.ModelCode?.StartsWith("iPad") == true
            ? MobilePlatform.IPad
            : MobilePlatform.Ios;
        device.ConnectionState = ConnectionState.Connected;
        device.Capabilities.IsTrusted = true;
        device.Capabilities.SupportsMobileBackup = true;
        device.AccessLevel = AccessLevel.Trusted;

        // Identity details for the info panel.
        device.Imei = dict.GetValueOrDefault("InternationalMobileEquipmentIdentity");
        var details = new List<DeviceDetail>();
        // Skips null or whitespace values and trims the rest, so absent keys never become empty
        // rows.
        void Add(string label, string? value) { if (!string.IsNullOrWhiteSpace(value)) { details.Add(new DeviceDetail(label, value!.Trim())); } }
        Add("Device name", dict.GetValueOrDefault("DeviceName"));
        Add("IMEI", device.Imei);
        Add("IMEI 2", dict.GetValueOrDefault("InternationalMobileEquipmentIdentity2"));
        Add("UDID", udid);
        // Falls back to the UDID when no SerialNumber key is present.
        device.SerialNumber = dict.GetValueOrDefault("SerialNumber") ?? udid;
        Add("Phone number", dict.GetValueOrDefault("PhoneNumber"));
        // Concatenating two nulls gives "", which Add skips; "A" + "B" gives "AB", and a single
        // present value stands alone.
        Add("Model number", dict.GetValueOrDefault("ModelNumber") + dict.GetValueOrDefault("RegionInfo"));
        Add("Hardware model", dict.GetValueOrDefault("HardwareModel"));
        Add("CPU", dict.GetValueOrDefault("CPUArchitecture"));
        Add("Wi-Fi address", dict.GetValueOrDefault("WiFiAddress"));
        Add("Bluetooth address", dict.GetValueOrDefault("BluetoothAddress"));
        Add("Activation", dict.GetValueOrDefault("ActivationState"));
        Add("Time zone", dict.GetValueOrDefault("TimeZone"));

        // Battery from the battery domain.
        var battery = await _runner.RunAsync(_tools.IDeviceInfoPath, new[] { "-u", udid, "-q", "com.apple.mobile.battery" }, DefaultTimeout, ct).ConfigureAwait(false);
        // A failed battery query just leaves the Battery row out.
        if (battery.Success)
        {
            var batteryInfo = ParseKeyValues(battery.StdOut);
            if (batteryInfo.TryGetValue("BatteryCurrentCapacity", out var cap))
            {
                // With capacity "87" and BatteryIsCharging "true" this reads "87 % · Charging";
                // any other charging value, or none, gives "Not charging" (the comparison is
                // case-sensitive).
                Add("Battery", cap + " % · " + (batteryInfo.GetValueOrDefault("BatteryIsCharging") == "true" ? "Charging" : "Not charging"));
            }
        }

        // Storage from the disk-usage domain.
        var disk = await _runner.RunAsync(_tools.IDeviceInfoPath, new[] { "-u", udid, "-q", "com.apple.disk_usage" }, DefaultTimeout, ct).ConfigureAwait(false);
        if (disk.Success)
        {
            var diskInfo = ParseKeyValues(disk.StdOut);
            // NumberStyles.None rejects signs, spaces and separators; a failed parse leaves the
            // storage field unset.
            if (long.TryParse(diskInfo.GetValueOrDefault("TotalDiskCapacity"), NumberStyles.None, CultureInfo.InvariantCulture, out var total))
            {
                device.TotalStorageBytes = total;
            }
            // TotalDataAvailable is consulted only when AmountDataAvailable is absent, not when it
            // is present but unparsable.
            if (long.TryParse(diskInfo.GetValueOrDefault("AmountDataAvailable") ?? diskInfo.GetValueOrDefault("TotalDataAvailable"), NumberStyles.None, CultureInfo.InvariantCulture, out var free))
            {
                device.FreeStorageBytes = free;
            }
        }
        // Assigned after the battery row is added, so it appears last in the list.
        device.Details = details;

        return Result.Ok(device);
    }

    public async Task<Result> PairAsync(string udid, CancellationToken ct = default)
    {
        if (_tools.IDevicePairPath is null)
        {
            return Result.Fail("idevicepair.exe missing");
        }

        // Success is judged by "SUCCESS" in stdout whatever the exit code, so an already-trusted
        // phone skips pairing.
        var validate = await _runner.RunAsync(_tools.IDevicePairPath, new[] { "-u", udid, "validate" }, DefaultTimeout, ct).ConfigureAwait(false);
        if (validate.StdOut.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase))
        {
            return Result.Ok();
        }

        var pair = await _runner.RunAsync(_tools.IDevicePairPath, new[] { "-u", udid, "pair" }, DefaultTimeout, ct).ConfigureAwait(false);
        // Pairing needs both a successful exit and "SUCCESS" in its output.
        return pair.Success && pair.StdOut.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase)
            ? Result.Ok()
            : Result.Fail("Unlock the iPhone and tap Trust, then try again.");
    }

    public async Task<Result> BackupAsync(string udid, string backupDir, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        if (_tools.IDeviceBackupPath is null)
        {
            return Result.Fail("idevicebackup2.exe missing");
        }

        // Creates the target folder and any missing parents; an existing folder is fine.
        Directory.CreateDirectory(backupDir);
        // "--full" writes a complete backup to backupDir/<udid>/. Backups can run for hours on a
        // loaded phone, hence the long timeout. The "udid subdir" layout matches what Apple
        // Devices/iTunes produce, so the scanner can detect & auto-use it.
        var run = await _runner.RunAsync(_tools.IDeviceBackupPath, new[] { "-u", udid, "backup", "--full", backupDir }, TimeSpan.FromHours(6), ct).ConfigureAwait(false);

        var manifestPath = Path.Combine(backupDir, udid, "Manifest.db");
        // Success needs all three: exit status, the "Backup Successful" text, and a Manifest.db
        // under backupDir/udid.
        if (run.Success && run.StdOut.Contains("Backup Successful", StringComparison.OrdinalIgnoreCase) && File.Exists(manifestPath))
        {
            return Result.Ok();
        }
        // A protocol version exchange failure means the bundled tool is too old for this iOS
        // version. Say that plainly and point at Apple's own backup, instead of surfacing a
        // raw tool error the user can't act on.
        var reason = string.Join(" ", (run.StdErr + "\n" + run.StdOut).Split('\n')
            .Where(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
                        || l.Contains("fail", StringComparison.OrdinalIgnoreCase))
            .Select(l => l.Trim()).Distinct().Take(3));
        // The reason holds up to three distinct trimmed lines, stderr first then stdout, that
        // contain "ERROR" or "fail" in any case, joined by spaces.
        if (reason.Contains("protocol version exchange", StringComparison.OrdinalIgnoreCase))
        {
            return Result.Fail("This iOS version needs a newer backup protocol than the bundled "
                + "libimobiledevice 1.3.0. Create the backup with Apple Devices (or iTunes): select "
                + "the iPhone › Back Up Now. GalteNia finds that backup automatically when you "
                + "scan this iPhone.");
        }
        // With no matching lines only the generic message remains.
        return Result.Fail("iPhone backup did not complete" + (reason.Length > 0 ? ": " + reason : "")
            + ". Keep the iPhone unlocked; it may ask for its passcode.");
    }

    /// <summary>
    /// Splits each line at its first colon, so "WiFiAddress: aa:bb" maps WiFiAddress to "aa:bb".
    /// Lines with no colon, or with one at position 0, are skipped, a repeated key keeps its last
    /// value, and trimming drops stray carriage returns.
    /// </summary>
    private static Dictionary<string, string> ParseKeyValues(string s)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in s.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                dict[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }
        return dict;
    }
}
