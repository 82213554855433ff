using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GalteNia.Core;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Devices.Adb;

/// <summary>
/// ADB on Windows by driving the Android command-line tool <c>adb.exe</c>
/// for a connection over the phone's USB or wireless debugging.
/// <para>
/// Invokes tools explicitly as executable-plus-argument-list (never string
/// concatenation through a shell).
/// </para>
/// </summary>
public sealed partial class AdbClient
{
    private readonly ProcessRunner _runner;
    private readonly string _adb;
    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(20);
    // Local paths at or past this length are pulled through a short staging path.
    private const int MaxNativePath = 240;
    /// <summary>
    /// Shown both before a backup starts and after a timed-out one; the advice is the same in both
    /// cases.
    /// </summary>
    private const string StaleConfirmation = "A backup screen from an earlier attempt is still open on the phone, and tapping it would answer that old request. Close it on the phone: go to the Home screen, open Recent apps and swipe the backup screen away. Then press Create Backup again and tap \"Back up my data\" within about one minute.";

    public AdbClient(ProcessRunner runner, string adbPath)
    {
        _runner = runner;
        _adb = adbPath;
    }

    public Task<ProcessResult> StartServerAsync(CancellationToken ct = default)
        => _runner.RunAsync(_adb, ["start-server"], ShortTimeout, ct);

    public async Task<Result<IReadOnlyList<MobileDevice>>> ListDevicesAsync(CancellationToken ct = default)
    {
        var res = await _runner.RunAsync(_adb, ["devices", "-l"], ShortTimeout, ct).ConfigureAwait(false);
        if (!res.Success) return Result.Fail<IReadOnlyList<MobileDevice>>("adb devices failed: " + res.StdErr.Trim());
        var list = new List<MobileDevice>();
        foreach (var raw in res.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            // The header line never matches the device regex anyway. Skipping it first keeps it
            // out of the match.
            if (line.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase) || line.Length == 0) continue;
            var m = DevicesLineRegex().Match(line);
            if (!m.Success) continue;
            var serial = m.Groups["serial"].Value;
            var state = m.Groups["state"].Value;
            var attrs = ParseAttributes(m.Groups["attrs"].Value);
            var dev = new MobileDevice
            {
                DeviceId = serial, Platform = MobilePlatform.Android, SerialNumber = serial,
                ConnectionState = MapState(state),
                ModelCode = attrs.GetValueOrDefault("model")?.Replace('_', '-'),
            };
            dev.Capabilities.SupportsAdb = true;
            // Only the "device" state can take shell commands. Unauthorized and offline phones are
            // listed but not marked authorized.
            dev.Capabilities.AdbAuthorized = dev.ConnectionState == ConnectionState.Connected;
            list.Add(dev);
        }
        return Result.Ok<IReadOnlyList<MobileDevice>>(list);
    }

    /// <summary>
    /// Reads every vendor marketing-name prop in one shell call and answers the
    /// first one that is set.
    /// </summary>
    private async Task<string?> MarketNameAsync(string serial, CancellationToken ct)
    {
        // The getprop calls are joined with "; " so every prop is read even when one fails. Unset
        // props print empty lines, and FirstMarketName skips those.
        var script = string.Join("; ", MarketNameProps.Select(p => "getprop " + p));
        var r = await ShellAsync(serial, ["sh", "-c", script], ct).ConfigureAwait(false);
        return r.IsSuccess ? FirstMarketName(r.Value) : null;
    }

    // Vendor props that hold the phone's marketing name, in the order they are tried.
    internal static readonly string[] MarketNameProps =
    [
        "ro.vendor.oplus.market.name", "ro.oppo.market.name", "ro.product.marketname",
        "ro.config.marketing_name", "ro.vivo.market.name",
    ];

    /// <summary>
    /// The first non-empty line of the combined getprop output; lines are
    /// trimmed, since the output carries \r\n.
    /// </summary>
    internal static string? FirstMarketName(string output)
        => output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);

    public async Task<Result> PopulateIdentityAsync(MobileDevice device, CancellationToken ct = default)
    {
        if (device.ConnectionState != ConnectionState.Connected)
            return Result.Fail("device not authorized for shell");
        async Task<string?> Prop(string key)
        {
            // ShellAsync already answers a failure on a non-zero exit; an empty
            // line means the prop is not set.
            var r = await ShellAsync(device.SerialNumber, ["getprop", key], ct).ConfigureAwait(false);
            var line = r.IsSuccess ? r.Value.Trim() : ""; return string.IsNullOrWhiteSpace(line) ? null : line;
        }
        device.Manufacturer = await Prop("ro.product.manufacturer") ?? device.Manufacturer;
        // Only an all-lowercase name is capitalised. Mixed-case names such as the vendor's own
        // spelling are kept as they are.
        if (device.Manufacturer is { Length: > 0 } m && m == m.ToLowerInvariant())
            device.Manufacturer = char.ToUpperInvariant(m[0]) + m[1..];
        // A model already known wins. After that the marketing name comes before ro.product.model,
        // which often holds only a code.
        device.Model = device.Model ?? await MarketNameAsync(device.SerialNumber, ct).ConfigureAwait(false) ?? await Prop("ro.product.model");
        device.ModelCode = device.ModelCode ?? await Prop("ro.product.device");
        device.OsVersion = await Prop("ro.build.version.release") ?? device.OsVersion;
        // No fallback: a missing build id clears any earlier value.
        device.BuildNumber = await Prop("ro.build.display.id");
        device.Chipset = await Prop("ro.board.platform") ?? await Prop("ro.hardware");
        // The device's passport (the "Details" list).
        await ReadDetailsAsync(device, ct).ConfigureAwait(false);
        // df -k reports the space columns in 1K blocks.
        var df = await ShellAsync(device.SerialNumber, ["df", "-k", "/data"], ct).ConfigureAwait(false);
        if (df.IsSuccess && TryParseDf(df.Value, out var total, out var free))
        {
            device.TotalStorageBytes = total;
            device.FreeStorageBytes = free;
        }
        device.Capabilities.IsRooted = await DetectRootAsync(device.SerialNumber, ct).ConfigureAwait(false);
        device.AccessLevel = device.Capabilities.IsRooted ? AccessLevel.AdbRoot : AccessLevel.Debug;
        device.Capabilities.EncryptedAtRest = true; // Android devices encrypt user data at rest
        if (!device.Capabilities.IsRooted)
            device.Capabilities.Notes.Add("Not rooted: the data apps keep privately on the phone is encrypted and cannot be read. Recovery covers the phone's shared storage (files, recycle bins, app caches and databases kept there), MRP-Agent exports and backups.");
        return Result.Ok();
    }

    /// <summary>One `adb shell` command.</summary>
    public async Task<Result<string>> ShellAsync(string serial, IReadOnlyList<string> command,
        CancellationToken ct = default, TimeSpan? timeout = null)
    {
        var args = new List<string> { "-s", serial, "shell" };
        // adb joins our arguments with spaces and hands the result to the phone's
        // `sh -c`, so an argument written with spaces has to arrive already quoted.
        args.AddRange(command.Select(ShellQuote));
        // The timeout falls back to ShortTimeout; a caller such as ReadLiveStatsAsync passes its
        // own shorter bound.
        var res = await _runner.RunAsync(_adb, args, timeout ?? ShortTimeout, ct).ConfigureAwait(false);
        return res.Success ? Result.Ok(res.StdOut) : Result.Fail<string>(res.StdErr.Trim());
    }

    /// <summary>
    /// Fills the device's detail list (IMEI, serial, SDK, patch level, baseband,
    /// carrier, CPU, RAM, screen, battery, encryption, fingerprint). Entries
    /// without a value are left out.
    /// </summary>
    private async Task ReadDetailsAsync(MobileDevice device, CancellationToken ct)
    {
        var props = new Dictionary<string, string>(StringComparer.Ordinal);
        var all = await ShellAsync(device.SerialNumber, ["getprop"], ct).ConfigureAwait(false);
        if (all.IsSuccess)
            foreach (Match m in GetpropLineRegex().Matches(all.Value))
                props[m.Groups[1].Value] = m.Groups[2].Value.Trim();
        var details = new List<DeviceDetail>();
        device.Imei = await ReadImeiAsync(device.SerialNumber, ct).ConfigureAwait(false);
        Add("IMEI", device.Imei ?? "Restricted by Android 10+ (dial *#06# on the phone)");
        Add("Hardware serial", Prop("ro.serialno", "ro.boot.serialno"));
        Add("Android SDK", Prop("ro.build.version.sdk"));
        Add("Security patch", Prop("ro.build.version.security_patch"));
        Add("Bootloader", Prop("ro.bootloader"));
        Add("Baseband", Commas(Prop("gsm.version.baseband")));
        Add("Carrier", Commas(Prop("gsm.sim.operator.alpha", "gsm.operator.alpha")));
        // CPU is added only when the ABI is known. The chip name falls back to ro.hardware.
        Add("CPU", Prop("ro.product.cpu.abi") is { } abi ? (device.Chipset ?? Prop("ro.hardware")) + " · " + abi : null);
        string? Prop(params string[] keys) => keys.Select(k => props.GetValueOrDefault(k)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        void Add(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) details.Add(new DeviceDetail(label, value.Trim()));
        }
        var mem = await ShellAsync(device.SerialNumber, ["cat", "/proc/meminfo"], ct).ConfigureAwait(false);
        // MemTotal is in kB, so dividing by 1024 twice gives GB. Example: 7864320 kB shows as 7.5
        // GB.
        if (mem.IsSuccess && MemTotalRegex().Match(mem.Value) is { Success: true } mt
            && long.TryParse(mt.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var kb))
            Add("RAM", $"{kb / 1024.0 / 1024.0:0.0} GB");
        var wm = await ShellAsync(device.SerialNumber, ["wm", "size"], ct).ConfigureAwait(false);
        // The last WxH on any line wins. The regex is multiline, and an override size line comes
        // after the physical one.
        if (wm.IsSuccess && ScreenSizeRegex().Match(wm.Value) is { Success: true } s)
            Add("Screen", s.Groups[1].Value.Replace("x", " × "));
        var batt = await ShellAsync(device.SerialNumber, ["dumpsys", "battery"], ct).ConfigureAwait(false);
        if (batt.IsSuccess)
            Add("Battery", DescribeBattery(batt.Value));
        // The crypto type is appended only when the state is known.
        Add("Encryption", Prop("ro.crypto.state") is { } c
            ? c + (Prop("ro.crypto.type") is { } t ? " (" + t.ToUpperInvariant() + ")" : "") : null);
        Add("Fingerprint", Prop("ro.build.fingerprint"));
        device.Details = details;
    }

    /// <summary>
    /// The phone's IMEI from the telephony service.
    /// <para>
    /// The shell cannot read it from Android 10 upwards, so this answers nothing
    /// there and the passport says so rather than going quiet.
    /// </para>
    /// </summary>
    private async Task<string?> ReadImeiAsync(string serial, CancellationToken ct)
    {
        var r = await ShellAsync(serial,
            ["service", "call", "iphonesubinfo", "1", "s16", "com.android.shell"], ct)
            .ConfigureAwait(false);
        if (r.IsFailure) return null;
        // The service call answers a hex parcel dump. Its readable text sits in quoted columns,
        // with dots between the UTF-16 characters. Only the digits are joined, and the result is
        // accepted only at IMEI length (14 or 15). Anything else, such as a permission message,
        // gives null.
        var digits = string.Concat(ParcelTextRegex().Matches(r.Value)
            .Select(m => m.Groups[1].Value)).Where(char.IsAsciiDigit).ToArray();
        return digits.Length is 14 or 15 ? new string(digits) : null;
    }

    /// <summary>
    /// A phone's battery in words: "78 %", charge state, health, temperature and
    /// technology.
    /// <para>
    /// dumpsys reports status and health as Android codes (status 2 = charging,
    /// health 2 = good, 3 = overheat, ...). The temperature is tenths of °C.
    /// </para>
    /// </summary>
    internal static string? DescribeBattery(string dumpsys)
    {
        static string? Read(string key, string text)
        {
            var m = Regex.Match(text, @"^\s*" + key + @":\s*(.+)$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
        // Without a level the whole description is dropped, not just that part.
        if (Read("level", dumpsys) is not { } level) return null;
        var parts = new List<string> { level + " %" };
        parts.Add(Read("status", dumpsys) switch
            { "2" => "Charging", "3" => "Discharging", "4" => "Not charging", "5" => "Full", _ => "Unknown" });
        parts.Add(Read("health", dumpsys) switch
            { "2" => "Health good", "3" => "Overheat", "4" => "Dead", "5" => "Over voltage",
              "7" => "Cold", _ => "Health unknown" });
        if (int.TryParse(Read("temperature", dumpsys), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var t))
            parts.Add($"{t / 10.0:0.0} °C");
        var tech = Read("technology", dumpsys);
        if (tech is { Length: > 0 }) parts.Add(tech);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A comma-separated prop value as a dotted list without repeats.
    /// </summary>
    internal static string? Commas(string? v)
        => v is null ? null : string.Join(" · ", v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct());

    /// <summary>`getprop` lines are <c>[key]: [value]</c>; a value may be empty.</summary>
    [GeneratedRegex(@"^\[([^\]]+)\]: \[([^\]]*)\]", RegexOptions.Multiline)]
    private static partial Regex GetpropLineRegex();

    [GeneratedRegex(@"MemTotal:\s+(\d+)\s*kB")]
    private static partial Regex MemTotalRegex();

    [GeneratedRegex(@"(\d+x\d+)\s*$", RegexOptions.Multiline)]
    private static partial Regex ScreenSizeRegex();

    [GeneratedRegex(@"'([^']*)'")]
    private static partial Regex ParcelTextRegex();

    /// <summary>Parses toybox df; the last data line holds the filesystem's columns.</summary>
    public static bool TryParseDf(string output, out long totalBytes, out long freeBytes)
    {
        totalBytes = freeBytes = 0;
        // Only the last non-empty line is read: toybox df may wrap a long filesystem name, and the
        // numbers end up on the final line. Columns are name, 1K-blocks, used, available, so [1]
        // is the total and [3] the free space. Example: "/dev/block/dm-5 115234816 40123904
        // 75110912 35% /data" gives 115234816 × 1024 total bytes.
        var parts = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault()?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A total of zero or less is refused, so a line that cannot describe a real filesystem
        // never shows as an empty phone.
        if (parts is not { Length: >= 4 } || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var total)
            || !long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var free) || total <= 0) return false;
        totalBytes = total * 1024; freeBytes = free * 1024; return true;
    }

    /// <summary>adb joins shell arguments with spaces and hands the lot to the phone's <c>sh -c</c>, so anything with spaces or metacharacters has to arrive already quoted.</summary>
    public static string ShellQuote(string arg)
        => arg.Length > 0 && arg.All(c => char.IsAsciiLetterOrDigit(c) || "-_./:=@%+,".Contains(c))
            ? arg : "'" + arg.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Pulls one file from the device to a local path.
    /// </summary>
    public async Task<Result> PullAsync(string serial, string devicePath, string localPath,
        IProgress<long>? bytes = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
        // A local path at or past the native length limit is pulled to a short
        // staging path first and moved into place afterwards.
        var target = Path.GetFullPath(localPath).Length >= MaxNativePath
            ? SecureTemp.NewFilePath("pull_", Path.GetExtension(localPath))
            : localPath;
        var r = await _runner.RunAsync(_adb, ["-s", serial, "pull", devicePath, target],
            TimeSpan.FromMinutes(30), ct).ConfigureAwait(false);
        if (r.Success && File.Exists(target))
        {
            // overwrite: true replaces a file left at localPath by an earlier run.
            if (target != localPath) File.Move(target, localPath, overwrite: true);
            bytes?.Report(new FileInfo(localPath).Length);
            return Result.Ok();
        }
        if (target != localPath) // a failed pull left a partial short file behind
            try { File.Delete(target); } catch (IOException) { }
        return Result.Fail("adb pull '" + devicePath + "' failed: " + r.StdErr.Trim());
    }

    /// <summary>
    /// Backs the phone up with adb's own backup command into an .ab file. The
    /// phone shows a confirmation screen; the backup only starts once the user
    /// taps "Back up my data" there.
    /// </summary>
    public async Task<Result> BackupAsync(string serial, string outputAb,
        bool includeApks, bool includeShared, CancellationToken ct = default)
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputAb))!); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Result.Fail("The backup folder could not be created (" + ex.Message + ").");
        }

        // A confirmation screen left open by an earlier attempt would answer that
        // old request instead of this one.
        var focusBefore = await ShellAsync(serial, ["sh", "-c", "dumpsys window | grep -m 1 mCurrentFocus"], ct).ConfigureAwait(false);
        // Aborts before starting a new request. The phone would otherwise pair the user's tap with
        // the old screen.
        if (focusBefore.IsSuccess && focusBefore.Value.Contains("com.android.backupconfirm", StringComparison.Ordinal))
            return Result.Fail(StaleConfirmation);

        var args = new List<string> { "-s", serial, "backup", "-all" };
        args.Add(includeApks ? "-apk" : "-noapk");
        if (includeShared)
            args.Add("-shared");
        args.Add("-f");
        args.Add(outputAb);

        var r = await _runner.RunAsync(_adb, args, TimeSpan.FromMinutes(45), ct).ConfigureAwait(false);
        // A zero-byte file is no backup, whatever the exit status says.
        var backupLength = File.Exists(outputAb) ? new FileInfo(outputAb).Length : -1;
        if (r.Success && backupLength > 0) return Result.Ok();
        if (backupLength == 0)
            try { File.Delete(outputAb); } catch (IOException) { } catch (UnauthorizedAccessException) { }

        // adb names the cause in its own output (disk full, name too long, pipe reset).
        var detail = string.Join(" ", (r.StdErr + "\n" + r.StdOut).Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0
                && !l.StartsWith("WARNING: adb backup is deprecated", StringComparison.OrdinalIgnoreCase)));
        if (detail.Contains("unable to create file", StringComparison.OrdinalIgnoreCase))
            return Result.Fail($"The backup file could not be written to {outputAb}. Check that the recovery folder's drive is connected and writable. ({detail})");

        // The confirmation screen still being up means the request was never answered.
        var focusAfter = await ShellAsync(serial, ["sh", "-c", "dumpsys window | grep -m 1 mCurrentFocus"], CancellationToken.None).ConfigureAwait(false);
        if (focusAfter.IsSuccess && focusAfter.Value.Contains("com.android.backupconfirm", StringComparison.Ordinal))
            return Result.Fail("The phone did not confirm the backup in time (it waits about one minute). " + StaleConfirmation);

        return Result.Fail("The phone did not make a backup. Unlock it and tap \"Back up my data\" on its screen within about one minute (leave the password empty unless you want the backup encrypted)" + (detail.Length > 0 ? ". (" + detail + ")" : "."));
    }

    /// <summary>Pushes a file onto the device's shared storage.</summary>
    public async Task<Result> PushAsync(string serial, string localPath, string devicePath,
        CancellationToken ct = default)
    {
        if (!File.Exists(localPath))
            return Result.Fail("local file missing: " + localPath);
        var r = await _runner.RunAsync(_adb, ["-s", serial, "push", localPath, devicePath],
            TimeSpan.FromMinutes(30), ct).ConfigureAwait(false);
        return r.Success ? Result.Ok() : Result.Fail("adb push failed: " + r.StdErr.Trim());
    }

    /// <summary>Root means su on Android; the check looks for uid 0 in the output of <c>id</c>.</summary>
    private async Task<bool> DetectRootAsync(string serial, CancellationToken ct)
    {
        var r = await ShellAsync(serial, ["su", "-c", "id"], ct).ConfigureAwait(false);
        return r.IsSuccess && r.Value.Contains("uid=0", StringComparison.Ordinal);
    }

    /// <summary>Installs (or reinstalls) one APK.</summary>
    public async Task<Result> InstallApkAsync(string serial, string apkPath, CancellationToken ct = default)
    {
        if (!File.Exists(apkPath)) return Result.Fail("APK not found: " + apkPath);
        var r = await _runner.RunAsync(_adb, ["-s", serial, "install", "-r", apkPath],
            TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
        return InstallOutcome(r);
    }

    /// <summary>Installs a base APK and its splits in one session.</summary>
    public async Task<Result> InstallMultipleAsync(string serial, IReadOnlyList<string> apkPaths, CancellationToken ct = default)
    {
        if (apkPaths.Count == 0) return Result.Fail("no APKs to install");
        foreach (var p in apkPaths) if (!File.Exists(p)) return Result.Fail("APK not found: " + p);
        var args = new List<string> { "-s", serial, "install-multiple", "-r" };
        args.AddRange(apkPaths);
        var r = await _runner.RunAsync(_adb, args, TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
        return InstallOutcome(r);
    }

    /// <summary>adb's exit code alone does not tell a failed install, so its output decides.</summary>
    private static Result InstallOutcome(ProcessResult r)
    {
        var body = r.StdOut + " " + r.StdErr;
        // Any failure marker wins even on exit code 0. A non-zero exit still counts as success
        // when stdout says Success.
        var ok = !body.Contains("Failure", StringComparison.OrdinalIgnoreCase)
                 && !body.Contains("INSTALL_FAILED", StringComparison.Ordinal)
                 && !body.Contains("error:", StringComparison.OrdinalIgnoreCase)
                 && (r.Success || r.StdOut.Contains("Success", StringComparison.OrdinalIgnoreCase));
        return ok ? Result.Ok() : Result.Fail("install failed: " + body.Trim());
    }

    /// <summary>Opens a package's launcher activity through monkey.</summary>
    public Task<Result<string>> LaunchAppAsync(string serial, string package, CancellationToken ct = default)
        => ShellAsync(serial, ["monkey", "-p", package, "-c", "android.intent.category.LAUNCHER", "1"], ct);

    /// <summary>Explicit activity intent with string extras.</summary>
    public Task<Result<string>> StartActivityAsync(string serial, string component, IReadOnlyDictionary<string, string> extras, CancellationToken ct = default)
    {
        var cmd = new List<string> { "am", "start", "-n", component };
        foreach (var (key, value) in extras) { cmd.Add("--es"); cmd.Add(key); cmd.Add(value); }
        return ShellAsync(serial, cmd, ct);
    }

    /// <summary>The installed version code of an app, or null.</summary>
    public async Task<int?> GetVersionCodeAsync(string serial, string package, CancellationToken ct = default)
    {
        var r = await ShellAsync(serial, ["dumpsys", "package", package], ct).ConfigureAwait(false);
        if (r.IsFailure) return null;
        var m = System.Text.RegularExpressions.Regex.Match(r.Value, @"versionCode=(\d+)");
        // The first versionCode in the dump is used.
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Removes an app outright.</summary>
    public async Task<Result> UninstallAsync(string serial, string package, CancellationToken ct = default)
    {
        var r = await _runner.RunAsync(_adb, ["-s", serial, "uninstall", package], TimeSpan.FromMinutes(1), ct).ConfigureAwait(false);
        // Only stdout's "Success" counts. The exit code is not checked.
        return r.StdOut.Contains("Success", StringComparison.Ordinal)
            ? Result.Ok() : Result.Fail((r.StdOut + " " + r.StdErr).Trim());
    }

    /// <summary>Whether pm lists exactly this package (its filter also matches packages sharing the name as a prefix).</summary>
    public async Task<bool> IsPackageInstalledAsync(string serial, string package, CancellationToken ct = default)
    {
        var r = await ShellAsync(serial, ["pm", "list", "packages", package], ct).ConfigureAwait(false);
        // Whole lines are compared, so com.a does not match com.a.b.
        return r.IsSuccess && r.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains("package:" + package, StringComparer.Ordinal);
    }

    /// <summary>Like <see cref="IsPackageInstalledAsync"/>, but null when pm gave no answer.</summary>
    public async Task<bool?> PackagePresentAsync(string serial, string package, CancellationToken ct = default)
    {
        var r = await ShellAsync(serial, ["pm", "list", "packages", package], ct).ConfigureAwait(false);
        return r.IsSuccess ? r.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains("package:" + package, StringComparer.Ordinal) : null;
    }

    /// <summary>Grants each runtime permission with <c>pm grant</c>; one that is refused does not stop the rest.</summary>
    public async Task<Result> GrantPermissionsAsync(string serial, string package, IReadOnlyList<string> permissions,
        CancellationToken ct = default)
    {
        var refused = new List<string>();
        foreach (var permission in permissions)
        {
            var r = await ShellAsync(serial, ["pm", "grant", package, permission], ct).ConfigureAwait(false);
            if (r.IsFailure) refused.Add(permission);
        }
        return refused.Count == 0 ? Result.Ok() : Result.Fail("not granted: " + string.Join(", ", refused));
    }

    /// <summary>Pulls an installed app's base APK to a local file.</summary>
    public async Task<Result> PullAppApkAsync(string serial, string package, string localApk,
        IProgress<long>? bytes = null, CancellationToken ct = default)
    {
        var paths = await GetApkPathsAsync(serial, package, ct).ConfigureAwait(false);
        return paths.IsFailure ? Result.Fail(paths.Error) : await PullAsync(serial, paths.Value[0], localApk, bytes, ct).ConfigureAwait(false);
    }

    /// <summary>Third-party packages only (-3 skips every preinstalled app).</summary>
    public async Task<Result<IReadOnlyList<string>>> ListThirdPartyPackagesAsync(
        string serial, CancellationToken ct = default)
    {
        var r = await ShellAsync(serial, ["pm", "list", "packages", "-3"], ct).ConfigureAwait(false);
        if (r.IsFailure) return Result.Fail<IReadOnlyList<string>>(r.Error);
        return Result.Ok<IReadOnlyList<string>>(r.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.StartsWith("package:")).Select(l => l[8..].Trim()).ToList());
    }

    /// <summary>The installed APK paths (base and splits) of a package.</summary>
    public async Task<Result<IReadOnlyList<string>>> GetApkPathsAsync(string serial, string package, CancellationToken ct = default)
    {
        var r = await ShellAsync(serial, ["pm", "path", package], ct).ConfigureAwait(false);
        if (r.IsFailure) return Result.Fail<IReadOnlyList<string>>(r.Error);
        var paths = r.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.StartsWith("package:")).Select(l => l[8..].Trim()).ToList();
        return paths.Count > 0 ? Result.Ok<IReadOnlyList<string>>(paths) : Result.Fail<IReadOnlyList<string>>("no apk path");
    }

    /// <summary>Pulls a device directory into a local folder.</summary>
    public async Task<Result> PullDirAsync(string serial, string deviceDir, string localDir, CancellationToken ct = default)
    {
        Directory.CreateDirectory(localDir);
        var r = await _runner.RunAsync(_adb, ["-s", serial, "pull", deviceDir, localDir],
            TimeSpan.FromMinutes(30), ct).ConfigureAwait(false);
        return r.Success ? Result.Ok() : Result.Fail("pull dir failed: " + r.StdErr.Trim());
    }

    private static Dictionary<string, string> ParseAttributes(string s)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tok in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = tok.IndexOf(':');
            // idx > 0 skips tokens without a key. A later duplicate key replaces the earlier one.
            if (idx > 0) d[tok[..idx]] = tok[(idx + 1)..];
        }
        return d;
    }

    /// <summary>
    /// Unauthorized maps to NeedsAuthorization: the phone is waiting for the user to accept this computer's
    /// key.
    /// </summary>
    private static ConnectionState MapState(string s) => s switch
    {
        "device" => ConnectionState.Connected,
        "unauthorized" => ConnectionState.NeedsAuthorization,
        "recovery" => ConnectionState.Recovery,
        "bootloader" => ConnectionState.Bootloader,
        "offline" => ConnectionState.Disconnected,
        _ => ConnectionState.Disconnected,
    };

    /// <summary>
    /// Sideload is accepted by the regex but not by MapState, so it falls through to Disconnected.
    /// The \b stops a state word from matching the start of a longer token.
    /// </summary>
    [GeneratedRegex(@"^(?<serial>\S+)\s+(?<state>device|unauthorized|offline|recovery|bootloader|sideload)\b\s*(?<attrs>.*)$")]
    private static partial Regex DevicesLineRegex();

    /// <summary>
    /// One bounded read of battery and storage, for the auto-refresh on the
    /// overview. Two shell roundtrips, and a failure when neither answered:
    /// a failed refresh leaves the previous number in place.
    /// </summary>
    public async Task<Result<LiveStats>> ReadLiveStatsAsync(string serial, CancellationToken ct = default)
    {
        // Six seconds per call: a busy phone can take a few seconds to answer.
        var statsTimeout = TimeSpan.FromSeconds(6);

        long? total = null, free = null;
        var df = await ShellAsync(serial, ["df", "-k", "/data"], ct, statsTimeout).ConfigureAwait(false);
        if (df.IsSuccess && TryParseDf(df.Value, out var t, out var f)) { total = t; free = f; }

        int? level = null; bool? charging = null; string? batteryText = null;
        var bat = await ShellAsync(serial, ["dumpsys", "battery"], ct, statsTimeout).ConfigureAwait(false);
        if (bat.IsSuccess) (level, charging, batteryText) = ParseBattery(bat.Value);

        // Fails only when both storage and battery went unanswered. The df error is reported
        // before the battery one.
        return total is null && level is null ? Result.Fail<LiveStats>(df.Error ?? bat.Error ?? "no answer")
            : Result.Ok(new LiveStats(total, free, level, charging, batteryText));
    }

    /// <summary>
    /// `dumpsys battery` answers with key: value lines; the percentage is level
    /// over scale, and status 2 means Android considers the phone charging.
    /// </summary>
    public static (int? Level, bool? Charging, string? Text) ParseBattery(string dumpsys)
    {
        static string? Field(string key, string text)
        {
            var m = Regex.Match(text, @"^\s*" + key + @":\s*(.+)$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
        // Without a readable level nothing is reported at all, so a partial dumpsys never shows as
        // a battery reading.
        if (!int.TryParse(Field("level", dumpsys), NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw))
            return (null, null, null);
        var scale = int.TryParse(Field("scale", dumpsys), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) && s > 0 ? s : 100;
        // Level is scaled against scale, since some phones report a scale other than 100. A
        // missing or zero scale falls back to 100, so the division never goes by zero. Example:
        // level 39 at scale 50 gives 78.
        var percent = (int)Math.Round(raw * 100.0 / scale);
        // Full (5) counts as charging because the phone is still on power. Any unknown code gives
        // null rather than a guess.
        bool? charging = Field("status", dumpsys) switch { "2" or "5" => true, "3" or "4" => false, _ => null };
        // The clamp keeps an odd level/scale pair inside 0–100.
        return (Math.Clamp(percent, 0, 100), charging, DescribeBattery(dumpsys));
    }

    /// <summary>Wi-Fi pairing payload the Android 11 phone accepts with Pair device with QR code.</summary>
    public static string PairingQrText(string name, string password) => $"WIFI:T:ADB;S:{name};P:{password};;";

    /// <summary>Parses <c>adb mdns services</c> into (name, type, host:port) rows.</summary>
    public static IReadOnlyList<MdnsService> ParseMdnsServices(string output)
    {
        var list = new List<MdnsService>();
        foreach (var line in output.Replace("\r", "").Split('\n'))
        {
            var parts = line.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) continue;
            // The trailing dot of the mDNS type is trimmed, so the type compares equal to the
            // service constants.
            var type = parts[1].TrimEnd('.');
            // The endpoint is the last column and must hold a host:port.
            var endpoint = parts[^1];
            if (type.StartsWith("_adb", StringComparison.Ordinal) && endpoint.Contains(':'))
                list.Add(new MdnsService(parts[0], type, endpoint));
        }
        return list;
    }

    /// <summary>Pairing (<c>_adb-tls-pairing._tcp</c>) and connect (<c>_adb-tls-connect._tcp</c>) services the phone currently announces.</summary>
    public const string PairingService = "_adb-tls-pairing._tcp";
    public const string ConnectService = "_adb-tls-connect._tcp";

    public async Task<IReadOnlyList<MdnsService>> MdnsServicesAsync(CancellationToken ct = default)
    {
        var r = await _runner.RunAsync(_adb, ["mdns", "services"], ShortTimeout, ct).ConfigureAwait(false);
        return r.Success ? ParseMdnsServices(r.StdOut) : [];
    }

    public async Task<Result> PairAsync(string endpoint, string password, CancellationToken ct = default)
    {
        var r = await _runner.RunAsync(_adb, ["pair", endpoint, password], ShortTimeout, ct).ConfigureAwait(false);
        var text = (r.StdOut + " " + r.StdErr).Trim();
        // adb pair's exit code is not used. Only its success text counts.
        return text.Contains("Successfully paired", StringComparison.OrdinalIgnoreCase)
            ? Result.Ok() : Result.Fail(text.Length > 0 ? text : "Pairing failed.");
    }

    public async Task<Result> ConnectAsync(string endpoint, CancellationToken ct = default)
    {
        var r = await _runner.RunAsync(_adb, ["connect", endpoint], ShortTimeout, ct).ConfigureAwait(false);
        var text = (r.StdOut + " " + r.StdErr).Trim();
        // "connected to" is ambiguous: adb prints "failed to connect to", and a refused attempt
        // may print "cannot connect to". Those words rule the result out.
        return text.Contains("connected to", StringComparison.OrdinalIgnoreCase) && !text.Contains("failed", StringComparison.OrdinalIgnoreCase) && !text.Contains("cannot", StringComparison.OrdinalIgnoreCase)
            ? Result.Ok() : Result.Fail(text.Length > 0 ? text : "Could not connect.");
    }
}
