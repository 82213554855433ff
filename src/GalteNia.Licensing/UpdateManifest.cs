using System.Net.Http.Json;
using System.Text.Json.Serialization;
using GalteNia.Core.Common;

namespace GalteNia.Licensing;

/// <summary>What a user is told about a release they may download.</summary>
public sealed record UpdateOffer(
    Version Version,
    Uri Download,
    long SizeBytes,
    string Sha256,
    string? Notes,
    DateTimeOffset? Published);

/// <summary>
/// The update manifest: a tiny signed document the update server publishes
/// next to every installer, so a new release cannot be slipped in by anyone
/// who only manages to write to the download folder.
///
/// The envelope is the same trust pattern as a license
/// (<see cref="LicenseFormat"/>): the payload is signed as-is with the
/// publisher's key, and the application accepts nothing but that
/// signature. The signature is prefixed with its own context so an update
/// manifest can never be replayed as a license, and vice versa.
/// </summary>
public static class UpdateManifest
{
    /// <summary>The product the manifest speaks for. A release of another
    /// product is not offered even when it is signed by the same hand.</summary>
    public const string Product = "GalteNiaPro";

    /// <summary>Domain separation. Versioned so a future format can refuse
    /// manifests it does not understand without ever confusing the two
    /// contexts.</summary>
    static readonly byte[] Prefix = "GalteNiaPro/update/v1\n"u8.ToArray();

    /// <summary>The envelope's options: names are matched case-insensitively
    /// on reading, and the envelope is written indented.</summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>The payload's own byte layout (no indentation), kept apart so
    /// the signature covers a canonical form rather than whatever whitespace
    /// the writer happened to produce on this run.</summary>
    static readonly System.Text.Json.JsonSerializerOptions Compact = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Builds the exact bytes that are signed and verified: the update prefix followed by the
    /// compact payload. Create and Read both go through here, so changing the layout invalidates
    /// every published manifest.
    /// </summary>
    static byte[] Signed(byte[] payload)
    {
        var message = new byte[Prefix.Length + payload.Length];
        Prefix.CopyTo(message, 0);
        payload.CopyTo(message, Prefix.Length);
        return message;
    }

    /// <summary>Writes and signs a manifest (the release pipeline's serializer).</summary>
    public static string Create(byte[] privateSeed, Version version, Uri download,
        long size, string sha256, string? notes, DateTimeOffset published)
    {
        // The version is written with three parts and the fingerprint in upper case, so the signed
        // bytes do not vary with how the caller spelled them.
        var body = new Payload {
            Product = Product,
            Version = version.ToString(3),
            Url = download.ToString(),
            Size = size,
            Sha256 = sha256.ToUpperInvariant(),
            Notes = notes,
            Published = published,
        };
        // The signature is taken over these compact bytes, and the envelope carries them
        // base64url-encoded, so Read verifies exactly what was signed and never a re-serialized
        // copy.
        var message = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(body, Compact);

        var envelope = new Envelope {
            Payload = Base64Url.Encode(message),
            Signature = Base64Url.Encode(LicenseIssuer.SignRaw(privateSeed, Signed(message))),
        };
        return System.Text.Json.JsonSerializer.Serialize(envelope, Json);
    }

    /// <summary>
    /// Reads a manifest and checks that it is genuine: the signature over its
    /// exact bytes (verified first, so a damaged file is never parsed as if it
    /// were truthful), the product it speaks for, and the release it
    /// offers — an http or file address is never accepted, because the file
    /// it names is installed with administrator rights.
    /// </summary>
    public static Result<UpdateOffer> Read(string text, string? publicKeyHex = null)
    {
        try
        {
            var envelope = System.Text.Json.JsonSerializer.Deserialize<Envelope>(text, Json);
            if (envelope is null || envelope.Payload.Length == 0)
                return Result.Fail<UpdateOffer>("server: the update information is empty");

            // A malformed base64url string surfaces as FormatException or ArgumentException and is
            // reported by the catch below, not thrown.
            byte[] message = Base64Url.Decode(envelope.Payload);
            byte[] signature = Base64Url.Decode(envelope.Signature);

            // An explicit key replaces the built-in trusted set entirely rather than adding to it.
            var accepted = publicKeyHex is null
                ? LicenseService.TrustedPublicKeysHex
                : new[] { publicKeyHex };
            // Any one trusted key is enough, so a key can be rotated while manifests signed with
            // the old one still verify.
            if (!accepted.Any(k => LicenseService.VerifyRaw(Convert.FromHexString(k), Signed(message), signature)))
                return Result.Fail<UpdateOffer>("untrusted: the update information is not signed by DravoVia");

            // Parsing happens only after the signature holds, so every field read from here on
            // comes from signed bytes.
            var payload = System.Text.Json.JsonSerializer.Deserialize<Payload>(message, Json);
            if (payload is null || payload.Product != Product)
                return Result.Fail<UpdateOffer>("untrusted: the update information is for another product");
            if (!Version.TryParse(payload.Version, out var version))
                return Result.Fail<UpdateOffer>("server: the update information has no valid version");
            // Loopback addresses are allowed over plain http so a local test server can stand in
            // for the feed; every other host needs https.
            if (!Uri.TryCreate(payload.Url, UriKind.Absolute, out var url)
                || (url.Scheme != Uri.UriSchemeHttps && !url.IsLoopback))
                return Result.Fail<UpdateOffer>("untrusted: the update download address is not secure (https required)");
            // 64 hex characters is the length of a SHA-256 digest. The size must be positive
            // because DownloadAsync compares the byte count against it.
            if (payload.Size <= 0 || payload.Sha256.Length != 64 || !payload.Sha256.All(Uri.IsHexDigit))
                return Result.Fail<UpdateOffer>("server: the update information has no valid size or fingerprint");

            return Result.Ok(new UpdateOffer(version, url, payload.Size,
                payload.Sha256.ToUpperInvariant(), payload.Notes, payload.Published));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or ArgumentException)
        {
            return Result.Fail<UpdateOffer>("server: the update information could not be read (" + ex.Message + ")");
        }
    }

    /// <summary>
    /// Missing strings default to empty rather than null, so the checks above can read them without
    /// null tests.
    /// </summary>
    sealed class Payload
    {
        public string Product { get; set; } = "";
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
        public string? Notes { get; set; }
        public DateTimeOffset? Published { get; set; }
    }

    sealed class Envelope
    {
        public string Payload { get; set; } = "";
        public string Signature { get; set; } = "";
    }
}
