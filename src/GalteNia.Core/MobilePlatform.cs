/*
 * Unknown is the zero value, so an unset platform reads as Unknown.
 */
namespace GalteNia.Core;

public enum MobilePlatform
{
    Unknown,
    Android,
    iOS,
    iPadOS,
    MassStorage,
    Imported,
}
