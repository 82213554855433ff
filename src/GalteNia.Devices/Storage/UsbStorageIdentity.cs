using System.Collections.Concurrent;
using System.Management;

namespace GalteNia.Devices.Storage;

/// <summary>
/// What a drive letter can say about the device that was plugged in. A disk
/// with a single FAT volume looks like a manufacturer's USB mass storage
/// session to the file system; the drive's model and PnP identifiers can tell
/// them apart.
///
/// This call is not free: correlating a logical drive back to its physical
/// disk takes WMI queries, so the answer is paid once per letter and kept
/// until <see cref="Forget"/> rather than looked up on every check.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class UsbStorageIdentity
{
    private static readonly ConcurrentDictionary<string, Info> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static Info? ForDriveLetter(string letter)
    {
        // "e", "E:" and "e:\" all become the WMI DeviceID "E:".
        string deviceId = $"{letter.TrimEnd('\\', ':').ToUpperInvariant()}:";
        // A null answer is cached as well, so a failed lookup is not retried until Forget. Under
        // contention, Resolve may run more than once for the same letter.
        return _cache.GetOrAdd(deviceId, Resolve);
    }

    /// <summary>Drops a remembered answer once the volume is gone.</summary>
    public static void Forget(string letter) =>
        _cache.TryRemove($"{letter.TrimEnd('\\', ':').ToUpperInvariant()}:", out _);

    private static Info? Resolve(string deviceId)
    {
        try
        {
            // There are two hops, logical disk to partition and then partition to physical drive,
            // because the model and PnP ID are on the drive.
            using var partitions = new ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + Escape(deviceId) +
                "'} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (ManagementBaseObject partition in partitions.Get())
            {
                var partitionId = partition["DeviceID"] as string;
                if (string.IsNullOrEmpty(partitionId)) continue;

                using var drives = new ManagementObjectSearcher(
                    "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + Escape(partitionId) +
                    "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                // The first drive found answers, and no further partitions are examined.
                foreach (ManagementBaseObject drive in drives.Get())
                    return new Info(drive["Model"] as string, drive["PNPDeviceID"] as string);
            }
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
                                       or UnauthorizedAccessException)
        {
            // No answer: the caller falls back to its own check.
        }
        // This is also reached for letters with no partition, where no drive can be found.
        return null;
    }

    /// <summary>
    /// Inside WQL a backslash introduces an escape and a quote ends the
    /// literal; both are escaped so a value cannot leave the literal.
    /// </summary>
    private static string Escape(string wql) =>
        wql.Replace("\\", "\\\\", StringComparison.Ordinal)
           .Replace("'", "\\'", StringComparison.Ordinal);

    public sealed record Info(string? Model, string? PnpDeviceId)
    {
        /// <summary>
        /// Each test is a case-insensitive substring match, and any single hit in the model or the
        /// PnP ID is enough.
        /// </summary>
        public bool IsBlackBerry =>
            Has(Model, "BlackBerry") || Has(Model, "RIM ") || Has(Model, "RIM_") ||
            Has(PnpDeviceId, "VEN_RIM") || Has(PnpDeviceId, "VID_0FCA") ||
            Has(PnpDeviceId, "BLACKBERRY");

        private static bool Has(string? s, string v) =>
            s != null && s.Contains(v, StringComparison.OrdinalIgnoreCase);
    }
}
