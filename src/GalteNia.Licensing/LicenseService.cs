using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace GalteNia.Licensing;

/// <summary>
/// Offline Ed25519 license verification: a license is accepted only when one of the trusted
/// public keys verifies its signature, it is for this product, bound to this computer and not
/// expired.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// The publisher's public keys (hex), any one of which may sign licenses and update
    /// manifests. This build ships with none, so every license is refused.
    /// </summary>
    public static IReadOnlyList<string> TrustedPublicKeysHex { get; } = [];

    /// <summary>Checks an Ed25519 signature; false when it does not hold.</summary>
    public static bool VerifyRaw(byte[] publicKey, byte[] message, byte[] signature)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    readonly Lazy<Dictionary<string, string>> _machine = new(MachineIdentity.Current);

    public LicenseInfo? Current { get; private set; }

    public string MachineCode => MachineIdentity.ComputeCode(_machine.Value);

    public bool IsFeatureEnabled(string featureKey)
        => Current is { IsExpired: false } license && license.Features.Contains(featureKey);

    public Result<LicenseInfo> Validate(string licenseText)
    {
        // A whole armored file or the bare token inside it.
        var token = LicenseFormat.LooksArmored(licenseText) ? LicenseFormat.Unarmor(licenseText) : licenseText.Trim();
        if (token is null)
            return Result.Fail<LicenseInfo>("malformed: the license file is damaged (its END line is missing)");

        var parts = token.Split('.');
        byte[] payload, signature;
        try
        {
            if (parts.Length != 2) throw new FormatException();
            payload = Base64Url.Decode(parts[0]);
            signature = Base64Url.Decode(parts[1]);
        }
        catch (FormatException)
        {
            return Result.Fail<LicenseInfo>("malformed: this is not a GalteNia Pro license");
        }

        if (TrustedPublicKeysHex.Count == 0)
            return Result.Fail<LicenseInfo>("no public key is configured to verify licenses");
        var message = LicenseFormat.SignedMessage(payload);
        if (!TrustedPublicKeysHex.Any(k => VerifyRaw(Convert.FromHexString(k), message, signature)))
            return Result.Fail<LicenseInfo>("the license signature is not valid");

        // Only signed bytes are read from here on.
        LicensePayloadV2? p;
        try { p = System.Text.Json.JsonSerializer.Deserialize<LicensePayloadV2>(payload, LicenseFormat.Json); }
        catch (System.Text.Json.JsonException) { p = null; }
        if (p is null || p.V != 2 || p.Product != LicenseFormat.Product)
            return Result.Fail<LicenseInfo>("malformed: the license is not a GalteNia Pro v2 license");

        // Bound to this computer: the same code, or, with a permanence level, at least MinMatch of
        // its machine signals still in place.
        var here = _machine.Value;
        if (p.MachineCode != MachineIdentity.ComputeCode(here)
            && (p.MinMatch <= 0 || p.Machine.Count(m => here.GetValueOrDefault(m.Key) == m.Value) < p.MinMatch))
            return Result.Fail<LicenseInfo>("machine: the license was issued for another computer");
        var now = DateTimeOffset.UtcNow;
        if (p.IssuedUtc > now.AddDays(1))
            return Result.Fail<LicenseInfo>("clock: the license was issued after this computer's date");
        if (p.ExpiresUtc is { } ends && ends < now)
            return Result.Fail<LicenseInfo>($"the license expired on {ends:yyyy-MM-dd}");

        Current = new LicenseInfo
        {
            LicenseId = p.LicenseId,
            LicensedTo = p.LicensedTo,
            Edition = p.Edition,
            Features = new HashSet<string>(p.Features, StringComparer.OrdinalIgnoreCase),
            IssuedUtc = p.IssuedUtc,
            ExpiresUtc = p.ExpiresUtc,
            IsMachineBound = true,
            MachineCode = p.MachineCode,
            KeyMask = p.KeyMask,
        };
        return Result.Ok(Current);
    }

    public Result<string> CreateActivationRequest(string licenseKey, string appVersion)
    {
        var key = LicenseKey.Normalize(licenseKey);
        if (key is null)
            return Result.Fail<string>("key: not a valid license key");
        return Result.Ok(new ActivationRequest
        {
            LicenseKey = key,
            MachineCode = MachineCode,
            Machine = _machine.Value,
            AppVersion = appVersion,
            ComputerName = Environment.MachineName,
        }.ToFileText());
    }
}
