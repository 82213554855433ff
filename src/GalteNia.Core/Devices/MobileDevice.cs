namespace GalteNia.Core.Devices;

/// <summary>
/// One open source shown in the device sidebar: a connected phone, a tablet, or a backup / export
/// folder imported as one.
/// </summary>
public sealed class MobileDevice
{
    /// <summary>
    /// Stable across detections (a serial number, never a volatile COM-port name).
    /// </summary>
    public required string DeviceId { get; init; }

    /// <summary>
    /// Sources imported through ImportedSourceDetector set this to Imported.
    /// </summary>
    public MobilePlatform Platform { get; set; }
    public ConnectionState ConnectionState { get; set; } = ConnectionState.Detected;
    public AccessLevel AccessLevel { get; set; }
    /// <summary>
    /// Settable, but object initialisers fill the existing instance, as ToDevice does with its
    /// Notes.
    /// </summary>
    public DeviceCapabilities Capabilities { get; set; } = new();

    /// <summary>
    /// For an imported source this holds the full path, which makes it stable across detections.
    /// </summary>
    public string? SerialNumber { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? ModelCode { get; set; }
    public string? Chipset { get; set; }
    public string? OsVersion { get; set; }
    public string? BuildNumber { get; set; }
    public string? Imei { get; set; }
    public string? UsbVendorId { get; set; }
    public string? UsbProductId { get; set; }
    /// <summary>Why a phone seen only on the USB bus is not reachable over adb; None for every other device.</summary>
    public UsbOnlyReason UsbOnly { get; set; }
    /// <summary>The driver package (.inf) that holds such a phone, when one does.</summary>
    public string? UsbBadDriverInf { get; set; }
    public long? TotalStorageBytes { get; set; }
    public long? FreeStorageBytes { get; set; }
    public bool HasRemovableSdCard { get; set; }

    /// <summary>
    /// Shell path of the phone in the Windows MTP bridge (Shell.Application 'Computer' namespace).
    /// </summary>
    public string? MtpShellPath { get; set; }

    /// <summary>
    /// The kind of backup/export folder this source was imported from; null for connected devices.
    /// </summary>
    public ImportedSourceKind? ImportedKind { get; set; }

    /// <summary>
    /// Folder or image file path of an imported source, null for a connected device.
    /// </summary>
    public string? ImportedPath { get; set; }

    /// <summary>
    /// Object initialisers add to this list rather than replacing it.
    /// </summary>
    public List<DeviceDetail> Details { get; set; } = [];

    /// <summary>
    /// When this device was first detected.
    /// </summary>
    public DateTimeOffset FirstSeenUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Unlike FirstSeenUtc, this can be changed after the device is created.
    /// </summary>
    public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;

    public string DisplayName
    {
        get
        {
            // Many platforms report the full market name ("Apple iPhone 15 Pro Max"), which is what
            // people recognise. Inserting the manufacturer in front of that gives "Apple Apple iPhone";
            // strip the duplicate prefix so device dropdowns show "Apple iPhone 15 Pro Max". The model
            // number stays available separately for forensic reporting.
            if (!string.IsNullOrWhiteSpace(Model) && !string.IsNullOrWhiteSpace(Manufacturer)
                && Model.StartsWith(Manufacturer + " ", StringComparison.OrdinalIgnoreCase))
            {
                // Only the case of the manufacturer's name is taken from Manufacturer. For
                // example, Manufacturer "Apple" and Model "apple iPhone 15" give "Apple iPhone
                // 15".
                return Manufacturer + Model[Manufacturer.Length..];
            }

            // Without a model, the name falls back to ModelCode and then to DeviceId, so it is
            // never empty. A model without a manufacturer is trimmed so it does not start with a
            // space.
            var name = string.IsNullOrWhiteSpace(Model)
                ? (string.IsNullOrWhiteSpace(ModelCode) ? DeviceId : ModelCode)
                : $"{Manufacturer} {Model}".Trim();
            return name!;
        }
    }

    public override string ToString() => $"{DisplayName} [{Platform}/{ConnectionState}/{AccessLevel}]";
}

/// <summary>Single secondary-info row (e.g. source, location) for the device-select
/// popover and the device-info panel.</summary>
public sealed record DeviceDetail(string Label, string Value);
