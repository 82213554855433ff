namespace GalteNia.Devices.Adb;

/// <summary>
/// One live sample of phone state: storage totals and battery. Every value
/// the phone could not answer for is null.
/// </summary>
public sealed record LiveStats(long? TotalBytes, long? FreeBytes, int? BatteryPercent, bool? Charging, string BatteryText);

/// <summary>
/// A DNS-SD service a device is advertising (for example adb's
/// "_adb._tcp"). The endpoint is the host:port to connect to.
/// </summary>
public sealed record MdnsService(string Name, string Type, string Endpoint);
