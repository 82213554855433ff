namespace GalteNia.Core.Devices;

// the kind of backup, image or report an imported source was read from
public enum ImportedSourceKind
{
    /// <summary>
    /// IosBackup is the zero value, so an unset kind reads as an iOS backup.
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
    Unknown,
}
