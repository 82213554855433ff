namespace GalteNia.Core;

/// <summary>Device-control access level. Every tier is read-only toward user data.</summary>
public enum AccessLevel
{
    None = 0,
    MediaTransfer = 1, // iOS pairing / Android MTP+PTP only
    Debug = 2, // Android USB debugging, non-root shell
    Trusted = 3, // trusted + paired, no jailbreak
    AdbRoot = 4, // su, full filesystem via shell
    FileSystem = 5, // root over SSH
}

public enum MobilePlatform
{
    Unknown = 0,
    Android,
    Ios,
    IPad,

    /// <summary>USB Mass Storage: a read-only iTunes/Finder backup volume, not a phone.</summary>
    Storage,

    /// <summary>Not a device at all — an offline evidence source (BFU/AFU archive, dump folder) opened for recovery.</summary>
    Imported,
    BlackBerry10,
    Camera,
    Mtp,
    Other
}

public enum ConnectionState
{
    Disconnected = 0,
    Detected,
    NeedsAuthorization, // "trust this computer" not yet accepted
    Recovery,
    Bootloader, // Android only
    Connected,
}

public enum ArtifactType
{
    Unknown = 0,
    Message,
    Contact,
    CallLog,
    Photo,
    Video,
    Audio,
    Document,
    ApplicationData,
    Email,
    CalendarEvent,
    Location,
    Url,
    Archive,
    UnknownBinary,
    Note,
    DeviceSystemInfo,
    MessengerChat, // a reconstructed conversation: its messages grouped into one thread
}

public enum RecoveryMethod
{
    Unknown = 0,
    DirectCopy,
    UserExport, // iTunes/Finder/adb backup parsing
    RelationalParse,
    FreelistCarve,
    WalRecovery,
    SqliteUnallocatedCarve,
    CarvedContent,
    FileIndex, // parsing metadata/index files (e.g. WhatsApp manifest, iOS Manifest.db)
    CacheRecord,
    FileSystemRecord,
    JournalRecovery
}

public enum IntegrityLevel
{
    Unknown = 0,
    Corrupt,
    Partial,
    Good,
    Verified,
}

/// <summary>
/// Each mode includes everything in the modes before it.
/// </summary>
public enum ScanMode
{
    Quick = 0, // live filesystem + recently deleted index only
    Deep, // + backup parsing, SQLite WAL/freelist, file-signature carving
    Raw, // + aggressive unallocated-space carving (slow, last resort)
}

/// <summary>
/// Where the artifact was found, separate from RecoveryMethod, which is how it was recovered.
/// </summary>
public enum ArtifactSource
{
    Unknown = 0,
    LiveFilesystem,
    CommandLine,
    SdCardData,
    AppDatabase,
    SqliteDeletedRow,
    CarvedFile,
    VendorBackup,
    RecycleBin
}
