using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GalteNia.Licensing;
using GalteNia.Tests.Devices;

namespace GalteNia.Tests.Licensing;

public class OnlineActivationTests
{
    /// <summary>
    /// Port 0 lets the OS pick a free port. The probe is stopped, so the port is free to use; if
    /// nothing binds it, connections to it are refused.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static string Request() => LicenseServiceTests.Licenses().CreateActivationRequest("MRP-ABCDE-FGHJK-LMNPQ-RSTUV", "2.4.1").Value;

    [Fact]
    public async Task StandInServerRefusesActivation()
    {
        var port = FreePort();
        using var server = Process.Start(new ProcessStartInfo("python3", [Path.Combine(PhoneFolders.Stubs, "license-server.py"), port.ToString()])
            { RedirectStandardOutput = true })!;
        try
        {
            // Waits for the server's "listening" line so the request does not go out before the
            // server is up.
            Assert.Equal("listening", await server.StandardOutput.ReadLineAsync());
            var result = await new OnlineActivationClient(new HttpClient(), new Uri($"http://127.0.0.1:{port}/activate")).ActivateAsync(Request());

            Assert.StartsWith("refused: ", result.Error);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public async Task UnreachableServerIsOffline()
    {
        // Nothing listens on this port, so the connection is refused and the client must report
        // "offline", not "refused".
        var result = await new OnlineActivationClient(new HttpClient(), new Uri($"http://127.0.0.1:{FreePort()}/activate")).ActivateAsync(Request());

        Assert.StartsWith("offline: ", result.Error);
    }
}
