using System.Management;

namespace GalteNia.App.Services;

/// <summary>One physical disk as the drive-image picker lists it.</summary>
/// <param name="Index">The N of <c>\\.\PhysicalDriveN</c>.</param>
/// <param name="SizeBytes">0 when the disk does not report its size.</param>
/// <param name="IsSystem">True for the disk Windows runs from.</param>
public sealed record DiskDrive(int Index, string Model, long SizeBytes, bool IsSystem);

/// <summary>The machine's physical disks, read from WMI (Windows only).</summary>
public static class DiskDrives
{
    /// <summary>Every physical disk, by index. Throws ManagementException/COMException when WMI fails.</summary>
    public static IReadOnlyList<DiskDrive> List()
    {
        var system = DiskIndexOf(Environment.SystemDirectory);
        var list = new List<DiskDrive>();
        using var searcher = new ManagementObjectSearcher("SELECT Index, Model, Size FROM Win32_DiskDrive");
        foreach (ManagementBaseObject d in searcher.Get())
        {
            if (d["Index"] is not { } i) continue;
            var index = Convert.ToInt32(i);
            list.Add(new DiskDrive(index, (d["Model"] as string)?.Trim() ?? $"Disk {index}",
                d["Size"] is { } s ? Convert.ToInt64(s) : 0, index == system));
        }
        return list.OrderBy(d => d.Index).ToList();
    }

    /// <summary>
    /// The index of the physical disk that holds <paramref name="path"/>, through its volume's
    /// partition; null when it cannot be told (network path, WMI error).
    /// </summary>
    public static int? DiskIndexOf(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path))?.TrimEnd('\\');
            if (string.IsNullOrEmpty(root) || root.Length != 2 || root[1] != ':') return null;
            using var partitions = new ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + root + "'} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (ManagementBaseObject p in partitions.Get())
                if (p["DiskIndex"] is { } i) return Convert.ToInt32(i);
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException
                                       or ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException) { }
        return null;
    }
}
