namespace GalteNia.Core.Abstractions;

/// <summary>
/// WifiNetworks is the zero value, so an unset query asks for Wi-Fi networks.
/// </summary>
public enum SystemQuery
{
    WifiNetworks,
    SimProperties,
    Accounts,
    Packages,
    UsageStats,
    CrashLog,
    SystemLog,
    UtcOffset,
    MediaPhotoIds,
    MediaVideoIds,
    MediaPhotoThumbnails,
    MediaVideoThumbnails,
}
