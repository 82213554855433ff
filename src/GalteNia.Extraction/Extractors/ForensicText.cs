using System.Globalization;
using System.Text.RegularExpressions;

namespace GalteNia.Extraction.Extractors;

/// <summary>Heuristic field validation shared by every carver. A match is only useful if it
/// looks like the thing it claims to be — anchoring alone produces mostly noise.</summary>
internal static class ForensicText
{
    private static readonly Regex PhoneRx = new(@"^[+(]?\d[\d\s()./-]{4,18}\d$",
        RegexOptions.Compiled);
    private static readonly Regex EmailRx = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$",
        RegexOptions.Compiled);

    public static bool IsPhone(string s)
    {
        if (!PhoneRx.IsMatch(s)) return false;
        // The regex alone accepts separators freely, so a digit count of 6 to 15 rejects short
        // codes and overlong numeric runs.
        int digits = s.Count(char.IsDigit);
        return digits is >= 6 and <= 15;
    }

    /// <summary>
    /// 254 is the usual total address limit; the regex puts no bound on length.
    /// </summary>
    public static bool IsEmail(string s) => EmailRx.IsMatch(s) && s.Length <= 254;

    /// <summary>Parses a timestamp carved from SQLite: ISO-8601 text or epoch
    /// seconds *or* milliseconds. Only plausibly-dated values are returned — a random integer
    /// must not masquerade as a message date.</summary>
    public static DateTimeOffset? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();

        // AssumeUniversal makes zone-less text UTC; text that fails Plausible falls through to the
        // integer checks rather than returning null.
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var d) && Plausible(d)) return d;

        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
        {
            // Millisecond range is tested first; the two ranges cannot overlap (the ms floor
            // exceeds the seconds ceiling), so order only affects speed, not which reading wins.
            if (n is >= 946684800000 and <= 2145916800000)   // 2000..2038 in ms
            {
                var t = DateTimeOffset.FromUnixTimeMilliseconds(n);
                if (Plausible(t)) return t;
            }
            if (n is >= 946684800 and <= 2145916800)         // 2000..2038 in s
            {
                var t = DateTimeOffset.FromUnixTimeSeconds(n);
                if (Plausible(t)) return t;
            }
        }
        return null;
    }

    private static bool Plausible(DateTimeOffset t) => t.Year is >= 2000 and <= 2038;
}
