namespace GalteNia.Core.Abstractions;

/// <summary>
/// Captured is the zero value, so an unset reach reads as captured.
/// </summary>
public enum ArchiveReach
{
    Captured,
    NeedsRootOrKey,
    Unreadable,
}
