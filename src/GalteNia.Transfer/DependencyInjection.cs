/*
 * Registers the transfer and app-clone services as singletons, so all resolutions from one
 * container share one instance of each.
 */
using Microsoft.Extensions.DependencyInjection;
using GalteNia.Core.Abstractions;

namespace GalteNia.Transfer;

public static class DependencyInjection
{
    public static IServiceCollection AddGalteNiaTransfer(this IServiceCollection services)
    {
        services.AddSingleton<ITransferService, TransferService>();
        services.AddSingleton<IAppCloneService, AppCloneService>();
        return services;
    }
}
