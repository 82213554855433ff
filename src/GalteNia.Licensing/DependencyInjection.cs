/*
 * Registers LicenseService as the container's ILicenseService, with one instance shared by every
 * consumer.
 */
using Microsoft.Extensions.DependencyInjection;
using GalteNia.Core.Abstractions;

namespace GalteNia.Licensing;

/// <summary>Licensing wiring.</summary>
public static class DependencyInjection
{
    /// <summary>
    /// Returns the same collection it was given, so further registrations can be chained after it.
    /// </summary>
    public static IServiceCollection AddGalteNiaLicensing(this IServiceCollection services)
    {
        services.AddSingleton<ILicenseService, LicenseService>();
        return services;
    }
}
