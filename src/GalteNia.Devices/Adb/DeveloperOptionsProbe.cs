using GalteNia.Core.Common;

namespace GalteNia.Devices.Adb;

/// <summary>
/// Developer options as backup findings. All of them are optional — the scan works
/// without them — so each one is a recommendation with
/// the resulting trade-off, applied by the user on the phone, never automatically.
/// </summary>
public sealed record DevSettingCheck(DevSetting Setting, string Title, DevSettingState State, string Observed, string? Guidance = null);

/// <summary>Reads the opt-in dev settings over USB and grades them.</summary>
public static class DeveloperOptionsProbe
{
    /// <summary>
    /// One shell invocation printing <c>key=value</c> lines; a value that is missing or <c>null</c> simply
    /// leaves the key out, which the grading reads as "not reported". When <c>sys.usb.state</c> is empty the
    /// first line of <c>svc usb getFunctions</c> stands in for it, and the power service's <c>mStayOn</c> and
    /// <c>mPlugType</c> lines give the effective stay-awake state.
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

    private const string StayAwakeGuidance =
        "Developer options › Stay awake (screen never sleeps while charging). Turn it off after the scan.";

    private const string UsbModeGuidance =
        "Pull down the notification shade, tap the USB notification (\"Charging this device via USB\") and choose File transfer / Transferring files.";

    public static async Task<Result<IReadOnlyList<DevSettingCheck>>> ReadAsync(AdbClient adb, string serial, CancellationToken ct = default)
    {
        // Runs through sh -c so that the semicolons, $( ), && and the pipe are read by the phone's
        // shell.
        var output = await adb.ShellAsync(serial, ["sh", "-c", Script], ct).ConfigureAwait(false);
        return output.IsSuccess
            ? Result.Ok(Parse(output.Value, IsWireless(serial))) : Result.Fail<IReadOnlyList<DevSettingCheck>>("Could not read the phone's settings: " + output.Error);
    }

    /// <summary>USB debugging over Wi-Fi shows up as an ip:port or mDNS serial (doc/wireless-adb.md).</summary>
    public static bool IsWireless(string serial) => serial.Contains(':', StringComparison.Ordinal) || serial.Contains("._adb-tls-connect", StringComparison.Ordinal);

    /// <summary>Grades parsed output; split out so the mapping from raw strings to states is testable without a phone.</summary>
    public static IReadOnlyList<DevSettingCheck> Parse(string output, bool wireless)
    {
        var v = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in output.Split('\n'))
        {
            // Trim also strips the \r of CRLF output and the indentation of dumpsys lines.
            var line = raw.Trim();
            var eq = line.IndexOf('=');
            // Splits at the first '=', so a value may contain '='. Lines without a key are
            // ignored, and a repeated key keeps its last value.
            if (eq > 0) v[line[..eq]] = line[(eq + 1)..].Trim();
        }
        // Missing, empty and "null" values all come out as null.
        string? Val(string k) => v.TryGetValue(k, out var x) && x is { Length: > 0 } and not "null" ? x : null;
        return new List<DevSettingCheck>
        {
            Val("dev") == "0"
                ? new DevSettingCheck(DevSetting.DeveloperOptions, "Developer options", DevSettingState.Unknown, "Reported off, but USB debugging still answers",
                    "Some phones hide the menu while keeping debugging on. Turn it on again if you need to change the settings below.")
                : new DevSettingCheck(DevSetting.DeveloperOptions, "Developer options", Val("dev") == "1" ? DevSettingState.Ok : DevSettingState.Unknown,
                    Val("dev") == "1" ? "On" : "Not reported by this phone"),
            new DevSettingCheck(DevSetting.UsbDebugging, "USB debugging", DevSettingState.Ok,
                wireless ? "On · authorised (wireless debugging)" : "On · this computer is authorised"),
            StayAwake(Val("stay"), Val("mStayOn"), Val("mPlugType")),
            VerifyOverUsb(Val("vadb"), Val("pv")),
            UsbMode(Val("usb") ?? UsbFunctions(Val("usbfn")), wireless),
        };
    }

    private static DevSettingCheck StayAwake(string? setting, string? effective, string? plugType)
    {
        // A failed parse leaves 0, so an unreported setting or plug type counts as 0 here.
        _ = int.TryParse(setting, out var mode);
        _ = int.TryParse(plugType, out var plug);
        // The power service's effective mStayOn, when reported, overrides the stored setting.
        if (effective == "true")
            return new DevSettingCheck(DevSetting.StayAwake, "Stay awake", DevSettingState.Ok, "On — the screen stays on while connected");
        if (effective == "false")
        {
            // A nonzero setting with plug type 0 means stay-awake is on but the phone sees no
            // charger. Otherwise it is off for the current plug.
            return mode == 0 || plug != 0
                ? new DevSettingCheck(DevSetting.StayAwake, "Stay awake", DevSettingState.Recommended, "Off", StayAwakeGuidance)
                : new DevSettingCheck(DevSetting.StayAwake, "Stay awake", DevSettingState.Recommended,
                    "On, but the phone reports it is not charging from this cable", "Use a data cable connected directly to the PC (not a hub without power).");
        }
        // The setting is a bit mask of plug types, and 2 is the USB bit. So 3 means on for USB,
        // while 1 means on for another charger only.
        if ((mode & 2) == 0)
        {
            // A null setting is not the same as 0: it was parsed as 0 only because nothing was
            // reported.
            return setting != null
                ? new DevSettingCheck(DevSetting.StayAwake, "Stay awake", DevSettingState.Recommended, mode == 0 ? "Off" : "On, but not for USB charging", StayAwakeGuidance)
                : new DevSettingCheck(DevSetting.StayAwake, "Stay awake", DevSettingState.Unknown, "Not reported by this phone", StayAwakeGuidance);
        }
        return new DevSettingCheck(DevSetting.StayAwake, "Stay awake", DevSettingState.Ok, "On for USB");
    }

    private static DevSettingCheck VerifyOverUsb(string? verifyAdb, string? packageVerifier)
    {
        // When package verification is off, the USB check never runs, so this comes first.
        if (packageVerifier == "0")
            return new DevSettingCheck(DevSetting.VerifyAppsOverUsb, "Verify apps over USB", DevSettingState.NotApplicable, "Not active — app verification is off on this phone");
        if (verifyAdb == "0")
            return new DevSettingCheck(DevSetting.VerifyAppsOverUsb, "Verify apps over USB", DevSettingState.Ok, "Off — MRP-Agent installs without a Play Protect scan");
        // An unreported value is taken as on.
        return new DevSettingCheck(DevSetting.VerifyAppsOverUsb, "Verify apps over USB", DevSettingState.Recommended, verifyAdb is null ? "On (phone default)" : "On",
            "Only matters for installing MRP-Agent. If the install is blocked or waits for Play Protect, turn off Developer options › Verify apps over USB"
            + " (not shown on every phone), or tap Install anyway on the phone. Turn it back on afterwards.");
    }

    /// <summary>
    /// Accepts the <c>svc usb getFunctions</c> answer only when it is shaped like a comma-separated list of
    /// function names; anything else (an error or usage text) is treated as no answer.
    /// </summary>
    private static string? UsbFunctions(string? s)
        => s != null && System.Text.RegularExpressions.Regex.IsMatch(s, "^[a-z_]+(,[a-z_]+)*$") ? s : null;

    private static DevSettingCheck UsbMode(string? state, bool wireless)
    {
        // Wi-Fi serials are checked before state, since a wireless link has no USB mode.
        if (wireless) return new DevSettingCheck(DevSetting.UsbMode, "USB mode", DevSettingState.NotApplicable, "Connected over Wi-Fi — no USB mode");
        if (state is null) return new DevSettingCheck(DevSetting.UsbMode, "USB mode", DevSettingState.Unknown, "Not reported by this phone",
            UsbModeGuidance);
        // For example, "mtp,adb" gives [mtp, adb].
        var funcs = state.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // MTP is tested first, so a state that lists both mtp and ptp counts as file transfer.
        if (funcs.Contains("mtp")) return new DevSettingCheck(DevSetting.UsbMode, "USB mode", DevSettingState.Ok, "File transfer (MTP)");
        return funcs.Contains("ptp")
            ? new DevSettingCheck(DevSetting.UsbMode, "USB mode", DevSettingState.Recommended,
                "Photo transfer (PTP) — Windows sees only the camera folders", UsbModeGuidance)
            : new DevSettingCheck(DevSetting.UsbMode, "USB mode", DevSettingState.Recommended,
                "Charging only — USB debugging works, Windows file access is off", UsbModeGuidance);
    }
}
