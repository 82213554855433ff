using GalteNia.Data;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Data;

/// <summary>The services as App.xaml.cs fills them for the Data part, plus logging.</summary>
internal static class DataServices
{
    public static ServiceProvider Build() => new ServiceCollection().AddLogging().AddGalteNiaData().BuildServiceProvider();
}
