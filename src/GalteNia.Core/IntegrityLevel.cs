/*
 * Unknown is the zero value; the other members run from Corrupt to Verified.
 */
namespace GalteNia.Core;

public enum IntegrityLevel
{
    Unknown,
    Corrupt,
    Partial,
    Good,
    Verified,
}
