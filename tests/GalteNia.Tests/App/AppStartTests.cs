using GalteNia.Data;
using GalteNia.Devices;
using GalteNia.Engine;
using GalteNia.Extraction;
using GalteNia.Licensing;
using GalteNia.Transfer;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.App;

/// <summary>The App's start: the library half of the host App.xaml.cs builds.</summary>
public class AppStartTests
{
    [Fact]
    public void EveryServiceTheHostRegistersCanBeBuilt()
    {
        // The same calls, in the same order, as App.xaml.cs, plus its own CompanionService probe;
        // ValidateOnBuild fails on any registration with a constructor parameter nothing registers.
        var services = new ServiceCollection().AddLogging()
            .AddGalteNiaData()
            .AddGalteNiaDevices("")
            .AddGalteNiaEngine()
            .AddGalteNiaExtractors()
            .AddGalteNiaTransfer()
            .AddGalteNiaLicensing()
            .AddSingleton<CompanionService>();

        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
    }
}
