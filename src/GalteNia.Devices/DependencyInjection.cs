using Microsoft.Extensions.DependencyInjection;
using GalteNia.Core.Abstractions;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Ios;
using GalteNia.Devices.Mtp;

namespace GalteNia.Devices;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the device layer. <paramref name="thirdPartyRoot"/> optionally points
    /// at a folder of third-party binaries (adb, libimobiledevice, …) deployed
    /// beside the app; when no adb path is found, plain <c>adb</c> is used from PATH.
    /// </summary>
    public static IServiceCollection AddGalteNiaDevices(
        this IServiceCollection services,
        string? thirdPartyRoot = null)
    {
        services.AddSingleton<ProcessRunner>();
        // The root is passed as given, including null.
        services.AddSingleton(_ => new ToolLocator(thirdPartyRoot));

        // A null AdbPath falls back to plain "adb", resolved from PATH when the process starts.
        services.AddSingleton(sp => new AdbClient(
            sp.GetRequiredService<ProcessRunner>(),
            sp.GetRequiredService<ToolLocator>().AdbPath ?? "adb"));

        services.AddSingleton(sp => new AppleDeviceClient(
            sp.GetRequiredService<ProcessRunner>(),
            sp.GetRequiredService<ToolLocator>()));

        services.AddSingleton<MtpClient>();

        // One DeviceMonitor instance serves both IDeviceMonitor and IImportedSourceHost.
        services.AddSingleton<DeviceMonitor>();
        // Forwarding to the concrete registration matters: registering the interface with
        // DeviceMonitor as its own type would build a second instance with separate state.
        services.AddSingleton<IDeviceMonitor>(sp => sp.GetRequiredService<DeviceMonitor>());
        services.AddSingleton<IImportedSourceHost>(sp => sp.GetRequiredService<DeviceMonitor>());
        services.AddSingleton<IDeviceSessionFactory, DeviceSessionFactory>();

        // As a singleton, it shares the single AdbClient registered above.
        services.AddSingleton<ICompanionService, CompanionService>();
        return services;
    }
}
