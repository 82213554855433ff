/*
 * None is the zero value, so an unset unit reads as None.
 */
namespace GalteNia.Core.Recovery;

public enum WorkUnit
{
    None,
    Files,
    Bytes,
}
