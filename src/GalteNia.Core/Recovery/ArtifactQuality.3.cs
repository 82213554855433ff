using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteNia.Core.Recovery;

/// <summary>
/// Coarse trust bucket for a recovered artifact — UI-friendly view over IntegrityScore.
/// An investigator should only rely on "Verified"/"Reconstructed" without checking the
/// hash manifest; the others are flagged for manual review.
/// </summary>
public enum ArtifactQuality
{
    Verified,       // byte-for-byte / strict cryptographic+structural validation
    Recovered,      // verified content of a carved/deleted file
    Reconstructed,  // format-validated, high confidence
    Partial,        // subset of records recovered (e.g. only complete rows)
    Damaged,        // CRC/parse failure — flagged; bytes may be partial
    Unverified,      // extracted, not verified — flagged for manual review
    NotCopied,      // shown from storage notes/index; not extracted yet
}

public static class ArtifactQualityExtensions
{
    public static ArtifactQuality Quality(this RecoveredArtifact a)
    {
        if (a.IsPendingCopy && a.Method != RecoveryMethod.FileIndex &&
            a.Integrity.Level == IntegrityLevel.Unknown)
            return ArtifactQuality.NotCopied;

        bool labelDeletedAsRecovered = (a.WasDeleted
                                        && a.Source != ArtifactSource.RecycleBin
                                        && a.Method != RecoveryMethod.CacheRecord)
                                       || a.Source == ArtifactSource.CarvedFile;

        return a.Integrity.Level switch
        {
            IntegrityLevel.Verified => labelDeletedAsRecovered
                ? ArtifactQuality.Recovered      // verified content of a carved/deleted file = itself "recovered"
                : ArtifactQuality.Verified,
            IntegrityLevel.Good => ArtifactQuality.Reconstructed,
            IntegrityLevel.Partial => ArtifactQuality.Partial,
            IntegrityLevel.Corrupt => ArtifactQuality.Damaged,
            _ => ArtifactQuality.Unverified,
        };
    }

    public static string Label(this ArtifactQuality q) => q switch
    {
        ArtifactQuality.Verified => "Verified",
        ArtifactQuality.Recovered => "Recovered",
        ArtifactQuality.Reconstructed => "Reconstructed",
        ArtifactQuality.Partial => "Partial",
        ArtifactQuality.Damaged => "Damaged",
        ArtifactQuality.NotCopied => "Not Copied Yet",
        _ => "Unchecked",
    };
}
