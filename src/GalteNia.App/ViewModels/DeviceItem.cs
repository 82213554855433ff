using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Controls;
using GalteNia.Core;
using GalteNia.Core.Devices;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// Observable wrapper around a <see cref="MobileDevice"/> for the device sidebar
/// and details views.
/// </summary>
public sealed class DeviceItem : ObservableObject
{
    /// <summary>Text shown when the device did not report a specific value.</summary>
    public static readonly string NotReported = Localization.Loc.T("Not reported");

    /// <summary>
    /// Null until SetBattery gets a percent; until then battery values are parsed from the Battery
    /// detail.
    /// </summary>
    private int? _batteryPercent;
    /// <summary>
    /// A null here lets IsCharging fall back to the detail text instead of reporting not charging.
    /// </summary>
    private bool? _charging;

    /// <summary>
    /// The wrapped model is never replaced, and SetBattery edits its Details list in place.
    /// </summary>
    public DeviceItem(MobileDevice model)
    {
        Model = model;
    }

    public MobileDevice Model { get; }

    /// <summary>
    /// These pass straight through to Model; after the model changes, Refresh must be called for
    /// bindings to pick up new values.
    /// </summary>
    public string DeviceId => Model.DeviceId;
    public string DisplayName => Model.DisplayName;
    public MobilePlatform Platform => Model.Platform;
    public ConnectionState ConnectionState => Model.ConnectionState;

    /// <summary>
    /// iPhone and iPad share every Apple-specific wording and rule below.
    /// </summary>
    public bool IsApple => Model.Platform is MobilePlatform.Ios or MobilePlatform.IPad;
    public bool IsAndroid => Model.Platform == MobilePlatform.Android;
    public bool IsReady => Model.ConnectionState == ConnectionState.Connected;
    public bool NeedsAuthorization => Model.ConnectionState == ConnectionState.NeedsAuthorization;

    /// <summary>True for the "USB storage" pseudo-device (a drive with no phone on it).</summary>
    public bool IsStorage => Model.Platform == MobilePlatform.Storage;

    /// <summary>True for the pseudo-device that stands for an open-from-this-PC source.</summary>
    public bool IsImported => Model.Platform == MobilePlatform.Imported;

    /// <summary>The artwork style the sidebar badge should draw.</summary>
    public DeviceArt Art => IsApple ? DeviceArt.Apple
        : IsAndroid ? DeviceArt.Android
        : DeviceArt.Unknown;

    public string PlatformText => Model.Platform switch
    {
        MobilePlatform.Android => Localization.Loc.Label("Android"),
        MobilePlatform.Ios => "iOS",
        MobilePlatform.IPad => "iPadOS",
        MobilePlatform.Storage => Localization.Loc.Label("USB storage"),
        MobilePlatform.Imported => Localization.Loc.Label("Opened from this PC"),
        _ => Localization.Loc.Label("Unknown platform"),
    };

    /// <summary>
    /// Short readable device category, used by the page-header eyebrow chip.
    /// </summary>
    public string TypeText => Model.Platform switch
    {
        MobilePlatform.Android => Localization.Loc.Label("Android device"),
        MobilePlatform.Ios => "iPhone",
        MobilePlatform.IPad => "iPad",
        MobilePlatform.Storage => Localization.Loc.Label("Card / mass-storage device"),
        MobilePlatform.Imported => Model.ImportedKind is { } kind
            ? Localization.Loc.Label(ImportedSourceDetector.Describe(kind))
            : Localization.Loc.Label("Backup or export"),
        _ => Localization.Loc.Label("USB device"),
    };

    /// <summary>
    /// Whitespace-only versions count as absent, so no trailing space is appended to the platform
    /// name.
    /// </summary>
    public string OsText => string.IsNullOrWhiteSpace(Model.OsVersion)
        ? PlatformText
        : $"{PlatformText} {Model.OsVersion}";

    /// <summary>
    /// Short status word shown in the sidebar / pills — the lifecycle position of
    /// the device on the USB connection layer.
    /// </summary>
    public string StatusText => Model.ConnectionState switch
    {
        ConnectionState.Connected => Localization.Loc.Label("Ready"),
        ConnectionState.NeedsAuthorization => IsApple
            ? Localization.Loc.Label("Trust required")
            : Localization.Loc.Label("Authorization required"),
        ConnectionState.Detected => Localization.Loc.Label("Detected"),
        ConnectionState.Recovery => Localization.Loc.Label("Recovery mode"),
        ConnectionState.Bootloader => Localization.Loc.Label("Bootloader"),
        _ => Localization.Loc.Label("Disconnected"),
    };

    /// <summary>
    /// What the user should do next — the connection-lifecycle text for the
    /// device details view.
    /// </summary>
    public string ConnectionText => Model.ConnectionState switch
    {
        ConnectionState.Connected => IsImported
            ? Localization.Loc.Label("Opened and ready to scan")
            : Localization.Loc.Label("Connected and ready"),
        ConnectionState.NeedsAuthorization => IsApple
            ? Localization.Loc.Label("Unlock the device and tap “Trust”")
            : Localization.Loc.Label("Tap “Allow” on the USB debugging prompt"),
        ConnectionState.Detected => Localization.Loc.Label("Detected — handshake pending"),
        ConnectionState.Recovery => Localization.Loc.Label("Device is in recovery mode"),
        ConnectionState.Bootloader => Localization.Loc.Label("Device is in the bootloader (fastboot)"),
        _ => Localization.Loc.Label("Disconnected"),
    };

    /// <summary>Short label for the "Connection" row in the details panel.</summary>
    public string LinkText => IsImported
        ? Localization.Loc.Label("File on this PC")
        : IsApple
            ? Localization.Loc.Label("USB · Apple device services")
            : Localization.Loc.Label("USB · Android connection");

    /// <summary>
    /// Unlike LinkText this has a plain "USB" fallback for storage and unknown platforms rather
    /// than labelling them Android.
    /// </summary>
    public string ConnectionModeText => IsImported
        ? Localization.Loc.Label("File on this PC")
        : IsApple
            ? Localization.Loc.Label("USB (Apple device services)")
            : IsAndroid
                ? Localization.Loc.Label("USB (Android connection)")
                : "USB";

    /// <summary>
    /// Plain-language access level — how deep the connection reaches, named for
    /// what it does rather than the backend that provides it.
    /// </summary>
    public string AccessText => Model.AccessLevel switch
    {
        AccessLevel.MediaTransfer => IsImported
            ? Localization.Loc.Label("Read-only")
            : Localization.Loc.Label("File transfer only"),
        AccessLevel.Debug => Localization.Loc.Label("USB debugging allowed"),
        AccessLevel.Trusted => Localization.Loc.Label("Trusted — backup & media access"),
        AccessLevel.AdbRoot => Localization.Loc.Label("Owner-rooted — full app data"),
        AccessLevel.FileSystem => Localization.Loc.Label("Owner-jailbroken — full file system"),
        _ => Localization.Loc.Label("Identification only"),
    };

    public string AuthorizationText
    {
        get
        {
            if (IsApple)
            {
                // Either signal counts as trusted, so an access level of Trusted or deeper reports
                // Trusted even when the capability flag was never set; this must stay in step with
                // IsAuthorized.
                return Model.Capabilities.IsTrusted || Model.AccessLevel >= AccessLevel.Trusted
                    ? Localization.Loc.Label("Trusted")
                    : Localization.Loc.Label("Not trusted");
            }

            // Storage, Imported and unknown platforms also land here and are worded as Android USB
            // debugging.
            return Model.Capabilities.AdbAuthorized || Model.AccessLevel >= AccessLevel.Debug
                ? Localization.Loc.Label("Authorized")
                : Localization.Loc.Label("Not authorized");
        }
    }

    /// <summary>True when the device has a channel this kind of OS expects — a trusted
    /// pairing on Apple hardware, an authorised USB-debugging key on Android.</summary>
    public bool IsAuthorized => IsApple
        ? Model.Capabilities.IsTrusted || Model.AccessLevel >= AccessLevel.Trusted
        : Model.Capabilities.AdbAuthorized || Model.AccessLevel >= AccessLevel.Debug;

    /// <summary>Label for the authorization row: pairing on Apple hardware, USB debugging otherwise.</summary>
    public string AuthorizationLabel => IsApple
        ? Localization.Loc.Label("Pairing")
        : Localization.Loc.Label("USB debugging");

    /// <summary>
    /// Or maps null, empty and whitespace-only values to NotReported.
    /// </summary>
    public string ModelText => Or(Model.Model);
    public string ModelCodeText => Or(Model.ModelCode);
    /// <summary>
    /// With both parts present this reads "Model (Code)"; with one missing it shows whichever
    /// exists, and with neither it falls back to ModelCodeText, which is then NotReported too.
    /// </summary>
    public string ModelLine => string.IsNullOrWhiteSpace(Model.ModelCode) || string.IsNullOrWhiteSpace(Model.Model)
        ? ModelText == NotReported ? ModelCodeText : ModelText
        : $"{Model.Model} ({Model.ModelCode})";

    public string ManufacturerText => Or(Model.Manufacturer);
    public string SerialText => Or(Model.SerialNumber);

    /// <summary>
    /// Property bag the device exposed beyond the named fields. Empty on a device
    /// that reported nothing extra.
    /// </summary>
    public IReadOnlyList<DeviceDetail> Details => Model.Details;

    /// <summary>
    /// Reads Model.Details directly, so a null Details list would throw here and in the battery
    /// properties, while SetBattery alone checks for it.
    /// </summary>
    public bool HasDetails => Model.Details.Count > 0;

    public string BuildText => Or(Model.BuildNumber);

    public string ChipsetText => Or(Model.Chipset);

    /// <summary>
    /// Whitespace-only IMEI counts as absent, matching the NotReported fallback of ImeiText.
    /// </summary>
    public bool HasImei => !string.IsNullOrWhiteSpace(Model.Imei);
    public string ImeiText => Or(Model.Imei);

    // ---- battery -------------------------------------------------------------

    /// <summary>
    /// Folds in the latest battery reading and updates (or adds) the "Battery"
    /// entry in the details, so the details panel stays in step too.
    /// </summary>
    public void SetBattery(int? percent, bool? charging, string? panelText)
    {
        // A reading without a percent is ignored entirely, so a stale charging flag is never
        // paired with a missing level; the previous percent and charging state stay in place.
        if (percent is null) return;
        // Once set, the cached percent wins over the parsed Battery detail, and a later null
        // percent never clears it.
        _batteryPercent = percent;
        _charging = charging;
        // The Battery detail is replaced in place when present so the details list never holds two
        // Battery rows; it is only touched when panel text came with the reading.
        if (panelText is not null && Model.Details is { } details)
        {
            // The label match is ordinal and unlocalized, so the same literal "Battery" must be
            // used wherever this detail is written or read.
            int index = details.FindIndex(d => d.Label == "Battery");
            if (index >= 0) details[index] = new DeviceDetail("Battery", panelText);
            else details.Add(new DeviceDetail("Battery", panelText));
        }
    }

    /// <summary>Whole percent from the latest reading, or parsed from the "Battery"
    /// detail. Null when nothing reported.</summary>
    public int? BatteryPercent => _batteryPercent ?? ParseBatteryPercent(
        Model.Details.FirstOrDefault(d => d.Label == "Battery")?.Value);

    /// <summary>
    /// With no reading, BatteryFraction is 0, and IsBatteryLow stays false because it needs an
    /// actual percent.
    /// </summary>
    public string BatteryText => BatteryPercent is { } percent ? $"{percent} %" : NotReported;

    /// <summary>True when a battery level has been reported.</summary>
    public bool HasBattery => BatteryPercent is not null;

    /// <summary>Charge as a 0–1 fraction for the bar.</summary>
    public double BatteryFraction => (BatteryPercent ?? 0) / 100.0;

    /// <summary>True when the latest reading says charging, or otherwise when the
    /// "Battery" detail says charging or full.</summary>
    public bool IsCharging => _charging
        ?? Model.Details.FirstOrDefault(d => d.Label == "Battery")?.Value is { } value
        && (value.Contains("· Charging", System.StringComparison.Ordinal)
            || value.Contains("· Full", System.StringComparison.Ordinal));

    /// <summary>True below 20 % while not on charge — draws the bar in the low style.</summary>
    public bool IsBatteryLow => BatteryPercent is { } percent && percent < 20 && !IsCharging;

    /// <summary>
    /// Reads only the leading ASCII digits, so "87 % · Charging" gives 87; text that starts with
    /// anything else, including a space or sign, gives null. NumberStyles.None rejects signs and
    /// whitespace, and the clamp keeps a reading like "140" inside 0–100 for the bar.
    /// </summary>
    private static int? ParseBatteryPercent(string? detail)
    {
        if (detail is null) return null;
        string digits = new(detail.TakeWhile(char.IsAsciiDigit).ToArray());
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
            ? Math.Clamp(value, 0, 100)
            : null;
    }

    // ---- storage, OS version and security -----------------------------------

    /// <summary>True once the device has reported a storage total — the bar,
    /// percentage and "x of y" text all key off this.</summary>
    public bool HasStorage => Model.TotalStorageBytes is > 0;

    /// <summary>Exact "{used} of {total}" line. Empty until the device reports both
    /// its total and its free space.</summary>
    public string StorageUsedOfText => HasStorage && Model.FreeStorageBytes is { } free
        ? Localization.Loc.F("{0} of {1}", BytesToTextConverter.Format(Math.Max(0, Model.TotalStorageBytes!.Value - free)), StorageTotalText)
        : "";

    /// <summary>≥ 95 % used — the bar, dot and pill all go red.</summary>
    public bool IsStorageNearlyFull => StorageUsedFraction >= 0.95;

    /// <summary>85–95 % used — amber warning.</summary>
    public bool IsStorageLow => StorageUsedFraction >= 0.85 && StorageUsedFraction < 0.95;

    /// <summary>True only when the device confirmed at-rest encryption.</summary>
    public bool IsEncrypted => Model.Capabilities.EncryptedAtRest;

    /// <summary>
    /// Whitespace-only versions show as NotReported, the same rule OsText uses.
    /// </summary>
    public string OsVersionText => !string.IsNullOrWhiteSpace(Model.OsVersion)
        ? Model.OsVersion
        : NotReported;

    /// <summary>Total device storage, or "Not reported".</summary>
    public string StorageTotalText => HasStorage
        ? BytesToTextConverter.Format(Model.TotalStorageBytes!.Value)
        : NotReported;

    /// <summary>Free device storage, or "Not reported".</summary>
    public string StorageFreeText =>
        Model.FreeStorageBytes is { } bytes && bytes > 0 ? BytesToTextConverter.Format(bytes) : NotReported;

    /// <summary>
    /// Free space, worded for how much the device knows: "Free space not reported"
    /// when only the total is known, empty when neither is.
    /// </summary>
    public string StorageFreeLine => Model.FreeStorageBytes is { } bytes && bytes > 0
        ? Localization.Loc.F("{0} free", BytesToTextConverter.Format(bytes))
        : HasStorage ? Localization.Loc.Label("Free space not reported") : "";

    /// <summary>Combined storage line, e.g. "128.0 GB total · 72.4 GB free".
    /// "Not reported" until the device has reported a storage total.</summary>
    public string StorageText =>
        !HasStorage ? NotReported
            : $"{Localization.Loc.F("{0} total", StorageTotalText)}{(Model.FreeStorageBytes is { } free ? Localization.Loc.F(" · {0} free", BytesToTextConverter.Format(free)) : "")}";

    /// <summary>Fraction of device storage in use (0–1) for the used-space bar.</summary>
    public double StorageUsedFraction =>
        HasStorage && Model.FreeStorageBytes is { } free
            ? Math.Clamp(1.0 - (double)free / Model.TotalStorageBytes!.Value, 0.0, 1.0)
            : 0.0;

    /// <summary>Storage used as a number on 0–100, for the overview card's gauge.</summary>
    public double StorageUsedPercent => StorageUsedFraction * 100.0;

    /// <summary>"42%" — empty until the device reports its storage, so callers can
    /// bind text straight to it and draw nothing until then.</summary>
    public string StorageUsedPercentText => !HasStorage ? "" : $"{StorageUsedPercent:0}%";

    /// <summary>
    /// Owner elevation — rooting on Android, jailbreaking on Apple devices,
    /// "Not reported" on anything else.
    /// </summary>
    public string RootText => Model.Platform switch
    {
        MobilePlatform.Android => Model.Capabilities.IsRooted
            ? Localization.Loc.Label("Rooted (by owner)")
            : Localization.Loc.Label("Not rooted"),
        MobilePlatform.Ios or MobilePlatform.IPad => Model.Capabilities.IsJailbroken
            ? Localization.Loc.Label("Jailbroken (by owner)")
            : Localization.Loc.Label("Not jailbroken"),
        _ => NotReported,
    };

    /// <summary>
    /// Reads both flags regardless of platform, unlike RootText which checks only the flag that
    /// fits the platform.
    /// </summary>
    public bool IsElevated => Model.Capabilities.IsRooted || Model.Capabilities.IsJailbroken;

    /// <summary>
    /// A device that never reported encryption shows "Not encrypted", because the flag defaults to
    /// false.
    /// </summary>
    public string EncryptionText => Model.Capabilities.EncryptedAtRest
        ? Localization.Loc.Label("Encrypted at rest")
        : Localization.Loc.Label("Not encrypted");

    /// <summary>
    /// Only Android reports an SD card; Apple, storage and imported sources all read as not
    /// applicable.
    /// </summary>
    public string SdCardText => Model.Platform != MobilePlatform.Android
        ? Localization.Loc.Label("Not applicable")
        : Model.HasRemovableSdCard
            ? Localization.Loc.Label("Present")
            : Localization.Loc.Label("Not detected");

    /// <summary>One line describing what backup access the device offers, read from
    /// the capability set.</summary>
    public string BackupText => IsApple
        ? Model.Capabilities.SupportsMobileBackup
            ? Model.Capabilities.BackupIsEncrypted
                ? Localization.Loc.Label("Supported (encrypted)")
                : Localization.Loc.Label("Supported")
            : NotReported
        : Model.Capabilities.SupportsAdbBackup
            ? Localization.Loc.Label("Phone backup supported")
            : Localization.Loc.Label("Limited on this Android version");

    /// <summary>
    /// Served live from the capability set, so it reflects whatever the model holds at read time.
    /// </summary>
    public IReadOnlyList<string> Notes => Model.Capabilities.Notes;

    /// <summary>
    /// The recovery-category support matrix for this device — one row per
    /// category the app recovers, each with a plain-language verdict. Served by
    /// <see cref="CapabilityMatrix"/>.
    /// </summary>
    public IReadOnlyList<CategorySupport> Support => CapabilityMatrix.For(Model);

    /// <summary>
    /// An empty property name tells WPF bindings that every property changed, because all the text
    /// here is computed from Model on each read and nothing raises change notices on its own.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Returns the value untrimmed when it has any non-whitespace text.
    /// </summary>
    private static string Or(string? s) => string.IsNullOrWhiteSpace(s) ? NotReported : s;
}
