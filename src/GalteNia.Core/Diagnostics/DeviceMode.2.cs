namespace GalteNia.Core.Diagnostics;

/// <summary>Device states outside ordinary OS-level ADB or iTunes enumeration.</summary>
public enum DeviceMode
{
    /// <summary>
    /// Unknown is the default value.
    /// </summary>
    Unknown,
    MtkBrom,
    MtkPreloader,
    QualcommEdl,
    SamsungDownload,
    LgDownload,
    SpreadtrumDownload,
    AndroidFastboot,
    AppleRecovery,
    AppleDfu,
}
