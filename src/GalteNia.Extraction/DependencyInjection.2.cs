/*
 * Registers the extraction services with Microsoft dependency injection: eighteen artifact
 * extractors, each a singleton under the shared IArtifactExtractor interface, plus one
 * IArtifactFetcher.
 */
using Microsoft.Extensions.DependencyInjection;
using GalteNia.Core.Abstractions;
using GalteNia.Extraction.Extractors;

namespace GalteNia.Extraction;

public static class DependencyInjection
{
    /// <summary>
    /// Returns the same collection so calls can chain; calling it twice registers every extractor
    /// twice, since AddSingleton appends rather than replaces.
    /// </summary>
    public static IServiceCollection AddGalteNiaExtractors(this IServiceCollection services)
    {
        // Because all extractors share one service type, resolving IEnumerable<IArtifactExtractor>
        // yields them in this order, while resolving a single IArtifactExtractor gives only the
        // last added.
        services.AddSingleton<IArtifactExtractor, DeviceSystemExtractor>();
        services.AddSingleton<IArtifactExtractor, StorageIndexExtractor>();
        services.AddSingleton<IArtifactExtractor, AndroidLiveMediaExtractor>();
        services.AddSingleton<IArtifactExtractor, AndroidRootDatabaseExtractor>();
        services.AddSingleton<IArtifactExtractor, BackupDatabaseExtractor>();
        services.AddSingleton<IArtifactExtractor, CompanionBundleExtractor>();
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
        // The only IArtifactFetcher registered here, so resolving that interface returns this
        // implementation.
        services.AddSingleton<IArtifactFetcher, DeviceArtifactFetcher>();
        return services;
    }
}
