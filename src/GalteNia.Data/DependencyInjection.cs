using Microsoft.Extensions.DependencyInjection;
using GalteNia.Core.Abstractions;

namespace GalteNia.Data;

/// <summary>Data wiring: the case store and the device catalogue.</summary>
public static class DependencyInjection
{
    public static IServiceCollection AddGalteNiaData(this IServiceCollection services)
    {
        // One store and one catalogue serve the whole application; the catalogue is read once.
        services.AddSingleton<ICaseRepository, SqliteCaseRepository>();
        services.AddSingleton<IDeviceCatalog, DeviceCatalog>();
        return services;
    }
}
