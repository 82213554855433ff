namespace GalteNia.Core.Recovery;

/// <summary>
/// State of a file entry read from a filesystem image.
/// </summary>
public enum VolumeFileState
{
    /// <summary>Still reachable from the live tree.</summary>
    Allocated,
    /// <summary>Removed, but the data-block chain is still kept.</summary>
    DeletedChainKept,
    /// <summary>Removed; the content is assumed to be stored contiguously.</summary>
    DeletedContiguous,
    /// <summary>Removed after the data had been overwritten.</summary>
    DeletedOverwritten,
    /// <summary>Removed with no content left; only the name survives.</summary>
    DeletedNoContent,
}
