using System.Text.RegularExpressions;
using GalteNia.Core.Common;

namespace GalteNia.Devices.Adb;

/// <summary>One recommended phone setting, with the state read from the phone.</summary>
public sealed record DevSettingCheck(
    DevSetting Setting,
    string Title,
    DevSettingState State,
    string Observed,
    string? Guidance = null);

/// <summary>
/// Read-only checks behind the guided setup wizard: does the phone have the
/// debugging switches Tool 1 needs? One shell round-trip, no state changed on
/// the phone.
/// </summary>
public static class DeveloperOptionsProbe
{
    /// <summary>
    /// Runs on the phone as one shell script, so every setting comes back in a single round-trip.
    /// Each echo prints a key=value line for Parse. usbfn is asked for only when getprop gives an
    /// empty USB state. The dumpsys filter adds the mStayOn and mPlugType lines from the power
    /// manager.
    /// </summary>
    internal const string Script =
        "echo dev=$(settings get global development_settings_enabled);" +
        "echo adb=$(settings get global adb_enabled);" +
        "echo stay=$(settings get global stay_on_while_plugged_in);" +
        "echo vadb=$(settings get global verifier_verify_adb_installs);" +
        "echo pv=$(settings get global package_verifier_enable);" +
        "echo usb=$(getprop sys.usb.state);" +
        "[ -z \"$(getprop sys.usb.state)\" ] && echo usbfn=$(svc usb getFunctions 2>&1 | head -n 1);" +
        "dumpsys power | grep -E 'mStayOn=|mPlugType='";

    public static async Task<Result<IReadOnlyList<DevSettingCheck>>> ReadAsync(
        AdbClient adb, string serial, CancellationToken ct = default)
    {
        // Passing the script through sh -c makes the phone's shell expand the $(...) parts and the
        // && test, not the PC.
        var shell = await adb.ShellAsync(serial, ["sh", "-c", Script], ct).ConfigureAwait(false);
        // Only a shell failure fails the result. Missing keys in the output still produce checks,
        // marked Unknown.
        return shell.IsSuccess
            ? Result.Ok<IReadOnlyList<DevSettingCheck>>(
                Parse(shell.Value, IsWireless(serial)))
            : Result.Fail<IReadOnlyList<DevSettingCheck>>(
                "Could not read the phone's settings: " + shell.Error);
    }

    /// <summary>
    /// Wireless-debugging endpoints look like <c>192.168.0.10:37099</c>; mDNS
    /// aliases contain <c>._adb-tls-connect</c>. Either way USB mode (MTP/PTP)
    /// is meaningless for them.
    /// </summary>
    public static bool IsWireless(string serial) =>
        serial.Contains(':', StringComparison.Ordinal) ||
        serial.Contains("._adb-tls-connect", StringComparison.Ordinal);

    /// <summary>Turns the probe's key=value lines into setting checks.</summary>
    public static IReadOnlyList<DevSettingCheck> Parse(string output, bool wireless)
    {
        // The key is the text before the first '=', and the value is the rest, so a value may
        // itself contain '='. Lines with no '=' or a leading '=' are dropped. A repeated key keeps
        // its last value.
        var v = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            var i = line.IndexOf('=');
            if (i > 0) v[line[..i]] = line[(i + 1)..].Trim();
        }

        // An empty value and the literal text "null" both count as missing. An unset key reads
        // back as "null", so it ends up the same as an absent line.
        string? Get(string k) =>
            v.TryGetValue(k, out var val) && val.Length > 0 && val != "null" ? val : null;

        // Every call returns these five checks, always in this order, whatever the output held.
        return new List<DevSettingCheck>
        {
            DeveloperOptions(Get("dev")),
            // Reaching adbd at all already proves USB debugging; say so.
            new(DevSetting.UsbDebugging, "USB debugging", DevSettingState.Ok,
                wireless ? "On · authorised (wireless debugging)" : "On · this computer is authorised"),
            StayAwake(Get("stay"), Get("mStayOn"), Get("mPlugType")),
            VerifyOverUsb(Get("vadb"), Get("pv")),
            UsbMode(Get("usb") ?? UsbFunctions(Get("usbfn")), wireless),
        };
    }

    /// <summary>
    /// Any value other than "0" or "1", including a missing one, becomes Unknown rather than an
    /// error.
    /// </summary>
    private static DevSettingCheck DeveloperOptions(string? dev) => dev switch
    {
        // Some builds report the switch off while adbd still answers.
        "0" => new(DevSetting.DeveloperOptions, "Developer options", DevSettingState.Unknown,
            "Reported off, but USB debugging still answers",
            "Some phones hide the menu while keeping debugging on. Turn it on again if you need to change the settings below."),
        "1" => new(DevSetting.DeveloperOptions, "Developer options", DevSettingState.Ok, "On"),
        _ => new(DevSetting.DeveloperOptions, "Developer options", DevSettingState.Unknown,
            "Not reported by this phone"),
    };

    private static DevSettingCheck StayAwake(string? setting, string? effective, string? plugType)
    {
        // A missing or non-numeric value parses to 0. That reads as "off" for the setting and as
        // "no power source" for the plug type.
        _ = int.TryParse(setting, out var value);
        _ = int.TryParse(plugType, out var plug);

        const string how = "Developer options › Stay awake (screen never sleeps while charging). " +
                           "Turn it off after the scan.";

        // mStayOn is what the power manager really honours right now.
        if (effective == "true")
            return new(DevSetting.StayAwake, "Stay awake", DevSettingState.Ok,
                "On — the screen stays on while connected");
        // This branch runs only when mStayOn was actually reported. Without a mPlugType line, plug
        // is 0, so an "on" switch is reported as not charging.
        if (effective == "false")
        {
            // Switch on, yet no power source reported: a hub without power or
            // a cable that does not charge.
            if (value != 0 && plug == 0)
                return new(DevSetting.StayAwake, "Stay awake", DevSettingState.Recommended,
                    "On, but the phone reports it is not charging from this cable",
                    "Use a data cable connected directly to the PC (not a hub without power).");
            return new(DevSetting.StayAwake, "Stay awake", DevSettingState.Recommended, "Off", how);
        }

        // No power-manager report: bit 2 of the setting means USB charging.
        return (value & 2) == 0
            ? setting is null
                ? new(DevSetting.StayAwake, "Stay awake", DevSettingState.Unknown,
                    "Not reported by this phone", how)
                : new(DevSetting.StayAwake, "Stay awake", DevSettingState.Recommended, value == 0 ? "Off" : "On, but not for USB charging", how)
            : new(DevSetting.StayAwake, "Stay awake", DevSettingState.Ok, "On for USB");
    }

    private static DevSettingCheck VerifyOverUsb(string? verifyAdb, string? packageVerifier)
    {
        // Package verification as a whole is off — the phone skips the USB scan
        // either way, so there is nothing to recommend.
        if (packageVerifier == "0")
            return new(DevSetting.VerifyAppsOverUsb, "Verify apps over USB", DevSettingState.NotApplicable,
                "Not active — app verification is off on this phone");

        // Only an explicit "0" counts as off. An unset value falls through and is treated as the
        // phone's default of on.
        if (verifyAdb == "0")
            return new(DevSetting.VerifyAppsOverUsb, "Verify apps over USB", DevSettingState.Ok,
                "Off — MRP-Agent installs without a Play Protect scan");

        return new(DevSetting.VerifyAppsOverUsb, "Verify apps over USB", DevSettingState.Recommended,
            verifyAdb == null ? "On (phone default)" : "On",
            "Only matters for installing MRP-Agent. If the install is blocked or waits for Play Protect, " +
            "turn off Developer options › Verify apps over USB (not shown on every phone), or tap Install anyway on the phone. Turn it back on afterwards.");
    }

    /// <summary>getprop gave no value: accept only real function names from svc usb.</summary>
    private static string? UsbFunctions(string? s) =>
        s != null && Regex.IsMatch(s, "^[a-z_]+(,[a-z_]+)*$") ? s : null;

    private static DevSettingCheck UsbMode(string? state, bool wireless)
    {
        // Checked before the state, so a wireless connection is NotApplicable even when a USB
        // state was read.
        if (wireless)
            return new(DevSetting.UsbMode, "USB mode", DevSettingState.NotApplicable,
                "Connected over Wi-Fi — no USB mode");

        if (state == null)
            return new(DevSetting.UsbMode, "USB mode", DevSettingState.Unknown,
                "Not reported by this phone", UsbFileTransferHow);

        // The USB state is a comma list such as "mtp,adb". MTP wins over PTP when both are
        // present. A list with neither counts as charging only.
        var functions = state.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return functions.Contains("mtp") switch
        {
            true => new(DevSetting.UsbMode, "USB mode", DevSettingState.Ok, "File transfer (MTP)"),
            false when functions.Contains("ptp") =>
                new(DevSetting.UsbMode, "USB mode", DevSettingState.Recommended,
                    "Photo transfer (PTP) — Windows sees only the camera folders", UsbFileTransferHow),
            false => new(DevSetting.UsbMode, "USB mode", DevSettingState.Recommended,
                "Charging only — USB debugging works, Windows file access is off", UsbFileTransferHow),
        };
    }

    private const string UsbFileTransferHow = "Pull down the notification shade, tap the USB notification " +
        "(\"Charging this device via USB\") and choose File transfer / Transferring files.";
}
