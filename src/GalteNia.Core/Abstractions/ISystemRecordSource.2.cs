using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>Runs one of the catalogued system read operations.</summary>
public interface ISystemRecordSource
{
    /// <summary>
    /// Only queries from the SystemQuery catalogue can be run, and each one returns its output as a
    /// single string.
    /// </summary>
    Task<Result<string>> QueryAsync(SystemQuery query, CancellationToken ct = default);
}

/// <summary>
/// A fixed catalogue of read operations on system databases and settings.
/// </summary>
public enum SystemQuery
{
    /// <summary>WiFi networks &amp; passwords.</summary>
    WifiNetworks,
    /// <summary>SIM operator + phone-number properties.</summary>
    SimProperties,
    /// <summary>The accounts table.</summary>
    Accounts,
    /// <summary>The installed packages.</summary>
    Packages,
    /// <summary>The usage statistics.</summary>
    UsageStats,
    /// <summary>The crash logs.</summary>
    CrashLog,
    /// <summary>The system log.</summary>
    SystemLog,
    /// <summary>The device's own civil time + UTC offset.</summary>
    UtcOffset,
    /// <summary>The MediaStore photo row IDs.</summary>
    MediaPhotoIds,
    /// <summary>The MediaStore video row IDs.</summary>
    MediaVideoIds,
    /// <summary>The image thumbnails.</summary>
    MediaPhotoThumbnails,
    /// <summary>The video thumbnails.</summary>
    MediaVideoThumbnails,
}
