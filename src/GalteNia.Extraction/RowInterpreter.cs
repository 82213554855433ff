using System.Globalization;
using System.Text;

namespace GalteNia.Extraction;

/// <summary>
/// What a row says, from the shape alone: which column held a real sentence and which held an
/// epoch integer, rather than a route per application that happens to write that schema. For
/// "read the data but (where possible) RECOVER SPECIFIC THINGS" - WhatsApp wrote one schema,
/// Android Messages writes another, Signal a third, and all three were recoverable as the same
/// thing: a row with a column of text and a row with a column of time.
/// </summary>
public static partial class RowInterpreter
{
    public static DateTimeOffset? Timestamp(IReadOnlyList<string>? columns, IReadOnlyList<object?> values, ColumnMap? map)
    {
        // With no column names or no mapped time column, there is nothing to locate a time by.
        if (columns is null || map?.Time is null) return null;
        var i = IndexOf(columns, map.Time);
        // A mapped column missing from this row, or beyond the values it carries, gives null
        // instead of an index error.
        return i < 0 || i >= values.Count ? null : Decode(values[i], map.Epoch);
    }

    /// <summary>An epoch value far outside any plausible range is a coincidence, not a date.</summary>
    private static DateTimeOffset? Plausible(DateTimeOffset t) =>
        t >= Earliest && t <= DateTimeOffset.UtcNow.AddDays(1) ? t : null;


    /// <summary>
    /// One line that says what the row is, bounded for card layout. Named columns win - a row that
    /// calls one of its columns "body" means it - and failing that the first few text values in
    /// the row, joined, which is what "what the table holds" looks like from the outside.
    /// </summary>
    public static string Preview(IReadOnlyList<string>? columns, IReadOnlyList<object?> values, ColumnMap? map)
    {
        // Body candidates are tried in map order, and the first non-blank string wins, even if a
        // later one is longer.
        if (columns is not null && map is not null)
            foreach (var candidate in map.Body)
            {
                var i = IndexOf(columns, candidate);
                // Only string values qualify; a number or blob in a body column is skipped.
                if (i >= 0 && i < values.Count && values[i] is string s && !string.IsNullOrWhiteSpace(s))
                    return Trim(s);
            }

        // Without a map the text values usually carry the body and the rest are ids and a subject.
        var texts = values.OfType<string>().Where(v => v.Trim().Length > 1).Take(6).ToList();
        // With no usable text, the first six values of any type are shown, nulls as ∅ and blobs by
        // their byte count, so the line is never empty for a non-empty row.
        return texts.Count > 0 ? Trim(string.Join(" · ", texts)) : string.Join(" | ", values.Select(v => v switch
        {
            null => "∅",
            byte[] b => $"<{b.Length}B>",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        }).Take(6));
    }

    /// <summary>
    /// Whether a row holds a stretch of language rather than binary that happens to be text. The
    /// test is deliberately loose: a real preview has several letters among its text, and a
    /// rendered icon or protobuf blob does not - so the line a row came to carry includes this
    /// test rather than repeating it. Used to choose among columns, not to discard the row.
    /// </summary>
    public static bool HasReadableText(IReadOnlyList<object?> values)
    {
        foreach (var value in values)
        {
            if (value is not string s) continue;
            var letters = 0;
            var sensible = 0;
            var total = 0;
            // Trimmed first, so surrounding whitespace does not count toward the total.
            foreach (var rune in s.Trim().EnumerateRunes())
            {
                total++;
                if (Rune.IsLetterOrDigit(rune)) letters++;
                // Replacement characters and private-use runes mark text decoded from binary.
                if (!Rune.IsControl(rune) && rune.Value != 0xFFFD && Rune.GetUnicodeCategory(rune) != UnicodeCategory.PrivateUse) sensible++;
            }
            // Example: 20 runes need at least 18 sensible and at least three letters or digits.
            // Any one qualifying value is enough.
            if (letters >= 3 && sensible >= total * 0.9) return true;
        }
        return false;
    }

    /// <summary>
    /// Column names match case-insensitively, and the first match wins when a name repeats.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> columns, string name)
    {
        for (var i = 0; i < columns.Count; i++)
            if (string.Equals(columns[i], name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>Upper bound for a preview line - a card wants one line of it.</summary>
    private static string Trim(string s) => s.Length <= 240 ? s : s[..240] + "…";

    private static readonly DateTimeOffset Earliest = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset AppleEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset WebKitEpoch = new(1601, 1, 1, 0, 0, 0, TimeSpan.Zero);
}
