namespace GalteNia.Extraction;

using Microsoft.Extensions.DependencyInjection;
using GalteNia.Core.Abstractions;
using GalteNia.Extraction.Archive;
using GalteNia.Extraction.Extractors;

public static class DependencyInjection
{
    /// <summary>
    /// This uses AddSingleton rather than TryAdd, so calling it twice registers every service
    /// twice. Each type gets one instance, shared for the container's lifetime.
    /// </summary>
    public static IServiceCollection AddGalteNiaExtractors(this IServiceCollection services)
    {
        // Resolving IEnumerable<IArtifactExtractor> yields these extractors in registration order.
        // Resolving a single IArtifactExtractor yields only the last one,
        // DeviceImageCarveExtractor.
        services.AddSingleton<IArtifactExtractor, DeviceSystemExtractor>();
        services.AddSingleton<IArtifactExtractor, StorageIndexExtractor>();
        services.AddSingleton<IArtifactExtractor, AndroidLiveMediaExtractor>();
        services.AddSingleton<IArtifactExtractor, AndroidRootDatabaseExtractor>();
        services.AddSingleton<IArtifactExtractor, BackupDatabaseExtractor>();
        services.AddSingleton<IArtifactExtractor, CompanionBundleExtractor>();
        services.AddSingleton<IArtifactExtractor, AndroidPhoneRecordsExtractor>();
        services.AddSingleton<IArtifactExtractor, GoogleTakeoutExtractor>();
        services.AddSingleton<IArtifactExtractor, LegacyPhoneBackupExtractor>();
        services.AddSingleton<IArtifactExtractor, BlackBerryIpdExtractor>();
        services.AddSingleton<IArtifactExtractor, CellebriteReportExtractor>();
        services.AddSingleton<IArtifactExtractor, XryContainerExtractor>();
        services.AddSingleton<IArtifactExtractor, XryReportExtractor>();
        services.AddSingleton<IArtifactExtractor, OxygenReportExtractor>();
        services.AddSingleton<IArtifactExtractor, MobileditReportExtractor>();
        services.AddSingleton<IArtifactExtractor, AxiomReportExtractor>();
        services.AddSingleton<IArtifactExtractor, WhatsAppBackupExtractor>();
        services.AddSingleton<IArtifactExtractor, SdCardCarveExtractor>();
        services.AddSingleton<IArtifactExtractor, DeviceImageCarveExtractor>();
        // The fetcher and the archiver each have exactly one implementation, so they resolve
        // directly.
        services.AddSingleton<IArtifactFetcher, DeviceArtifactFetcher>();
        services.AddSingleton<IDeviceArchiver, DeviceArchiver>();
        return services;
    }
}
