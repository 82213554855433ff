using System.Diagnostics;
using GalteNia.Engine;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Engine;

/// <summary>The services as App.xaml.cs fills them for the Engine part, plus logging; and the Debian tools the
/// tests make their images with.</summary>
internal static class EngineServices
{
    public static ServiceProvider Build() => new ServiceCollection().AddLogging().AddGalteNiaEngine().BuildServiceProvider();

    public static string TempDir() => Directory.CreateTempSubdirectory("gn-engine-").FullName;

    /// <summary>Runs a tool and fails the test when it fails.</summary>
    public static void Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["MTOOLS_SKIP_CHECK"] = "1";
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} {string.Join(' ', args)} failed: {err.Result}");
    }
}
