using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Abstractions;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>Root view-model: window state, navigation, theme and shell chrome.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly ThemeService _theme;
    private readonly AppSettings _settings;

    public MainViewModel(AppState state, DialogService dialogs, Services.LicenseManager license,
        DeviceStore store, ThemeService theme, AppSettings settings,
        HomeViewModel home, DevicesViewModel devices, ScanViewModel scan, RecoverViewModel recover,
        ToolsViewModel tools, ForensicsViewModel forensics, DiagnosticsViewModel diagnostics,
        ReportsViewModel reports, SettingsViewModel settingsPage, LicenseViewModel licensePage,
        HelpViewModel help, SetupGuideViewModel setupGuide, Devices.Adb.AdbClient adb)
    {
        // ToString(3) gives major.minor.build, for example "v2.3.1". The fallback covers an
        // assembly with no version.
        VersionText = "v" + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        MachineText = Environment.MachineName;
        Brand = new BrandAssets();
        OsText = DescribeOs();
        MemoryText = BytesToTextConverter.Format(System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes) + Loc.Label(" RAM");
        _adb = adb;
        State = state;
        Dialogs = dialogs;
        License = license;
        Store = store;
        _theme = theme;
        _settings = settings;
        Home = home;
        Devices = devices;
        Scan = scan;
        Recover = recover;
        Tools = tools;
        Forensics = forensics;
        Diagnostics = diagnostics;
        Reports = reports;
        Settings = settingsPage;
        LicensePage = licensePage;
        Help = help;
        About = new AboutViewModel(help);
        SetupGuide = setupGuide;

        IsDark = theme.IsDark;
        theme.ThemeChanged += (_, _) => IsDark = theme.IsDark;
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(state.SelectedDevice)) OnPropertyChanged(nameof(ActiveDevice));
            if (e.PropertyName == nameof(state.CanGoBack)) GoBackCommand.NotifyCanExecuteChanged();
            if (e.PropertyName == nameof(state.ActivePage))
            {
                OnPropertyChanged(nameof(ShowJobCard));
                GoBackCommand.NotifyCanExecuteChanged();
            }
            if (e.PropertyName == nameof(AppState.WantsRoom))
            {
                // A new room request drops the manual override so the page's own preference takes
                // over again.
                _navOverride = null;
                OnPropertyChanged(nameof(NavCompact));
            }
            if (e.PropertyName == nameof(AppState.ActivePage))
            {
                OnPropertyChanged(nameof(NavCompact));
                OnPropertyChanged(nameof(ActivePage));
                OnPropertyChanged(nameof(CurrentView));
                RaiseShellMode();
            }
        };
        scan.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ScanViewModel.Step)) RaiseShellMode();
            if (e.PropertyName is nameof(ScanViewModel.Progress) or nameof(ScanViewModel.IsRunning) or nameof(ScanViewModel.IsPaused)) RaiseJob();
        };
        recover.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RecoverViewModel.Step))
            {
                RaiseShellMode();
                RaiseJob();
            }
            if (e.PropertyName == nameof(RecoverViewModel.RecoverProgress)) RaiseJob();
        };
        tools.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ToolsViewModel.Active)) RaiseShellMode();
        };
        foreach (System.ComponentModel.INotifyPropertyChanged page in new System.ComponentModel.INotifyPropertyChanged[]
            { scan, recover, tools, devices, licensePage })
        {
            // Each page that can step back internally refreshes the Back command when that ability
            // changes.
            page.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IPageBack.CanStepBack)) GoBackCommand.NotifyCanExecuteChanged(); };
        }
        dialogs.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DialogService.Current)) GoBackCommand.NotifyCanExecuteChanged(); };
        // Fills the free-space figure at once, because the timer's first tick is 30 seconds away.
        home.UpdateDiskFree();
        // A DispatcherTimer ticks on the UI thread, so UpdateDiskFree can touch bound state
        // directly.
        var diskTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        diskTimer.Tick += (_, _) => home.UpdateDiskFree();
        diskTimer.Start();
        license.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(LicenseStatus));
            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(LicenseCardTitle));
            OnPropertyChanged(nameof(LicenseCardSub));
            OnPropertyChanged("LicenseCardHasProgress");
            OnPropertyChanged(nameof(LicenseCardProgress));
        };
        store.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(ConnectedText));
            // A device that gains its Android side mid-session swaps for its twin:
            // re-point the selection and the open workspace at that same phone.
            var twin = Store.AdbTwinOf(Store.Find(State.SelectedDevice));
            if (twin is not null) State.SelectedDevice = twin.Model;
            if (Store.Find(State.SelectedDevice) is null && Store.Devices.Count > 0)
            {
                var current = Store.Devices.FirstOrDefault(d => d.IsReady) ?? Store.Devices[0];
                State.SelectedDevice = current.Model;
            }
            OnPropertyChanged(nameof(ActiveDevice));
            OnPropertyChanged(nameof(ShowDeviceChip));
        };
    }

    // ── State / pages ─────────────────────────────────────────────────────

    public AppState State { get; }
    public DialogService Dialogs { get; }
    public Services.LicenseManager License { get; }
    public DeviceStore Store { get; }
    public HomeViewModel Home { get; }
    public DevicesViewModel Devices { get; }
    public ScanViewModel Scan { get; }
    public RecoverViewModel Recover { get; }
    public ToolsViewModel Tools { get; }
    public ForensicsViewModel Forensics { get; }
    public DiagnosticsViewModel Diagnostics { get; }
    public ReportsViewModel Reports { get; }
    public SettingsViewModel Settings { get; }
    public LicenseViewModel LicensePage { get; }
    public HelpViewModel Help { get; }
    public AboutViewModel About { get; }
    public SetupGuideViewModel SetupGuide { get; }
    public string VersionText { get; }

    /// <summary>Machine name.</summary>
    public string MachineText { get; }

    /// <summary>Brand glyphs (icon + wordmark).</summary>
    public BrandAssets Brand { get; }
    public string OsText { get; }
    public string MemoryText { get; }

    public DeviceItem? ActiveDevice
    {
        get => Store.Find(State.SelectedDevice);
        // Null and the device already selected are ignored, so bindings don't raise a change that
        // does nothing.
        set { if (value is not null && value.DeviceId != State.SelectedDevice?.DeviceId) State.SelectedDevice = value.Model; }
    }

    private readonly Devices.Adb.AdbClient _adb;

    private bool? _navOverride;

    /// <summary>Nav rail width follows the focused page (a real window has the room);
    /// the button still springs it back and forth as a manual override.</summary>
    public bool NavCompact
    {
        // A null override means the rail follows the page: compact only when the state wants room
        // on the Recover page. Once the user toggles it, the override wins until WantsRoom
        // changes.
        get => _navOverride ?? (State.WantsRoom && State.ActivePage == Page.Recover);
    }

    [RelayCommand]
    private void ToggleNav()
    {
        // Flips whatever is shown now, so the first press works from either the automatic or the
        // overridden state.
        _navOverride = !NavCompact;
        OnPropertyChanged(nameof(NavCompact));
    }

    public Page ActivePage
    {
        get => State.ActivePage;
        set => State.ActivePage = value;
    }

    public object CurrentView => State.ActivePage switch
    {
        Page.Home => Home,
        Page.Devices => Devices,
        Page.Setup => SetupGuide,
        Page.Scan => Scan,
        Page.Recover => Recover,
        Page.Tools => Tools,
        Page.Forensics => Forensics,
        Page.Diagnostics => Diagnostics,
        Page.Reports => Reports,
        Page.Settings => Settings,
        Page.License => LicensePage,
        Page.Help => Help,
        Page.About => About,
        _ => Home
    };

    public string LicenseStatus => License.StatusText;
    public bool IsLicensed => License.State == LicenseState.Licensed;

    public string ConnectedText
    {
        get
        {
            int n = Store.Count;
            // Zero, one and many each get their own wording.
            return n switch { 0 => Loc.T("No devices connected"), 1 => Loc.Label("1 device connected"), _ => Loc.F("{0} devices connected", n) };
        }
    }

    // ── Shell mode: which kind of workspace the current page shows ──────
    //
    //   Normal  — the sidebar shell (home, devices, diagnostics, settings…)
    //   Start   — the Scan start screens themselves (full-bleed,
    //             no sidebar — the screen IS the page)
    //   Wizard  — the scan & recover flow (stepper bar, no sidebar)
    //   Transfer— full-screen phone transfer

    /// <summary>Which shell the current page needs.</summary>
    public enum ShellMode
    {
        /// <summary>The sidebar shell (home, devices, diagnostics, settings…).</summary>
        Normal,

        /// <summary>The Scan start screens themselves.</summary>
        Start,

        /// <summary>The scan &amp; recover flow (stepper bar, no sidebar).</summary>
        Wizard,

        /// <summary>Full-screen phone transfer.</summary>
        Transfer
    }

    /// <summary>The workspace the current page needs.</summary>
    public ShellMode Mode
    {
        get => State.ActivePage switch
        {
            Page.Scan when Scan.Step <= ScanStep.Categories => ShellMode.Start,
            Page.Scan => ShellMode.Wizard,

            Page.Recover when Recover.Step is RecoverStep.Destination or RecoverStep.Recovering => ShellMode.Wizard,

            Page.Tools when Tools.Active == ToolKind.PhoneTransfer => ShellMode.Transfer,

            _ => ShellMode.Normal
        };
    }

    public bool IsFullScreen => Mode != ShellMode.Normal;
    public bool IsStartMode => Mode == ShellMode.Start;
    public bool IsWizardMode => Mode == ShellMode.Wizard;
    public bool IsTransferMode => Mode == ShellMode.Transfer;

    /// <summary>Wizard steps: 2 Choose a folder, 3 Scan, 4 Save, 5 all done.</summary>
    public int WizardStep => State.ActivePage switch
    {
        Page.Scan => Scan.Step == ScanStep.Running ? 3 : 2,
        _ => Recover.Step == RecoverStep.Completed ? 5 : 4
    };

    /// <summary>
    /// For example, at step 3: Choose is "Done", Scan is "Current" and Save is "Next". At step 5
    /// all three are "Done".
    /// </summary>
    public string ChooseStepState => WizardStep <= 2 ? "Current" : "Done";
    public string ScanStepState => WizardStep <= 3 ? (WizardStep == 3 ? "Current" : "Next") : "Done";
    public string SaveStepState => WizardStep <= 4 ? (WizardStep == 4 ? "Current" : "Next") : "Done";

    /// <summary>The device chip only appears where a device is being worked on.</summary>
    public bool ShowDeviceChip => IsWizardMode && ActiveDevice is not null;

    private void RaiseShellMode()
    {
        // Every property derived from the page, scan step, recover step or active tool is raised
        // here. A new one must be added to this list, or the view will go stale.
        foreach (var p in new[] { nameof(Mode), nameof(IsFullScreen), nameof(IsStartMode),
            nameof(IsWizardMode), nameof(IsTransferMode), nameof(WizardStep),
            nameof(ChooseStepState), nameof(ScanStepState), nameof(SaveStepState), nameof(ShowDeviceChip) })
            OnPropertyChanged(p);
    }

    [ObservableProperty] private bool _isDark;

    partial void OnIsDarkChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLight));
        // The theme service's ThemeChanged handler writes IsDark back to match it. This guard
        // stops that echo from re-applying and re-remembering the same theme, and keeps it from
        // looping.
        if (value != _theme.IsDark) _theme.Apply(value ? AppTheme.Dark : AppTheme.Light, persist: true);
    }

    [ObservableProperty] private bool _isQuickToolsOpen;

    [RelayCommand]
    private void OpenTool(ToolKind tool)
    {
        IsQuickToolsOpen = false;
        State.OpenTool(tool);
    }

    [RelayCommand]
    private void CloseQuickTools() => IsQuickToolsOpen = false;

    /// <summary>Recovered files are being copied.</summary>
    private bool CopyRunning => Recover.Step == RecoverStep.Recovering;

    public bool JobRunning => Scan.IsBusy || CopyRunning;

    /// <summary>Keep the job card only while the user can't see the work itself; the Scan and
    /// Recover pages show the work in full.</summary>
    public bool ShowJobCard => JobRunning && State.ActivePage != Page.Recover && State.ActivePage != Page.Scan;

    /// <summary>
    /// When a scan and a copy both run, the scan's progress is the one shown.
    /// </summary>
    public double JobPercent => Scan.IsBusy ? Scan.Progress : Recover.RecoverProgress;

    public string JobPercentText => $"{JobPercent:0}%";

    public string JobTitle => Scan.IsBusy
        ? Loc.F("Scanning {0}", Scan.Device?.DisplayName ?? Loc.T("Phone"))
        : Loc.T("Copying recovered files");

    // The taskbar button shows the job's percentage, and switches to the paused state
    // while a scan is paused.
    public System.Windows.Shell.TaskbarItemProgressState TaskbarState =>
        !JobRunning ? System.Windows.Shell.TaskbarItemProgressState.None
            : Scan.IsPaused ? System.Windows.Shell.TaskbarItemProgressState.Paused
            : System.Windows.Shell.TaskbarItemProgressState.Normal;

    /// <summary>
    /// The taskbar takes a fraction, so 42% becomes 0.42. Values outside 0 to 100 are clamped.
    /// </summary>
    public double TaskbarValue => JobRunning ? Math.Clamp(JobPercent / 100.0, 0, 1) : 0;

    [RelayCommand]
    private void OpenJob() => State.Navigate(Scan.IsBusy ? Page.Scan : Page.Recover);

    /// <summary>The active job report, for the close-time "is everything safe?" prompt.</summary>
    public string? CloseWarning()
    {
        // A running scan is checked before a paused one, and scan states before saving. Null means
        // there is nothing to warn about.
        if (Scan.IsRunning) return Loc.T("A scan is running. Closing the app pauses it and saves its progress first, so you can resume it from Home.");
        if (Scan.IsPaused) return Loc.T("A scan is paused. Closing the app keeps it as an interrupted scan that you can resume from Home.");
        if (Recover.Step == RecoverStep.Recovering || Tools.LiveTree.IsSaving || Tools.IsBusy)
            return Loc.T("Files are being saved. Closing the app stops saving: files already saved stay on this PC, and the rest can be saved again later.");
        return null;
    }

    private void RaiseJob()
    {
        foreach (var p in new[] { nameof(JobRunning), nameof(ShowJobCard), nameof(JobPercent), nameof(JobPercentText), nameof(JobTitle), nameof(TaskbarState), nameof(TaskbarValue) })
            OnPropertyChanged(p);
        // The falling edge: tell the shell the job is over, so it can say so once, out loud.
        if (_jobWasRunning && !JobRunning) JobFinished?.Invoke();
        _jobWasRunning = JobRunning;
    }

    private bool _jobWasRunning;

    /// <summary>A scan or a copy has just stopped.</summary>
    public event Action? JobFinished;

    [RelayCommand]
    private async Task NewWindow()
    {
        if (!App.OpenNewWindow())
            await Dialogs.AlertAsync(Loc.T("New Window"),
                Loc.T("Another window could not be opened. Please try again."), true);
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack()
    {
        // Back does nothing while a dialog is open. CanGoBack says the same, and it is refreshed
        // when DialogService.Current changes.
        if (Dialogs.Current is not null) return;
        // A step inside the page comes before the app's page history.
        if (PageBack is { CanStepBack: true } step) step.StepBack();
        else State.GoBack();
    }

    private bool CanGoBack => Dialogs.Current is null &&
        ((PageBack?.CanStepBack ?? false) || State.CanGoBack);

    private IPageBack? PageBack => State.ActivePage switch
    {
        Page.Scan => Scan,
        Page.Recover => Recover,
        Page.Tools => Tools,
        Page.Devices => Devices,
        Page.License => LicensePage,
        _ => null
    };

    [RelayCommand]
    private void OpenQuickPage(Page page)
    {
        IsQuickToolsOpen = false;
        State.Navigate(page);
    }

    [RelayCommand]
    private void ToggleTheme() => _theme.Toggle();

    // ── Segmented theme switch (Light | Dark) ────────────────────────────
    // Two mutually-exclusive toggles bound to IsDark: the checked one IS the
    // current theme, so the switch always shows what's applied.

    /// <summary>True while the interface is light (the Light side of the switch is active).</summary>
    public bool IsLight
    {
        get => !IsDark;
        // Only a checked Light toggle acts. The false that comes from unchecking it is ignored, so
        // the two toggles never write opposite values.
        set { if (value) IsDark = false; }
    }

    // ── Licence card in the sidebar footer ────────────────────────────────

    public string LicenseCardTitle => License.State switch
    {
        LicenseState.Licensed => LicenseStatus,
        LicenseState.Trial => Loc.Label("Free trial"),
        LicenseState.TrialExpired => Loc.Label("Trial expired"),
        _ => Loc.Label("Not activated")
    };

    public string LicenseCardSub => License.State switch
    {
        LicenseState.Trial => License.TrialDaysLeft == 1 ? Loc.T("1 day left") : Loc.F("{0} days left", License.TrialDaysLeft),
        LicenseState.Licensed when License.Info?.ExpiresUtc is { } e =>
            Loc.F("Valid till {0}", e.LocalDateTime.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture)),
        LicenseState.Licensed => Loc.Label("Activated on this PC"),
        _ => Loc.Label("Activate to recover")
    };

    /// <summary>
    /// Share of the licence period still left, from 0 to 1. For example, a 365-day licence with 73
    /// days left shows 0.2. A trial counts against its 30 days, so 3 days left shows 0.1. The
    /// Math.Max(1, …) keeps a zero or negative issue-to-expiry span from dividing by zero.
    /// </summary>
    public double LicenseCardProgress => License.State switch
    {
        LicenseState.Trial => Math.Clamp(License.TrialDaysLeft / (double)Services.LicenseManager.TrialDays, 0, 1),
        LicenseState.Licensed when License.Info is LicenseInfo info && info.ExpiresUtc is { } exp =>
            Math.Clamp((exp - DateTimeOffset.UtcNow).TotalDays / Math.Max(1, (exp - info.IssuedUtc).TotalDays), 0, 1),
        _ => 0
    };

    [RelayCommand]
    private void Navigate(Page page) => State.Navigate(page);

    [RelayCommand]
    private void ConnectWifi()
    {
        // Go through Home so the wireless panel shows on its page.
        if (App.Services.GetService(typeof(HomeViewModel)) is HomeViewModel home)
            home.ShowWirelessCommand.Execute(null);
        else
            Dialogs.ShowAsync(new WirelessPairViewModel(Dialogs, _adb, Store));
    }

    [RelayCommand]
    private void OpenDevice(DeviceItem device)
    {
        if (device is not null) ActiveDevice = device;
        // Raised even when the device didn't change, so bound selectors re-sync. A null device
        // still navigates.
        OnPropertyChanged(nameof(ActiveDevice));
        State.Navigate(Page.Devices);
    }

    /// <summary>On a fresh install, welcome the user and make sure the
    /// restored-data folder is somewhere the user explicitly chose. Runs after
    /// the window is up, so dialogs have a parent window.</summary>
    public async Task ShowOnboardingIfNeededAsync()
    {
        if (!_settings.OnboardingCompleted)
            await Dialogs.ShowAsync(new OnboardingViewModel(Dialogs, _settings));
        // Also runs when a folder was confirmed earlier but no longer passes validation. It comes
        // after onboarding, so the two dialogs never overlap.
        if (!_settings.RecoveryFolderConfirmed || !RecoveryFolder.Validate(_settings.OutputDirectory).Ok)
            await Dialogs.ShowAsync(new RecoveryFolderViewModel(Dialogs, _settings));
    }

    private static string DescribeOs()
    {
        Version v = Environment.OSVersion.Version;
        // Windows 11 still reports major version 10. Build 22000 and above tells it apart from
        // Windows 10.
        string name = v.Major == 10 && v.Build >= 22000 ? "Windows 11" : v.Major == 10 ? "Windows 10" : "Windows";
        return name + " (" + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() + ")";
    }
}
