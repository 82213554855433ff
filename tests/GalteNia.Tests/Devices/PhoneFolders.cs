using System.IO.Compression;
using GalteNia.Data;
using GalteNia.Devices;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Devices;

/// <summary>
/// Phone folders for the stand-ins in stubs/ (made in a temp root that GALTENIA_PHONES points at),
/// and the services as App.xaml.cs builds them with the stubs folder as the third-party tools folder.
/// </summary>
internal sealed class PhoneFolders
{
    public static readonly string Stubs = FindStubs();
    public string Root { get; } = Directory.CreateTempSubdirectory("gn-phones-").FullName;

    public PhoneFolders() => Environment.SetEnvironmentVariable("GALTENIA_PHONES", Root);

    public ServiceProvider Services(string? toolsDir = null) => new ServiceCollection().AddLogging()
        .AddGalteNiaData().AddGalteNiaDevices(toolsDir ?? Stubs).BuildServiceProvider();

    /// <summary>An Android phone: its props, state, settings and files (device path -> content).</summary>
    public string Android(string serial, string state = "device", string model = "Pixel 7",
        IDictionary<string, string>? files = null, string settings = "")
    {
        var p = Path.Combine(Root, serial);
        Write(p, "state", state);
        Write(p, "props", $"ro.product.manufacturer=google\nro.product.model={model}\nro.product.device=panther\n" +
                          "ro.build.version.release=14\nro.build.display.id=UQ1A.240205.004\nro.serialno=" + serial + "\n");
        Write(p, "settings", settings);
        Write(p, "storage", "100000000");
        Write(p, "packages", "com.android.settings 34\n");
        Write(p, "dumpsys/battery", "Current Battery Service state:\n  status: 2\n  health: 2\n  level: 39\n  scale: 50\n  temperature: 281\n  technology: Li-ion\n");
        Write(p, "dumpsys/power", "Power Manager State:\n  mStayOn=false\n  mPlugType=2\n");
        foreach (var (path, content) in files ?? new Dictionary<string, string>())
            Write(Path.Combine(p, "fs"), path.TrimStart('/'), content);
        return p;
    }

    /// <summary>An iPhone: its lockdown values, battery domain and files (Domain/relative path -> content).</summary>
    public string IPhone(string udid, IDictionary<string, string> files)
    {
        var p = Path.Combine(Root, udid);
        Write(p, "lockdown", "ProductType: iPhone14,5\nDeviceName: Ana's iPhone\nProductVersion: 17.4\nBuildVersion: 21E219\nSerialNumber: F2LXK0\n");
        Write(p, "domains/com.apple.mobile.battery", "BatteryCurrentCapacity: 64\nBatteryIsCharging: true\n");
        foreach (var (path, content) in files) Write(Path.Combine(p, "fs"), path, content);
        return p;
    }

    /// <summary>An APK-shaped zip whose manifest names the package and version.</summary>
    public string Apk(string package, int versionCode)
    {
        var apk = Path.Combine(Root, package + ".apk");
        using var zip = ZipFile.Open(apk, ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry("AndroidManifest.xml").Open());
        w.Write($"<manifest package=\"{package}\" versionCode=\"{versionCode}\"/>");
        return apk;
    }

    public static void Write(string dir, string relative, string content)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private static string FindStubs()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "adb"))) return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }
}
