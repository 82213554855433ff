/*
 * Quick is the zero value, so an unset mode reads as Quick.
 */
namespace GalteNia.Core;

public enum ScanMode
{
    Quick,
    Deep,
    Exhaustive,
}
