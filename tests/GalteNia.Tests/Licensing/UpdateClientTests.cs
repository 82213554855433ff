using System.Net;
using System.Security.Cryptography;
using GalteNia.Licensing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace GalteNia.Tests.Licensing;

public sealed class UpdateClientTests : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, byte[]> _files = [];
    readonly string _base;
    readonly byte[] _setup = "installer bytes"u8.ToArray();

    public UpdateClientTests()
    {
        _base = $"http://127.0.0.1:{OnlineActivationTests.FreePort()}/";
        _listener.Prefixes.Add(_base);
        _listener.Start();
        // Serves _files by URL path. Publish and the tests replace entries while it runs, so later
        // requests get the new bytes.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = _files[context.Request.Url!.AbsolutePath];
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();

    static (byte[] Seed, string PublicHex) NewKey()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        return (key.GetEncoded(), Convert.ToHexString(key.GeneratePublicKey().GetEncoded()));
    }

    /// <summary>
    /// Publishes a manifest signed with seed that points at setup.exe with its length and SHA-256.
    /// The client trusts only clientKeyHex.
    /// </summary>
    UpdateClient Publish(byte[] seed, string version, string clientKeyHex)
    {
        _files["/setup.exe"] = _setup;
        _files["/update.json"] = System.Text.Encoding.UTF8.GetBytes(UpdateManifest.Create(seed, Version.Parse(version),
            new Uri(_base + "setup.exe"), _setup.Length, Convert.ToHexString(SHA256.HashData(_setup)), null, DateTimeOffset.UtcNow));
        return new UpdateClient(new HttpClient(), new Uri(_base + "update.json"), clientKeyHex);
    }

    [Fact]
    public async Task NewerSignedReleaseIsOfferedAndDownloaded()
    {
        var (seed, pub) = NewKey();
        var client = Publish(seed, "9.1.0", pub);

        var offer = await client.CheckAsync(new Version(2, 4, 1));
        var saved = await client.DownloadAsync(offer.Value!, Directory.CreateTempSubdirectory("gn-upd-").FullName);

        Assert.Equal(new Version(9, 1, 0), offer.Value!.Version);
        Assert.Equal(_setup, File.ReadAllBytes(saved.Value!));
    }

    [Fact]
    public async Task OlderReleaseIsIgnoredAndForeignSignatureRefused()
    {
        var (seed, pub) = NewKey();

        // 2.0.0 is older than the running 2.4.1: success with no offer, not an error.
        var older = await Publish(seed, "2.0.0", pub).CheckAsync(new Version(2, 4, 1));
        // Signed with a new seed while the client trusts pub, so the manifest must be refused as
        // untrusted.
        var foreign = await Publish(NewKey().Seed, "9.1.0", pub).CheckAsync(new Version(2, 4, 1));

        Assert.True(older.IsSuccess, older.Error);
        Assert.Null(older.Value);
        Assert.StartsWith("untrusted: ", foreign.Error);
    }

    [Fact]
    public async Task DownloadNotMatchingTheFingerprintIsRefused()
    {
        var (seed, pub) = NewKey();
        var client = Publish(seed, "9.1.0", pub);
        var offer = (await client.CheckAsync(new Version(2, 4, 1))).Value!;
        // The installer changes after the offer, so its SHA-256 no longer matches the one in the
        // manifest.
        _files["/setup.exe"] = "INSTALLER BYTES"u8.ToArray();
        var folder = Directory.CreateTempSubdirectory("gn-upd-").FullName;

        var saved = await client.DownloadAsync(offer, folder);

        Assert.StartsWith("untrusted: ", saved.Error);
        // A rejected download must leave nothing behind in the target folder.
        Assert.Empty(Directory.GetFiles(folder));
    }
}
