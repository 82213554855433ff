using GalteNia.Core.Recovery;

namespace GalteNia.Engine;

/// <summary>
/// Marks an artifact as a byte-for-byte duplicate of an earlier one by comparing SHA-256. Real phone
/// libraries are riddled with thousands of identical thumbnails, caches, and reshared media, and
/// flooding the candidate list with them is what makes a recovery unusable. A duplicate is flagged in
/// its metadata rather than dropped, so nothing recovered is ever discarded.
/// </summary>
public static class DuplicateDetector
{
    /// <summary>Metadata key recording where the earliest copy was recovered.</summary>
    public const string Key = "Duplicate of";

    /// <summary>Marks the duplicates among <paramref name="artifacts"/>; returns how many were found.</summary>
    public static int Mark(IEnumerable<RecoveredArtifact> artifacts)
    {
        // Case-insensitive keys, so uppercase and lowercase hex digests of the same bytes count as
        // one hash.
        var seen = new Dictionary<string, RecoveredArtifact>(StringComparer.OrdinalIgnoreCase);
        var duplicates = 0;
        foreach (var artifact in artifacts)
        {
            // Artifacts without a hash are never marked and never become the first copy.
            if (string.IsNullOrEmpty(artifact.Sha256))
            {
                continue;
            }

            // Only the first artifact seen with a hash is kept as the reference; the enumeration
            // order decides which one that is.
            if (seen.TryGetValue(artifact.Sha256, out var first))
            {
                // Falls back to the title when the first copy has no output path.
                artifact.Metadata[Key] = first.OutputPath ?? first.Title;
                duplicates++;
            }
            else
            {
                seen[artifact.Sha256] = artifact;
            }
        }

        return duplicates;
    }
}
