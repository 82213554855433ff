namespace GalteNia.Core.Forensic;

/// <summary>
/// Whether the image carries a vbmeta signing descriptor at all — a presence check, NOT a verification
/// of the signature.
/// </summary>
public enum VerifiedBootState
{
    /// <summary>
    /// Unknown is the default value and is distinct from Absent.
    /// </summary>
    Unknown,
    Present,
    Absent,
}
