/*
 * Registers the device layer as singletons, with the shared ProcessRunner and ToolLocator feeding
 * AdbClient and AppleDeviceClient.
 */
using Microsoft.Extensions.DependencyInjection;
using GalteNia.Core.Abstractions;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Ios;
using GalteNia.Devices.Mtp;

namespace GalteNia.Devices;

public static class DependencyInjection
{
    /// <summary>Registers the device-IO services and the <see cref="DeviceMonitor"/> as itself, <see cref="IDeviceMonitor"/> and <see cref="IImportedSourceHost"/>.</summary>
    public static IServiceCollection AddGalteNiaDevices(this IServiceCollection services, string? thirdPartyRoot = null)
    {
        services.AddSingleton<ProcessRunner>();
        services.AddSingleton(_ => new ToolLocator(thirdPartyRoot));
        // When the locator finds no adb path, the client falls back to the bare command name
        // "adb".
        services.AddSingleton(sp => new AdbClient(sp.GetRequiredService<ProcessRunner>(), sp.GetRequiredService<ToolLocator>().AdbPath ?? "adb"));
        services.AddSingleton(sp => new AppleDeviceClient(sp.GetRequiredService<ProcessRunner>(), sp.GetRequiredService<ToolLocator>()));
        services.AddSingleton<MtpClient>();
        services.AddSingleton<DeviceMonitor>();
        // These two factories resolve the concrete DeviceMonitor registration, so every interface
        // gets the same instance; registering each interface with the type directly would create
        // separate monitors.
        services.AddSingleton<IDeviceMonitor>(sp => sp.GetRequiredService<DeviceMonitor>());
        services.AddSingleton<IImportedSourceHost>(sp => sp.GetRequiredService<DeviceMonitor>());
        services.AddSingleton<IDeviceSessionFactory, DeviceSessionFactory>();
        services.AddSingleton<ICompanionService, CompanionService>();
        return services;
    }
}
