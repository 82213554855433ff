using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace GalteNia.Licensing;

/// <summary>
/// The publisher's side of the signature: signs with the private seed, which never ships with
/// the application.
/// </summary>
public static class LicenseIssuer
{
    /// <summary>Ed25519 signature of <paramref name="message"/> with the 32-byte seed.</summary>
    public static byte[] SignRaw(byte[] privateSeed, byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateSeed, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }
}
