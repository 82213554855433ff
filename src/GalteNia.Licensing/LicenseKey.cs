namespace GalteNia.Licensing;

/// <summary>
/// The license key from the purchase e-mail: "MRP-" and twenty characters in four groups of
/// five, drawn from letters and digits without O, I, 0 and 1.
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "MRP-";

    /// <summary>The characters a key is written in (also used for machine codes).</summary>
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// The key in its one canonical spelling (upper case, grouped), or null when the text is not
    /// a key. Case, spaces and the placement of dashes do not matter.
    /// </summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var compact = string.Concat(text.Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();
        if (!compact.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var body = compact[Prefix.Length..].Replace("-", "", StringComparison.Ordinal);
        if (body.Length != 20 || !body.All(Alphabet.Contains)) return null;
        return Prefix + Group(body);
    }

    /// <summary>Groups of five joined by dashes.</summary>
    internal static string Group(string text)
        => string.Join('-', text.Chunk(5).Select(c => new string(c)));
}
