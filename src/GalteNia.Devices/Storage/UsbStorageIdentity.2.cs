using System.Collections.Concurrent;
using System.Management;
using System.Runtime.Versioning;

namespace GalteNia.Devices.Storage;

/// <summary>
/// Identifies USB mass-storage devices via WMI. Used to filter BlackBerry devices
/// out of generic storage enumerations.
///
/// The Model is best-effort: it is read from the <c>Win32_DiskDrive</c> reached through
/// <c>Win32_LogicalDiskToPartition</c> and <c>Win32_DiskDriveToDiskPartition</c>. When
/// no Model is reported, the PnpDeviceId prefix (e.g. <c>VID_0FCA</c>) can still
/// identify the device.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UsbStorageIdentity
{
    private static readonly ConcurrentDictionary<string, Info?> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Resolve the WMI identifier for a drive letter (e.g. "D:").</summary>
    public static Info? ForDriveLetter(string letter)
    {
        // Normalizes "d", "D:" and "d:\" alike to "D:", the form Win32_LogicalDisk.DeviceID uses;
        // Forget must build the key the same way or it misses the entry.
        var deviceId = letter.TrimEnd('\\', ':').ToUpperInvariant() + ":";
        // A null result is cached too, so a drive that failed to resolve stays null until Forget
        // is called for it.
        return _cache.GetOrAdd(deviceId, static key => Resolve(key));
    }

    /// <summary>Drop a cached entry so the next <see cref="ForDriveLetter"/> re-reads WMI.</summary>
    public static void Forget(string letter)
        => _cache.TryRemove(letter.TrimEnd('\\', ':').ToUpperInvariant() + ":", out _);

    private static Info? Resolve(string deviceId)
    {
        try
        {
            // Walk the WMI association chain: Win32_LogicalDisk (C:) <-> Win32_DiskPartition
            // (Partition ID=\\.\PHYSICALDRIVE0\partition.N) <-> Win32_DiskDrive (PHYSICALDRIVE0).
            // The drive letter's first physical disk is the one we want.
            using var partitions = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{Escape(deviceId)}'}} " +
                $"WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (var part in partitions.Get())
            {
                var partId = part["DeviceID"] as string;
                if (string.IsNullOrEmpty(partId)) continue;

                using var drives = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{Escape(partId)}'}} " +
                    $"WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                foreach (var drive in drives.Get())
                {
                    // Returns on the first drive of the first partition that has an ID; any
                    // further partitions or drives are ignored.
                    return new Info(drive["Model"] as string, drive["PNPDeviceID"] as string);
                }
            }
        }
        catch (ManagementException)
        {
            // Missing/broken WMI provider: caller falls back to 'no identity, don't filter'.
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // COM failure: fall back to 'no identity'.
        }
        catch (UnauthorizedAccessException)
        {
            // Provider blocked: return null.
        }
        // Reached on any WMI failure or when no partition or drive is associated, so callers
        // cannot tell the two apart.
        return null;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; reversing the order would double the
    /// backslash added in front of each quote.
    /// </summary>
    private static string Escape(string wql)
        => wql.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", @"\'", StringComparison.Ordinal);

    public sealed record Info(string? Model, string? PnpDeviceId)
    {
        /// <summary>
        /// All checks ignore case, so "RIM " and "RIM_" also match lowercase model text; a null
        /// Model or PnpDeviceId never matches.
        /// </summary>
        public bool IsBlackBerry =>
            Has(Model, "BlackBerry") || Has(Model, "RIM ") || Has(Model, "RIM_") ||
            Has(PnpDeviceId, "VEN_RIM")              // RIM/BlackBerry PnP vendor
            || Has(PnpDeviceId, "VID_0FCA")          // BlackBerry Research in Motion USB VID
            || Has(PnpDeviceId, "BLACKBERRY");

        private static bool Has(string? s, string v)
            => s != null && s.Contains(v, StringComparison.OrdinalIgnoreCase);
    }
}
