/*
 * Title-cases short English labels word by word: Apply returns blank or sentence-like input
 * unchanged, otherwise capitalizes each word that starts lowercase (every hyphen part too) and
 * lowercases listed minor words unless they come first or last.
 */
namespace GalteNia.App.Localization;

/// <summary>
/// Backstop for Label casing: capitalizes the principal words of an English
/// label, leaving minor words and inner-capital tokens (iPhone, eBooks)
/// alone.
/// </summary>
public static class TitleCase
{
    /// <summary>
    /// Matched against the lowercased word with trailing punctuation trimmed, so "of," still counts
    /// as minor.
    /// </summary>
    private static readonly HashSet<string> Minor = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "and", "but", "or", "nor", "for", "so", "yet",
        "as", "at", "by", "in", "of", "on", "to", "up", "via", "vs", "per",
        "from", "with", "into", "onto", "over", "off"
    };

    public static string Apply(string s)
    {
        if (string.IsNullOrWhiteSpace(s) || LooksLikeSentence(s)) return s;
        var words = s.Split(' ');
        // Doubled or trailing spaces leave empty entries, so "last" is the last non-empty word and
        // a trailing space cannot rob the final word of its capital.
        var last = Array.FindLastIndex(words, w => w.Length > 0);
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            // Leading non-letters such as "(" stay as a prefix; a word without letters is left
            // alone.
            var lead = 0;
            while (lead < w.Length && !char.IsLetter(w[lead])) lead++;
            if (lead == w.Length) continue;
            var head = w[lead..];
            if (HasInnerCapital(head)) continue; // iPhone, eBooks, IDs
            // Example: "back up to the phone" becomes "Back up to the Phone", since "up", "to" and
            // "the" sit in middle positions and "phone" is last.
            if (i != 0 && i != last
                && Minor.Contains(head.TrimEnd(')', ',', '.', ':', ';', '…').ToLowerInvariant()))
                words[i] = w[..lead] + char.ToLowerInvariant(head[0]) + head[1..];
            else if (char.IsLower(head[0]))
                words[i] = w[..lead] + string.Join('-',
                    head.Split('-').Select(Cap));
        }
        return string.Join(' ', words);
    }

    /// <summary>
    /// Only an initial lowercase letter changes, so "sign-in" becomes "Sign-In" and an empty part
    /// stays empty.
    /// </summary>
    private static string Cap(string part) =>
        part.Length > 0 && char.IsLower(part[0])
            ? char.ToUpperInvariant(part[0]) + part[1..] : part;

    private static bool HasInnerCapital(string w) => w.Skip(1).Any(char.IsUpper);

    /// <summary>Full sentences pass through untouched (capitalizing them would ruin them).</summary>
    private static bool LooksLikeSentence(string s)
    {
        var t = s.TrimEnd();
        // A three-dot ellipsis does not end a sentence, so "Loading..." is still title-cased while
        // "Save." is returned as is.
        if (t.EndsWith('.') || t.EndsWith('!') || t.EndsWith('?') || t.EndsWith(':'))
            return !t.EndsWith("...", StringComparison.Ordinal);
        // Otherwise an inner ". " or eight or more spaces marks the text as prose.
        return t.Contains(". ", StringComparison.Ordinal) || t.Count(c => c == ' ') >= 8;
    }

}
