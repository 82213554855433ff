namespace GalteNia.Core.Abstractions;

/// <summary>
/// Recovered is the zero value, so an unset reach reads as recovered.
/// </summary>
public enum ArchiveReach
{
    Recovered,
    Withheld,
    OnDevice,
}
