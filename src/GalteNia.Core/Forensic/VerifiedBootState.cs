/*
 * Unknown is the zero value, so an unset state reads as Unknown.
 */
namespace GalteNia.Core.Forensic;

public enum VerifiedBootState
{
    Unknown,
    Present,
    Absent,
}
