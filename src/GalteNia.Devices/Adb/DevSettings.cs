namespace GalteNia.Devices.Adb;

/// <summary>A setting GalteNia needs its owner to flip on the USB-for-data path.</summary>
public enum DevSetting { DeveloperOptions, UsbDebugging, StayAwake, VerifyAppsOverUsb, UsbMode }

/// <summary>Readback of a <see cref="DevSetting"/>.</summary>
public enum DevSettingState { Ok, Recommended, NotApplicable, Unknown }
