namespace GalteNia.Devices.Adb;

/// <summary>A developer/USB setting on the phone.</summary>
public enum DevSetting
{
    /// <summary>Master switch — Developer options.</summary>
    DeveloperOptions,
    /// <summary>USB debugging / the ADB bridge.</summary>
    UsbDebugging,
    /// <summary>"Stay awake" so the screen does not sleep while connected.</summary>
    StayAwake,
    /// <summary>Verify apps over USB.</summary>
    VerifyAppsOverUsb,
    /// <summary>"Default USB configuration" — the main USB mode.</summary>
    UsbMode
}

/// <summary>
/// Ok means the setting is already as needed, and Recommended means a change is advised; the
/// members carry no ordering.
/// </summary>
public enum DevSettingState { Ok, Recommended, NotApplicable, Unknown }
