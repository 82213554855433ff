namespace GalteNia.Core.Recovery;

/// <summary>
/// What the copy step established about the bytes it wrote for a copied item.
/// </summary>
public enum ArtifactQuality
{
    /// <summary>Bytes hashed and verified against the device.</summary>
    Verified,
    /// <summary>Reconstructed from native structure and hashed, with nothing on the device to verify against.</summary>
    Reconstructed,
    /// <summary>The file exists but is not known to be whole.</summary>
    Partial,
    /// <summary>Hash verification failed — the bytes on disk do not match the device.</summary>
    Damaged,
    /// <summary>No copy was made.</summary>
    NotCopied,
    /// <summary>Bytes on disk, with nothing to compare them against.</summary>
    Unchecked,
}
