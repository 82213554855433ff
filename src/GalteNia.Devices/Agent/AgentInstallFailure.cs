using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Devices.Adb;

namespace GalteNia.Devices.Agent;

/// <summary>
/// Turn a `pm install` failure string into the owner-facing <see cref="AgentBlock"/>.
///
/// This is the single home for that string↔meaning mapping.
///
/// It stays PURE: device facts in, a domain block out, no threads, no UI, no throw.
/// The classifier owns "what went wrong"; the preparer owns "what to do about it"
/// — an OwnerConfirm and a PolicyRestricted need opposite responses, even though
/// both can surface as "user restricted".
/// </summary>
public static class AgentInstallFailure
{
    /// <summary>The device already runs a higher build than the one being installed.</summary>
    public static bool IsDowngrade(string error) => Has(error, "INSTALL_FAILED_VERSION_DOWNGRADE");

    /// <summary>
    /// Existing build signed with a different key. Uninstall → install is the fix.
    /// </summary>
    public static bool IsOtherSignature(string error) =>
        Has(error, "INSTALL_FAILED_UPDATE_INCOMPATIBLE")
        || Has(error, "signatures do not match")
        || Has(error, "INSTALL_FAILED_SHARED_USER_INCOMPATIBLE");

    /// <summary>Terminal: no retry can change the outcome.</summary>
    public static bool IsFinal(AgentBlock b)
        => b is AgentBlock.AndroidTooOld or AgentBlock.UnsupportedCpu or AgentBlock.NoSpace
            or AgentBlock.BadPackage;

    /// <summary>Retried patiently: the ball is in the owner's court (phone
    /// toggle or prompt) or the fleet's (MDM).</summary>
    public static bool IsOwnerSide(AgentBlock b)
        => b is AgentBlock.AutoBlocker or AgentBlock.VerifierPrompt
            or AgentBlock.PolicyRestricted or AgentBlock.OwnerConfirm
            or AgentBlock.InstallViaUsbOff;

    /// <param name="error">Raw <c>pm install</c> output (or the ADB error string).</param>
    /// <param name="manufacturer">Lowercase-able is fine; used only to sharpen generic failures.</param>
    public static AgentBlock Classify(string? error, string? manufacturer)
    {
        // Every Has call below receives this non-null copy, so a null error falls through to
        // Unknown.
        string e = error ?? "";
        string m = (manufacturer ?? "").Trim().ToLowerInvariant();
        // Exact matches cover the sub-brands, and the substring check catches longer manufacturer
        // strings that contain the name.
        bool isXiaomi = m == "xiaomi" || m == "redmi" || m == "poco"
                        || m.Contains("xiaomi", StringComparison.Ordinal);
        bool isSamsung = m.Contains("samsung", StringComparison.Ordinal);

        // ORDER matters: deterministic deny-signatures precede generic
        // INSTALL_FAILED_USER_RESTRICTED, which Auto Blocker ALSO surfaces as.

        // Android too old for the companion: genuine, no fix, no extra wait.
        if (Has(e, "INSTALL_FAILED_OLDER_SDK")) return AgentBlock.AndroidTooOld;

        // Architecture mismatch: old phones without 32-bit libs (arm64-only) and
        // the occasional x64 emulator image.
        if (Has(e, "INSTALL_FAILED_NO_MATCHING_ABIS")
            || Has(e, "INSTALL_FAILED_CPU_ABI_INCOMPATIBLE")) return AgentBlock.UnsupportedCpu;

        // Corrupt/empty payload — bundle-side bug, surface loudly.
        if (Has(e, "INSTALL_PARSE_FAILED") || Has(e, "INSTALL_FAILED_INVALID_APK")
            || Has(e, "APK not found"))
            return AgentBlock.BadPackage;

        // Storage full on the device — actionable, not patiently-retry-able.
        if (Has(e, "INSTALL_FAILED_INSUFFICIENT_STORAGE")
            || Has(e, "not enough space") || Has(e, "No space left"))
            return AgentBlock.NoSpace;

        // Active USB-install guard (most often on Samsung).
        if (Has(e, "Auto Blocker") || Has(e, "AutoBlocker")) return AgentBlock.AutoBlocker;

        // Package verification / Play Protect callback on the phone. Ours is signed
        // and clean, but a brand-new package can still trip verification — the user
        // taps Allow or Cancel on the device.
        if (Has(e, "INSTALL_FAILED_VERIFICATION_FAILURE")
            || Has(e, "INSTALL_FAILED_VERIFICATION_TIMEOUT")
            || Has(e, "Package Verification"))
            return isSamsung ? AgentBlock.AutoBlocker : AgentBlock.VerifierPrompt;

        // Some Android builds surface this as its own code (vs generic
        // USER_RESTRICTED, which is device-policy too but in a different shape).
        if (Has(e, "Play Protect") || Has(e, "INSTALL_FAILED_REJECTED_BY_BUILDTYPE"))
            return AgentBlock.VerifierPrompt;

        // USER_RESTRICTED is ambiguous; the signal text decides. On Xiaomi it means
        // the "Install via USB" switch; elsewhere a deny marker means policy.
        if (Has(e, "INSTALL_FAILED_USER_RESTRICTED"))
        {
            // The manufacturer decides before the deny markers are checked, so a Xiaomi
            // USER_RESTRICTED is always InstallViaUsbOff, even when policy text is present.
            if (isXiaomi) return AgentBlock.InstallViaUsbOff;
            if (Has(e, "DISALLOW_INSTALL") || Has(e, "device policy")
                || Has(e, "restricted profile"))
                return AgentBlock.PolicyRestricted;
            // Without a deny marker the code is treated as awaiting confirmation, which keeps it
            // in the owner-side retry loop.
            return AgentBlock.OwnerConfirm; // no deny marker: the owner has to confirm on the phone
        }

        // Device-policy / work-profile denies — none of these clear by the owner
        // tapping something.
        if (Has(e, "DISALLOW_INSTALL_APPS") || Has(e, "DISALLOW_INSTALL_UNKNOWN_SOURCES")
            || Has(e, "INSTALL_FAILED_INTERNAL_ERROR: Permission Denied"))
            return AgentBlock.PolicyRestricted;

        // Owner-confirm class: install aborted, cancelled or rejected by the user.
        if (Has(e, "INSTALL_FAILED_ABORTED") || Has(e, "INSTALL_CANCELED_BY_USER")
            || Has(e, "User rejected") || Has(e, "user rejected permissions"))
            return AgentBlock.OwnerConfirm;

        // ADB transport faults (cable, driver, hub, enumeration, reset) collapse
        // into offline.
        if (Has(e, "device offline") || Has(e, "no devices") || Has(e, "not found")
            || Has(e, "unauthorized") || Has(e, "closed") || Has(e, "timed out")
            || Has(e, "timeout") || Has(e, "protocol fault") || Has(e, "connection reset"))
            return AgentBlock.Offline;

        // Unknown is neither final nor owner-side, so an unrecognised message is retried on the
        // transient schedule.
        return AgentBlock.Unknown;
    }

    /// <summary>
    /// Matching ignores case, so output casing that varies between Android builds still matches the
    /// markers.
    /// </summary>
    private static bool Has(string text, string part)
        => text.Contains(part, StringComparison.OrdinalIgnoreCase);
}
