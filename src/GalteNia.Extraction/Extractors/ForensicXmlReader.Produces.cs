using GalteNia.Core;

namespace GalteNia.Extraction.Extractors;

internal static partial class ForensicXmlReader
{
    /// <summary>Every record type a keyword stem can name: what an XML export can yield.</summary>
    public static IReadOnlyCollection<ArtifactType> Produces => Keywords.Select(k => k.Type).Distinct().ToArray();

    /// <summary>
    /// True when a value only names a record kind ("Call", "SMS", "Calls") rather than saying
    /// something of its own, such as a direction.
    /// </summary>
    private static bool IsCategoryWord(string word)
    {
        var w = new string(word.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        return Keywords.Any(k => w == k.Stem || w == k.Stem + "s");
    }
}
