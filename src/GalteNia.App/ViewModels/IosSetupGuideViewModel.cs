using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Engine;

namespace GalteNia.App.ViewModels;

/// <summary>Setup guide for iPhone and iPad: what to install, and a connection check for this PC.</summary>
public sealed partial class IosSetupGuideViewModel : ObservableObject
{
    /// <summary>Direct Microsoft Store page of Apple Devices (the driver behind iTunes connections).</summary>
    public const string AppleDevicesUrl = "https://apps.microsoft.com/detail/9np83lwlpz9k";

    private readonly AppState _state;

    /// <summary>Prerequisites, most to least important.</summary>
    public IReadOnlyList<string> Prerequisites { get; } =
    [
        Loc.T("Apple Devices from Microsoft Store (or iTunes for Windows) installed on this PC. It contains Apple's USB driver; without it Windows can only see the photos."),
        Loc.T("The iPhone or iPad's own charging cable (a cable that also carries data). Connect it straight to the PC, not through a USB hub."),
        Loc.T("The device's passcode: iOS asks for it when you tap Trust."),
        Loc.T("Free space on this PC for a backup: about as much as the device uses (Settings › General › iPhone Storage)."),
        Loc.T("For messages, call history, WhatsApp and notes: a computer backup. For call history and some app data the backup must be encrypted, and you need its password.")
    ];

    /// <summary>Connection steps, in order.</summary>
    public IReadOnlyList<string> ConnectSteps { get; } =
    [
        Loc.T("Install Apple Devices from Microsoft Store and open it once, so the driver finishes setting up."),
        Loc.T("Connect the iPhone or iPad to the PC with the cable."),
        Loc.T("Unlock the device and keep it on the home screen."),
        Loc.T("When \"Trust This Computer?\" appears, tap Trust and enter the passcode."),
        Loc.T("Wait a few seconds: the check on the right shows Ready. Photos are then available directly.")
    ];

    /// <summary>Steps that make the backup the iPhone scan reads.</summary>
    public IReadOnlyList<string> BackupSteps { get; } =
    [
        Loc.T("Open Tools › Device Backup in GalteNia Pro, or in Apple Devices select the device and choose Back Up Now (\"Back up all of the data on your iPhone to this computer\")."),
        Loc.T("To include call history, saved Wi-Fi, Health and more, tick \"Encrypt local backup\" and choose a password. Write it down: nobody can recover a lost backup password."),
        Loc.T("Keep the device unlocked and connected until the backup finishes. A first backup can take an hour or more."),
        Loc.T("Start a scan: GalteNia Pro finds this device's backup on the PC automatically and asks for the password if the backup is encrypted.")
    ];

    /// <summary>Fixes for the most common connection problems.</summary>
    public IReadOnlyList<string> Troubleshooting { get; } =
    [
        Loc.T("No \"Trust\" prompt: unlock the device, unplug and reconnect the cable. If you tapped Don't Trust earlier: Settings › General › Transfer or Reset iPhone › Reset › Reset Location & Privacy, then reconnect."),
        Loc.T("Not detected at all: try another USB port on the PC and the original cable, restart the PC, and update Apple Devices from Microsoft Store."),
        Loc.T("Only photos are shown: Apple's driver is missing. Install Apple Devices, then reconnect."),
        Loc.T("Backup stops or fails: make free space on the PC drive, keep the device unlocked and charging, and try again."),
        Loc.T("Forgot the backup password: it cannot be recovered. On the device, Settings › General › Transfer or Reset iPhone › Reset › Reset All Settings removes it (your data stays; settings such as Wi-Fi and wallpaper are reset). Then make a new backup."),
        Loc.T("Photos look small or are missing: with \"Optimize iPhone Storage\" turned on, full-size originals are in iCloud, not on the device. Download them on the device first.")
    ];

    /// <summary>Supported iPhone and iPad models.</summary>
    public IReadOnlyList<string> Supported { get; } =
    [
        Loc.T("iPhone and iPad models that Apple Devices / iTunes support. Tested with iOS 18."),
        Loc.T("Photos and videos: directly from the trusted device."),
        Loc.T("Messages (SMS and iMessage), contacts, calendar, notes, WhatsApp chats and calls: from the computer backup, including some deleted records still inside the app databases."),
        Loc.T("Call history: only from an encrypted backup (Apple's rule).")
    ];

    /// <summary>What GalteNia Pro will not do, and why.</summary>
    public IReadOnlyList<string> Limits { get; } =
    [
        Loc.T("The device must be unlocked by its owner. GalteNia Pro never bypasses a passcode, Activation Lock or encryption."),
        Loc.T("iOS does not allow helper apps from outside the App Store, so there is no companion app for iPhone."),
        Loc.T("Files deleted from the device's own storage cannot be brought back: iPhone storage is encrypted in hardware. Recovery uses what is still in backups and app databases."),
        Loc.T("Data kept only in iCloud is not on the device or in a computer backup."),
        Loc.T("Saved passwords (Keychain), Screen Time and Signal messages are not recovered.")
    ];

    /// <summary>Connection steps, marked done or current from the readiness.</summary>
    public IReadOnlyList<GuideStep> Steps { get; } =
    [
        new() { Number = 1, Title = Loc.Label("Connect Cable"), Sub = "" },
        new() { Number = 2, Title = Loc.Label("Unlock iPhone"), Sub = "" },
        new() { Number = 3, Title = Loc.Label("Tap Trust"), Sub = "" },
        new() { Number = 4, Title = Loc.Label("Enter Passcode"), Sub = "" }
    ];

    /// <summary>Hero chip above the headline.</summary>
    [ObservableProperty]
    private string _heroChip = "";

    /// <summary>Hero headline.</summary>
    [ObservableProperty]
    private string _heroTitle = "";

    /// <summary>Hero subline.</summary>
    [ObservableProperty]
    private string _heroSub = "";

    /// <summary>Whether the trust prompt hint is shown (until the device is ready).</summary>
    [ObservableProperty] private bool _showTrustPrompt;

    /// <summary>Driver row of the readiness card.</summary>
    public ReadinessItem DriverCheck { get; } = new() { Title = Loc.Label("Apple Driver") };

    /// <summary>iPhone or iPad detection row.</summary>
    public ReadinessItem DeviceCheck { get; } = new() { Title = Loc.Label("iPhone Or iPad") };

    /// <summary>Trust row.</summary>
    public ReadinessItem PairedCheck { get; } = new() { Title = Loc.Label("Paired") };

    /// <summary>Backup row.</summary>
    public ReadinessItem BackupCheck { get; } = new() { Title = Loc.Label("Last Backup") };

    /// <summary>Model and version line.</summary>
    [ObservableProperty]
    private string _deviceSub = "";

    /// <summary>Date of the newest backup line.</summary>
    [ObservableProperty]
    private string _backupSub = "";

    /// <summary>The device list shared with the rest of the app.</summary>
    public DeviceStore Store { get; }

    /// <summary>Last readiness result (startup progress ribbon).</summary>
    [ObservableProperty] private IosReadyState _readiness;

    /// <summary>The device to use for scan and backup, when one is connected.</summary>
    [ObservableProperty]
    private DeviceItem? _readyDevice;

    /// <summary>Headline shown in the readiness card.</summary>
    [ObservableProperty] private string _readyTitle = "";

    /// <summary>Detail shown in the readiness card.</summary>
    [ObservableProperty] private string _readyMessage = "";

    /// <summary>Backup sentence for the readiness card, null when no device is ready.</summary>
    [ObservableProperty]
    private string? _backupText;

    /// <summary>Whether Apple's iPhone USB support (Apple Mobile Device Support) is installed on this PC.</summary>
    [ObservableProperty]
    private bool _appleSupportInstalled;

    private bool? _supportCache;

    /// <summary>Creates the guide and keeps the connection check live.</summary>
    public IosSetupGuideViewModel(DeviceStore store, AppState state)
    {
        Store = store;
        _state = state;
        store.Changed += (_, _) => UpdateReadiness();
        UpdateReadiness();
    }

    /// <summary>Re-reads the device list and the Apple driver (after a device change or an install attempt).</summary>
    [RelayCommand]
    private void CheckAgain()
    {
        _supportCache = null;
        UpdateReadiness();
    }

    private void UpdateReadiness()
    {
        // The registry is read once and cached; device changes reuse the cached result, and only
        // CheckAgain clears it so a fresh install is picked up.
        AppleSupportInstalled = _supportCache ??= DetectAppleSupport();
        // An Apple device with no MTP shell path is reached through Apple's driver; among several,
        // a Ready one wins, else the first listed.
        var ready = Store.Devices.Where(d => d.IsApple && d.Model.MtpShellPath is null).OrderByDescending(d => d.IsReady)
            .FirstOrDefault();
        // A device seen with an MTP shell path is visible to Windows only as a camera; it is used
        // as ReadyDevice only when no driver-backed device exists.
        var partial = Store.Devices.FirstOrDefault(d => d.IsApple && d.Model.MtpShellPath is not null); // detected as media only
        ReadyDevice = ready ?? partial;

        (IosReadyState state, string title, string message) = ready?.ConnectionState switch
        {
            ConnectionState.Connected => (IosReadyState.Ready,
                Loc.F("Ready: {0}", ready!.DisplayName),
                Loc.F("{0} · This computer is trusted. You can start a scan now.", ready.OsText)),
            ConnectionState.NeedsAuthorization => (IosReadyState.WaitingForTrust,
                Loc.Label("Tap Trust on the device"),
                Loc.T("Unlock the iPhone or iPad. When \"Trust This Computer?\" appears, tap Trust and enter the passcode. This updates by itself.")),
            not null => (IosReadyState.NotDetected, ready!.StatusText, ready.ConnectionText),
            _ when partial is not null => (IosReadyState.PhotosOnly,
                Loc.F("{0}: photos only", partial.DisplayName),
                AppleSupportInstalled
                    ? Loc.T("Windows sees the photos, but the device is not trusted yet. Unlock it and tap Trust.")
                    : Loc.T("Windows sees only the photos because Apple's driver is missing. Install Apple Devices, then reconnect.")),
            _ when !AppleSupportInstalled => (IosReadyState.NoAppleSupport,
                Loc.Label("Apple Devices is not installed"),
                Loc.T("Install Apple Devices from Microsoft Store (free). It adds the USB driver that iPhones and iPads need. Then connect the device.")),
            _ => (IosReadyState.NotDetected,
                Loc.Label("No iPhone or iPad detected"),
                Loc.T("Connect the device with its cable and unlock it. This check updates by itself."))
        };

        Readiness = state;
        ReadyTitle = title;
        ReadyMessage = message;

        // Backup lookup runs only for a driver-backed device, since it needs the device id; a
        // photos-only device gets no backup sentence (BackupText stays null).
        var newest = ready is null ? null : NewestBackupTime(ready.DeviceId);
        BackupText = ready is null ? null : NewestBackup(newest);
        // Runs after Readiness is set, because the step strip, hero and rows all read Readiness
        // and ReadyDevice.
        AfterIosReadiness(newest);

        // Both commands gate on Readiness, so their buttons must be re-queried after every update.
        StartScanCommand.NotifyCanExecuteChanged();
        MakeBackupCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Updates the step strip, the hero and the readiness rows from the current readiness.</summary>
    private void AfterIosReadiness(DateTime? lastBackup)
    {
        var support = AppleSupportInstalled;
        // Step number shown as current. Ready maps to 5, past the last step (4), so all four steps
        // show as done and none as current; PhotosOnly with the driver present resumes at Tap
        // Trust, otherwise back to step 1.
        var current = Readiness switch
        {
            IosReadyState.Ready => 5,
            IosReadyState.WaitingForTrust => 3,
            IosReadyState.PhotosOnly when support => 3,
            _ => 1
        };
        foreach (var step in Steps)
        {
            step.IsDone = step.Number < current;
            step.IsCurrent = step.Number == current;
        }

        // PhotosOnly splits on the driver: with it the user just needs to trust, without it the
        // hero asks for the install.
        var (chip, heroTitle, heroSub) = Readiness switch
        {
            IosReadyState.Ready => (Loc.Label("Ready"), Loc.Label("Ready To Scan"),
                Loc.F("{0} trusts this PC.", ReadyDevice?.DisplayName ?? "")),
            IosReadyState.WaitingForTrust => (Loc.Label("Your Turn"), Loc.Label("Tap Trust"),
                Loc.T("Then enter the passcode.")),
            IosReadyState.PhotosOnly when support => (Loc.Label("Your Turn"), Loc.Label("Tap Trust"),
                Loc.T("Unlock the device first.")),
            IosReadyState.PhotosOnly or IosReadyState.NoAppleSupport => (Loc.Label("Driver Missing"), Loc.Label("Install Apple Devices"),
                Loc.T("Free from Microsoft Store.")),
            _ => (Loc.Label("Waiting"), Loc.Label("Connect Cable"),
                Loc.T("Then unlock the device."))
        };
        HeroChip = chip;
        HeroTitle = heroTitle;
        HeroSub = heroSub;
        ShowTrustPrompt = Readiness != IosReadyState.Ready;

        DriverCheck.State = support ? CheckState.Pass : CheckState.Fail;
        DriverCheck.Detail = support ? Loc.Label("Ready") : Loc.Label("Missing");

        // A photos-only device counts as found here even though it is not paired.
        DeviceCheck.State = ReadyDevice is null ? CheckState.Pending : CheckState.Pass;
        DeviceCheck.Detail = ReadyDevice is null ? Loc.Label("Not Found") : Loc.Label("Found");
        DeviceSub = ReadyDevice is null ? "" : ReadyDevice.DisplayName + " · " + ReadyDevice.OsText;

        // PhotosOnly shows as waiting rather than pending, because the device is present and only
        // trust is missing.
        PairedCheck.State = Readiness switch
        {
            IosReadyState.Ready => CheckState.Pass,
            IosReadyState.WaitingForTrust or IosReadyState.PhotosOnly => CheckState.Warn,
            _ => CheckState.Pending
        };
        PairedCheck.Detail = PairedCheck.State switch
        {
            CheckState.Pass => Loc.Label("Paired"),
            CheckState.Warn => Loc.Label("Waiting"),
            _ => "—"
        };

        BackupCheck.State = lastBackup is null ? CheckState.Pending : CheckState.Pass;
        BackupCheck.Detail = lastBackup is null ? Loc.Label("None") : Loc.Label("On PC");
        // Empty when no device is present at all, so the row shows no "none" text before anything
        // is connected.
        BackupSub = lastBackup is { } date
            ? date.ToString("d MMM yyyy", CultureInfo.CurrentCulture)
            : ReadyDevice is not null ? Loc.T("None on this PC") : "";
    }

    /// <summary>Backup sentence for the readiness card.</summary>
    private static string NewestBackup(DateTime? newest) => newest is { } time
        ? Loc.F("Last computer backup of this device: {0:g}", time)
        : Loc.T("No computer backup of this device on this PC yet. Make one to recover messages, contacts and app data.");

    /// <summary>Newest backup of the device on disk (<see cref="RecoveryEngine.MobileSyncFolders"/>): the folder is named after the device, and its Manifest.db is written by every backup. Metadata only, never the whole backup.</summary>
    private static DateTime? NewestBackupTime(string udid)
    {
        DateTime? newest = null;
        // Every existing backup root is searched; the newest Manifest.db across all of them wins.
        foreach (var root in RecoveryEngine.MobileSyncFolders().Where(Directory.Exists))
        {
            // An unreadable root is skipped so the other roots are still searched.
            try
            {
                foreach (var folder in Directory.EnumerateDirectories(root))
                {
                    // Only folders whose name matches the device are considered; other devices'
                    // backups in the same root are ignored.
                    if (!RecoveryEngine.IsBackupOf(Path.GetFileName(folder), udid)) continue;
                    var manifest = Path.Combine(folder, "Manifest.db");
                    // A folder without Manifest.db is skipped and does not count as a backup.
                    if (!File.Exists(manifest)) continue;
                    // Local time of the last write, compared and later shown in the current
                    // culture.
                    var written = File.GetLastWriteTime(manifest);
                    if (newest is null || written > newest.Value) newest = written;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return newest;
    }

    /// <summary>Whether Apple's iPhone support is installed on this PC: the "Apple Mobile Device Support" service (classic iTunes) or the Apple Devices app package (Microsoft Store version).</summary>
    internal static bool DetectAppleSupport()
    {
        try
        {
            // Classic iTunes registers this machine-wide key; its presence alone counts as
            // installed.
            using (var service = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Apple Inc.\Apple Mobile Device Support"))
                if (service is not null) return true;
            // Store-installed packages are listed per user, so an install by another Windows user
            // is not seen here.
            using var packages = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
            // Package folder names begin with the package family name, so a prefix match covers
            // any version and architecture suffix.
            return packages is not null && packages.GetSubKeyNames()
                .Any(n => n.StartsWith("AppleInc.AppleDevices_", StringComparison.OrdinalIgnoreCase)
                        || n.StartsWith("AppleInc.iTunes_", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // If the registry cannot be read, the driver is treated as missing, which shows the
            // install hint rather than failing.
            return false;
        }
    }

    /// <summary>
    /// Scanning is also allowed for a photos-only device, since photos can be read without trust.
    /// </summary>
    private bool IsReadyNow => Readiness is IosReadyState.Ready or IosReadyState.PhotosOnly;

    /// <summary>Selects the device and opens the scan page.</summary>
    [RelayCommand(CanExecute = nameof(IsReadyNow))]
    private void StartScan()
    {
        // The guard covers the command being run before any device is set.
        if (ReadyDevice is not null) _state.StartScanFor(ReadyDevice.Model);
    }

    /// <summary>
    /// A backup needs a trusted device, so photos-only is excluded here.
    /// </summary>
    private bool CanBackup => Readiness is IosReadyState.Ready;

    /// <summary>Selects the device and opens Device Backup (Apple does the actual backup, on the PC).</summary>
    [RelayCommand(CanExecute = nameof(CanBackup))]
    private void MakeBackup()
    {
        if (ReadyDevice is not null) _state.SelectedDevice = ReadyDevice.Model;
        // The backup tool opens even if no device was set, leaving the selection as it was.
        _state.OpenTool(ToolKind.Backup);
    }

    /// <summary>Opens the Apple Devices page in the Microsoft Store.</summary>
    [RelayCommand]
    private static void GetAppleDevices() => GalteNia.App.Services.Shell.OpenUrl(AppleDevicesUrl);
}
