namespace GalteNia.Devices;

/// <summary>
/// Finds the third-party tools (adb from platform-tools; idevice_id, ideviceinfo, idevicepair and
/// idevicebackup2 from libimobiledevice) in the folder the app deploys beside itself, and otherwise
/// on PATH. A tool found in neither place is null.
/// </summary>
public sealed class ToolLocator
{
    public ToolLocator(string? thirdPartyRoot)
    {
        AdbPath = Find(thirdPartyRoot, "adb");
        IDeviceIdPath = Find(thirdPartyRoot, "idevice_id");
        IDeviceInfoPath = Find(thirdPartyRoot, "ideviceinfo");
        IDevicePairPath = Find(thirdPartyRoot, "idevicepair");
        IDeviceBackupPath = Find(thirdPartyRoot, "idevicebackup2");
    }

    public string? AdbPath { get; }
    public string? IDeviceIdPath { get; }
    public string? IDeviceInfoPath { get; }
    public string? IDevicePairPath { get; }
    public string? IDeviceBackupPath { get; }

    public bool AdbAvailable => AdbPath is not null;

    public bool IosToolsAvailable => IDeviceIdPath is not null && IDeviceInfoPath is not null
                                     && IDevicePairPath is not null && IDeviceBackupPath is not null;

    /// <summary>The tool under the root (at any depth, e.g. root/platform-tools/adb.exe), else on PATH.</summary>
    private static string? Find(string? root, string tool)
    {
        var name = OperatingSystem.IsWindows() ? tool + ".exe" : tool;
        if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
        {
            var hit = Directory.EnumerateFiles(root, name, SearchOption.AllDirectories).FirstOrDefault();
            if (hit is not null) return hit;
        }
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists);
    }
}
