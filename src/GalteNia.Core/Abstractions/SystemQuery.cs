/*
 * Names the queries ISystemRecordSource.QueryAsync accepts; each is answered as text.
 */
namespace GalteNia.Core.Abstractions;

public enum SystemQuery
{
    WifiNetworks,
    SimCards,
    Accounts,
    InstalledPackages,
    UsageStats,
    CrashLog,
    SystemLog,
    UtcOffset,
    MediaPhotoIds,
    MediaVideoIds,
    MediaPhotoThumbnails,
    MediaVideoThumbnails,
}
