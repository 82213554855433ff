namespace GalteNia.Core.Recovery;

/// <summary>
/// How <see cref="RecoveredArtifact.ContentLocator"/> is interpreted when the item's
/// content is read.
/// </summary>
public enum ContentLocatorKind
{
    /// <summary>
    /// DeviceFile is the zero value, so an unset kind reads as a whole device file, not a range.
    /// </summary>
    DeviceFile,       // the whole file at a device path
    DeviceContainedFile,  // a byte range out of one device file
    HostFileRange,    // a byte range out of a local file
    BackupEntry,      // a member within a backup
    ArchiveEntry,     // a member of an archive
}
