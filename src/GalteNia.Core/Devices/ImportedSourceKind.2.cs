namespace GalteNia.Core.Devices;

/// <summary>Known evidence formats that may be imported as a source.</summary>
public enum ImportedSourceKind
{
    /// <summary>
    /// Imported evidence kinds, covering device backups, disk images and folders, and reports from
    /// other tools.
    /// </summary>
    IosBackup,
    AndroidBackup,
    GoogleTakeout,
    LegacyPhoneBackup,
    BlackBerryBackup,
    DiskImage,
    Folder,
    FileSystemDump,
    CellebriteReport,
    WhatsAppBackup,
    XryContainer,
    XryReport,
    OxygenReport,
    MobileditReport,
    AxiomReport,
    BlackBerry10Backup,
}
