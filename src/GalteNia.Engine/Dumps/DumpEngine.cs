/*
 * Enumerations naming a dump's container kind and its mobile platform.
 */
namespace GalteNia.Engine.Dumps;

public enum DumpContainerKind
{
    Folder,
    Zip,
    Tar,
    CompressedTar,
    DiskImage,
}

public enum DumpPlatform
{
    Unknown,
    Android,
    Ios,
}
