/*
 * Enumerates evidence image formats, including recognized but unsupported variants.
 */
namespace GalteNia.Engine.Images;

public enum EvidenceImageFormat
{
    Unknown,
    Raw,
    SplitRaw,
    Ewf,
    Ewf2Unsupported,
    LogicalEvidenceUnsupported,
}
