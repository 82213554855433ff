namespace GalteNia.App.Localization;

/// <summary>
/// Title-cases an untranslated English <see cref="Loc.Label"/>.
///
/// <para>Every word that starts with a lower-case letter is capitalised, hyphen parts included,
/// except articles, coordinating conjunctions and short prepositions when they fall mid-label.
/// The first and last words are always capitalised. A word that already has an inner capital
/// ("iOS") is left alone.</para>
///
/// <para>Text that looks like a sentence — ending in . ! ? or : (but not "..."), containing
/// ". ", or holding eight or more spaces — is returned unchanged.</para>
/// </summary>
public static class TitleCase
{
    /// <summary>Articles, conjunctions and short prepositions, kept lower-case mid-label.</summary>
    private static readonly HashSet<string> Minor = new(StringComparer.Ordinal)
    {
        "a", "an", "the",
        "and", "but", "or", "nor", "for", "so", "yet", "as",
        "at", "by", "in", "of", "on", "to", "up", "via", "vs", "per", "from", "with", "into", "onto", "over", "off",
    };

    public static string Apply(string s)
    {
        // Whitespace-only and sentence-like text pass through untouched, so only short label text
        // is rewritten.
        if (string.IsNullOrWhiteSpace(s) || LooksLikeSentence(s))
        {
            return s;
        }

        // Splitting on single spaces keeps empty entries for repeated spaces, so the join restores
        // the original spacing.
        var words = s.Split(' ');
        // The last non-empty word counts as last, so trailing spaces do not stop the final word
        // being capitalised.
        var last = Array.FindLastIndex(words, w => w.Length > 0);
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            var lead = 0;
            // Leading punctuation such as "(" or a quote is skipped so the first letter decides
            // the casing.
            while (lead < w.Length && !char.IsLetter(w[lead]))
            {
                lead++;
            }

            if (lead == w.Length || !char.IsLower(w[lead]))
            {
                continue;
            }

            // An inner capital already present ("iOS") marks casing the author meant.
            var tail = w[lead..];
            if (HasInnerCapital(tail))
            {
                continue;
            }

            // First, last and all non-minor words are capitalised, each hyphen part on its own.
            if (i == 0 || i == last || !Minor.Contains(tail.TrimEnd(')', ',', '.', ':', ';', '…')))
            {
                words[i] = w[..lead] + string.Join('-', tail.Split('-').Select(Cap));
            }
        }

        return string.Join(' ', words);
    }

    private static string Cap(string part) => part is { Length: > 0 } && char.IsLower(part[0])
        ? char.ToUpperInvariant(part[0]) + part[1..]
        : part;

    private static bool HasInnerCapital(string w) => w.Skip(1).Any(char.IsUpper);

    private static bool LooksLikeSentence(string s)
    {
        var text = s.TrimEnd();
        var ends = text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') || text.EndsWith(':');
        // A trailing "..." marks a label such as "Open..." rather than a sentence; eight spaces
        // mean nine or more words.
        return ends ? !text.EndsWith("...", StringComparison.Ordinal) : text.Contains(". ") || text.Count(c => c == ' ') >= 8;
    }
}
