using System.Text;
using System.Text.Json.Serialization;

namespace GalteNia.Licensing;

/// <summary>
/// The license file format: ASCII armor around a signed token.
///
/// The token is <c>base64url(payload json)</c> + "." + <c>base64url(signature
/// over SignatureContext + payload json)</c>. Armor exists so a user can email
/// or copy the file into the app: it wraps the token at 64 columns between
/// BEGIN/END lines with descriptive comments. The comments are never trusted
/// (they live outside the signature) — only the signed payload inside is.
///
/// Payload fields (v2): {v,product,edition,features,licensedTo,email,licenseId,
/// issuedUtc,expiresUtc,keyHash,machineCode,machine,minMatch,keyMask}
/// </summary>
public static class LicenseFormat
{
    public const string Product = "GalteNiaPro";
    public const string FileExtension = ".lic";
    public const string Begin = "-----BEGIN GALTENIA PRO LICENSE-----";
    public const string End = "-----END GALTENIA PRO LICENSE-----";

    /// <summary>Domain separation for the v2 signature (distinct from updates).</summary>
    internal static readonly byte[] SignatureContext = "GalteNiaPro/license/v2\n"u8.ToArray();

    /// <summary>
    /// Null properties are left out when writing, so optional fields such as Email add no bytes to
    /// signed payloads or checksums.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>JSON as written into files: indented so it is readable at a
    /// glance. Reading is unaffected, and a request's checksum is always taken
    /// over the compact form.</summary>
    internal static readonly System.Text.Json.JsonSerializerOptions JsonIndented = new(Json)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Only the BEGIN line is checked; Unarmor is what requires END to follow it.
    /// </summary>
    public static bool LooksArmored(string text) => text.Contains(Begin, StringComparison.Ordinal);

    /// <summary>The bytes that are actually signed: context || payload-json-utf8.</summary>
    internal static byte[] SignedMessage(byte[] payload)
    {
        var message = new byte[SignatureContext.Length + payload.Length];
        Buffer.BlockCopy(SignatureContext, 0, message, 0, SignatureContext.Length);
        Buffer.BlockCopy(payload, 0, message, SignatureContext.Length, payload.Length);
        return message;
    }

    public static string Armor(string token, LicensePayloadV2 p)
    {
        var sb = new StringBuilder();
        // These comment lines sit outside BEGIN/END. Unarmor skips them and they are not signed;
        // OneLine keeps a name containing a newline from splitting a line.
        sb.Append("# GalteNia Pro license — keep this file. It works only on the computer it was issued for.\n");
        sb.Append("# Licensed to: ").Append(OneLine(p.LicensedTo)).Append('\n');
        sb.Append("# Edition: ").Append(OneLine(p.Edition)).Append(" · License ID: ").Append(OneLine(p.LicenseId)).Append('\n');
        sb.Append("# Valid until: ")
          .Append(p.ExpiresUtc?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "no end date")
          .Append('\n');
        sb.Append(Begin).Append('\n');
        // The token is cut into lines of at most 64 characters, e.g. a 150-character token gives
        // 64 + 64 + 22.
        for (var i = 0; i < token.Length; i += 64)
            sb.Append(token, i, Math.Min(64, token.Length - i)).Append('\n');
        sb.Append(End).Append('\n');
        return sb.ToString();
    }

    /// <summary>Pulls the token out of an armored file; null if the armor is absent.</summary>
    public static string? Unarmor(string text)
    {
        var start = text.IndexOf(Begin, StringComparison.Ordinal);
        var finish = text.IndexOf(End, StringComparison.Ordinal);
        // A file with END missing or placed before BEGIN gives null instead of a fragment.
        if (start < 0 || finish < start) return null;
        var inner = text[(start + Begin.Length)..finish];
        var sb = new StringBuilder(inner.Length);
        foreach (var c in inner)
            if (!char.IsWhiteSpace(c)) sb.Append(c);
        return sb.ToString();
    }

    static string OneLine(string s) => s.ReplaceLineEndings(" ").Trim();
}
