using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalteNia.Core.Diagnostics;

/// <summary>
/// What mode a connected device is in. Classification is primarily by its
/// advertised USB VID/PID (IDs only — the raw, machine-readable identity),
/// mirroring the approach spelled out in docs/MODE_RECOVERY_RULES.md. This
/// layer never touches flash, BootROM payloads, exploits, or paid third-party
/// services; it only names what the device is telling us.
/// </summary>
public static class DeviceModeClassifier
{
    /// <summary>
    /// VID/PID pairs the project has verified against known hardware. Anything
    /// not in here is reported as unrecognized rather than guessed.
    /// </summary>
    private static readonly Dictionary<(ushort vid, ushort pid), DeviceMode> Known = new()
    {
        [(0x0E8D, 0x0003)] = DeviceMode.MtkBrom,
        [(0x0E8D, 0x2000)] = DeviceMode.MtkPreloader,
        [(0x0E8D, 0x2001)] = DeviceMode.MtkPreloader,
        // Qualcomm EDL: 9008 and 900E.
        [(0x05C6, 0x9008)] = DeviceMode.QualcommEdl,
        [(0x05C6, 0x900E)] = DeviceMode.QualcommEdl,
        [(0x04E8, 0x685D)] = DeviceMode.SamsungDownload,
        [(0x1004, 0x61F1)] = DeviceMode.LgDownload,
        [(0x1004, 0x633E)] = DeviceMode.LgDownload,
        [(0x1782, 0x4D00)] = DeviceMode.SpreadtrumDownload,
        // Android Fastboot under the Google VID.
        [(0x18D1, 0x4EE0)] = DeviceMode.AndroidFastboot,
        [(0x18D1, 0xD00D)] = DeviceMode.AndroidFastboot,
        [(0x05AC, 0x1281)] = DeviceMode.AppleRecovery,
        [(0x05AC, 0x1227)] = DeviceMode.AppleDfu,
        [(0x05AC, 0x1222)] = DeviceMode.AppleDfu,
    };

    /// <summary>
    /// Classify a device from a USB VID/PID pair. Returns null when the pair
    /// is unrecognized rather than guessing an adjacent mode.
    /// </summary>
    public static DeviceModeInfo? FromUsbIds(ushort vid, ushort pid)
    {
        // Exact-pair lookup only: a known VID with an unlisted PID still yields null, so a new
        // Preloader or EDL PID must be added to the table before it is recognized.
        return Known.TryGetValue((vid, pid), out var mode) ? Describe(mode) : null;
    }

    /// <summary>
    /// Classify from a Windows PnP instance/hardware id string such as
    /// <c>USB\VID_0E8D&amp;PID_0003</c>. This is the fallback used when we
    /// found a device through Setup API enumeration rather than a
    /// USB-level scan.
    /// </summary>
    public static DeviceModeInfo? FromInstanceId(string? instanceId)
    {
        // A null id becomes an empty string so the match simply fails and null is returned instead
        // of throwing.
        var match = Regex.Match(instanceId ?? "", @"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})");
        // Ids without a VID_/PID_ pair, such as non-USB devices, are reported as unrecognized.
        if (!match.Success) return null;

        // The pattern allows exactly four hex digits per group, so the value always fits a ushort
        // and the conversion cannot overflow; "0E8D" parses to 0x0E8D.
        var vid = System.Convert.ToUInt16(match.Groups[1].Value, 16);
        var pid = System.Convert.ToUInt16(match.Groups[2].Value, 16);
        // Routing through FromUsbIds keeps the table as the single source of truth for both entry
        // points.
        return FromUsbIds(vid, pid);
    }

    /// <summary>
    /// Maps a mode to its user-facing text. Every listed mode sets DataReadableInApp to false, so
    /// callers can treat each known special mode as needing a normal boot or outside acquisition
    /// before data is read here.
    /// </summary>
    public static DeviceModeInfo Describe(DeviceMode mode)
    {
        // Any mode without a case, including Unknown, falls to the last arm, which reports Unknown
        // with empty vendor and guidance strings; adding a DeviceMode value without a case here
        // silently shows "Unknown mode".
        return mode switch
        {
            DeviceMode.MtkBrom => new DeviceModeInfo(
                mode,
                "MediaTek",
                "BootROM (BROM) mode",
                "The chip is in its read-only boot ROM — the phone is not booting its own software. This is the lowest level a MediaTek phone can be in.",
                "Chip identity and the device's advertised secure-boot state only (read-only, no code loaded).",
                "On a bootloader-UNLOCKED phone, a Download Agent can image it here. On a LOCKED phone, reading the flash needs a secure-boot bypass, which GalteNia does not do — use the owner's forensic tool for acquisition, then bring the result here.",
                DataReadableInApp: false),

            DeviceMode.MtkPreloader => new DeviceModeInfo(
                mode,
                "MediaTek",
                "Preloader mode",
                "The first-stage bootloader is running but the phone has not started Android.",
                "Chip identity only (read-only).",
                "Same as BootROM: in-bounds imaging needs an unlocked bootloader; a locked phone needs the owner's forensic tool for acquisition.",
                DataReadableInApp: false),

            DeviceMode.QualcommEdl => new DeviceModeInfo(
                mode,
                "Qualcomm",
                "Emergency Download (EDL 9008)",
                "A Qualcomm phone in its emergency flashing mode (Sahara/Firehose). It is not booting Android.",
                "Nothing without a signed programmer (Firehose) — which is OEM-signed.",
                "EDL imaging needs the OEM-signed Firehose loader (and on locked phones the data is still encrypted). Not an in-bounds path here; use the owner's forensic tool, then import the result.",
                DataReadableInApp: false),

            DeviceMode.SamsungDownload => new DeviceModeInfo(
                mode,
                "Samsung",
                "Download (Odin) mode",
                "Samsung's firmware-flashing mode. Used to flash, not to read user data.",
                "Nothing — Download mode exposes no user storage.",
                "To recover data, boot the phone normally (or to recovery) and connect with USB debugging. Download mode is for flashing only.",
                DataReadableInApp: false),

            DeviceMode.LgDownload => new DeviceModeInfo(
                mode,
                "LG",
                "Download mode",
                "LG's firmware-flashing/service mode. Not a data-reading mode.",
                "Nothing — no user storage is exposed.",
                "Boot normally or to recovery and connect with USB debugging for a logical read.",
                DataReadableInApp: false),

            DeviceMode.SpreadtrumDownload => new DeviceModeInfo(
                mode,
                "Spreadtrum/Unisoc",
                "Download mode",
                "A Spreadtrum/Unisoc phone in its download/flash mode.",
                "Nothing without the OEM-signed loader.",
                "Acquisition needs the OEM loader; use the owner's forensic tool, then import the result here.",
                DataReadableInApp: false),

            DeviceMode.AndroidFastboot => new DeviceModeInfo(
                mode,
                "Android",
                "Fastboot / bootloader",
                "The bootloader is running. It can report device variables and, if UNLOCKED, boot or flash images.",
                "Read-only bootloader variables (unlock state, product, partitions) via fastboot getvar.",
                "If the bootloader is unlocked you can boot a recovery to read /data. If it is locked, fastboot exposes no user data — boot the phone normally and use USB debugging.",
                DataReadableInApp: false),

            DeviceMode.AppleRecovery => new DeviceModeInfo(
                mode,
                "Apple",
                "Recovery mode",
                "The iPhone/iPad is in Recovery (iTunes/restore) mode — iOS is not running.",
                "Nothing — Recovery exposes no user data.",
                "Exit Recovery (force-restart the device) and connect normally so it can be paired/backed up. Recovery is for restore only.",
                DataReadableInApp: false),

            DeviceMode.AppleDfu => new DeviceModeInfo(
                mode,
                "Apple",
                "DFU mode",
                "Device Firmware Update mode — the lowest-level iOS restore mode. No user data is exposed.",
                "Nothing.",
                "Exit DFU (force-restart) and connect normally. DFU restores firmware and would ERASE data — do not restore if you want the data.",
                DataReadableInApp: false),

            _ => new DeviceModeInfo(DeviceMode.Unknown, "", "Unknown mode", "", "", "", false),
        };
    }
}
