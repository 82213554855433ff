namespace GalteNia.Core.Recovery;

/// <summary>
/// Says where an item's content comes from; the range kinds point at only part of a file.
/// </summary>
public enum ContentLocatorKind
{
    /// <summary>A whole recoverable file on the device.</summary>
    DeviceFile,
    /// <summary>A byte RANGE of a recoverable file on the device.</summary>
    DeviceFileRange,
    /// <summary>A byte RANGE of a file already present on the host.</summary>
    HostFileRange,
    /// <summary>A member of a backup directory.</summary>
    BackupEntry,
    /// <summary>A member of an archive.</summary>
    ArchiveEntry,
}
