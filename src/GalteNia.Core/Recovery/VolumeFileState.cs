namespace GalteNia.Core.Recovery;

/// <summary>
/// The state of a file found in a volume — whether it is allocated, and for a deleted one
/// how much of its content is still there.
/// </summary>
public enum VolumeFileState
{
    /// <summary>
    /// Intact is the zero value, so an unset state reads as a live file.
    /// </summary>
    Intact,
    Recoverable,
    ClusterRelationshipInvalid,
    Overwritten,
    OnlyNameLeft,
}
