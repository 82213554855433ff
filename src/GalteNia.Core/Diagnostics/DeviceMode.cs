namespace GalteNia.Core.Diagnostics;

// low-level modes a device can be found in besides its normal USB mode
public enum DeviceMode
{
    /// <summary>
    /// Unknown is the zero value, so an unset mode never names a specific low-level mode.
    /// </summary>
    Unknown,
    MtkBrom,            // MediaTek boot ROM
    MtkPreloader,       // MediaTek preloader
    QualcommEdl,        // Qualcomm emergency download
    SamsungDownload,    // Samsung download mode
    LgDownload,         // LG download mode
    SpreadtrumDownload, // Spreadtrum download mode
    AndroidFastboot,    // Android bootloader
    AppleRecovery,      // iOS recovery mode
    AppleDfu,           // iOS DFU mode
}
