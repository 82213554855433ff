/*
 * Builds the main window's shell state: it holds the page view models, maps the active page to the
 * view on screen, and derives the shell layout, wizard progress rail, license card and device text
 * from shared services. Events from AppState, the scan, recover and tools pages, the license
 * manager, the device store and the theme service each re-raise PropertyChanged for the computed
 * properties that depend on them, because those getters have no storage of their own. Navigation
 * and device selection are written into AppState, and the view refreshes when AppState reports the
 * change back. A dispatcher timer refreshes the home page's free-disk figure every 30 seconds.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Abstractions;
using GalteNia.Devices.Adb;

namespace GalteNia.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly ThemeService _theme;
    private readonly AppSettings _settings;
    /// <summary>
    /// Backing field for IsDark; OnIsDarkChanged further down applies and persists the theme when
    /// this value differs from the theme service.
    /// </summary>
    [ObservableProperty] private bool _isDark;
    /// <summary>
    /// Set back to false by OpenTool, CloseQuickTools and OpenQuickPage, so picking a quick action
    /// also dismisses the panel.
    /// </summary>
    [ObservableProperty] private bool _isQuickToolsOpen;
    private readonly AdbClient _adb;
    public AppState State { get; }
    public DialogService Dialogs { get; }
    public LicenseManager License { get; }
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

    public string VersionText { get; } =
        "v" + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    public string MachineText { get; } = Environment.MachineName;

    public BrandAssets Brand { get; } = new();

    public string OsText { get; } = DescribeOs();
    /// <summary>
    /// Computed once at construction from the GC's view of total available memory, so it does not
    /// track later changes.
    /// </summary>
    public string MemoryText { get; } = BytesToTextConverter.Format(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes) + Loc.Label(" RAM");

    public MainViewModel(AppState state, DialogService dialogs, LicenseManager license, DeviceStore store,
        ThemeService theme, AppSettings settings, HomeViewModel home,
        DevicesViewModel devices, ScanViewModel scan, RecoverViewModel recover, ToolsViewModel tools,
        ForensicsViewModel forensics, DiagnosticsViewModel diagnostics,
        ReportsViewModel reports, SettingsViewModel settingsPage, LicenseViewModel licensePage,
        HelpViewModel help, SetupGuideViewModel setupGuide, AdbClient adb)
    {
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
        // Built here from the help view model rather than injected like the other pages.
        About = new AboutViewModel(help);
        SetupGuide = setupGuide;

        // Seeding from the theme means OnIsDarkChanged sees a matching value and does not re-apply
        // or re-persist the theme.
        IsDark = theme.IsDark;
        // Theme changes made elsewhere flow back into IsDark; because the values then match,
        // OnIsDarkChanged does not call Apply again.
        theme.ThemeChanged += (_, _) => IsDark = theme.IsDark;
        // ActiveDevice, ActivePage and CurrentView are pass-through getters over AppState, so its
        // changes must be re-raised here for bindings to update.
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.SelectedDevice)) OnPropertyChanged(nameof(ActiveDevice));
            if (e.PropertyName == nameof(AppState.ActivePage))
            {
                OnPropertyChanged(nameof(ActivePage));
                OnPropertyChanged(nameof(CurrentView));
                RaiseShellMode();
            }
        };
        // Wizard / transfer shell mode follows whichever piece of the active flow is on screen.
        scan.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ScanViewModel.Step)) RaiseShellMode(); };
        recover.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(RecoverViewModel.Step)) RaiseShellMode(); };
        tools.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ToolsViewModel.Active)) RaiseShellMode(); };
        // Refresh once immediately, then every 30 seconds on the UI dispatcher.
        home.UpdateDiskFree();
        var diskTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        diskTimer.Tick += (_, _) => home.UpdateDiskFree();
        diskTimer.Start();
        // Any license property change re-raises every license-derived property, since they all
        // read License lazily.
        license.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(LicenseStatus));
            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(LicenseCardTitle));
            OnPropertyChanged(nameof(LicenseCardSub));
            OnPropertyChanged("LicenseCardHasProgress");
            OnPropertyChanged(nameof(LicenseCardProgress));
        };
        // Reconciles the selection after the device list changes. If the selected device has an
        // ADB twin, the selection moves to the twin. If the selection is then absent from the
        // store and devices exist, the first ready device is chosen, or else the first device.
        // With an empty store, the selection is left as it is.
        store.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(ConnectedText));
            // Prefer the ADB twin of the selected device.
            var twin = Store.AdbTwinOf(Store.Find(State.SelectedDevice));
            if (twin is not null) State.SelectedDevice = twin.Model;
            if (Store.Find(State.SelectedDevice) is null && Store.Devices.Count > 0)
                State.SelectedDevice = (Store.Devices.FirstOrDefault(d => d.IsReady) ?? Store.Devices[0]).Model;
            OnPropertyChanged(nameof(ActiveDevice));
            OnPropertyChanged(nameof(ShowDeviceChip));
        };
    }

    public DeviceItem? ActiveDevice
    {
        get => Store.Find(State.SelectedDevice);
        set
        {
            // Null and same-DeviceId writes are ignored, so a list clearing its selection never
            // clears the app's selected device.
            if (value is not null && value.DeviceId != State.SelectedDevice?.DeviceId)
                State.SelectedDevice = value.Model;
        }
    }

    public Page ActivePage
    {
        get => State.ActivePage;
        set => State.ActivePage = value;
    }

    /// <summary>
    /// Any page without a case here falls back to Home.
    /// </summary>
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

    /// <summary>
    /// Example: a count of 3 reaches the last arm and formats "{0} devices connected" with 3; 0 and
    /// 1 have their own strings.
    /// </summary>
    public string ConnectedText => Store.Count switch
    {
        0 => Loc.T("No devices connected"),
        1 => Loc.Label("1 device connected"),
        var n => Loc.F("{0} devices connected", n)
    };

    /// <summary>Which shell layout is active — drives the full-screen wizard/transfer swapping.</summary>
    public ShellMode Mode => State.ActivePage switch
    {
        Page.Scan when Scan.Step is ScanStep.Consent or ScanStep.Filter => ShellMode.Start,
        Page.Scan when Scan.Step is ScanStep.Ready or ScanStep.Running or ScanStep.Completed or ScanStep.Failed => ShellMode.Wizard,
        Page.Recover when Recover.Step is RecoverStep.Location or RecoverStep.Executing => ShellMode.Wizard,
        Page.Tools when Tools.Active == ToolKind.PhoneTransfer => ShellMode.Transfer,
        _ => ShellMode.Normal
    };

    /// <summary>
    /// True for Start, Wizard and Transfer; only Normal keeps the regular shell.
    /// </summary>
    public bool IsFullScreen => Mode != ShellMode.Normal;
    public bool IsStartMode => Mode == ShellMode.Start;
    public bool IsWizardMode => Mode == ShellMode.Wizard;
    public bool IsTransferMode => Mode == ShellMode.Transfer;

    /// <summary>
    /// On the Scan page the result is 3 while the scan is running and 2 otherwise. On any other
    /// page it reads the recover step: 5 when completed, else 4.
    /// </summary>
    public int WizardStep => State.ActivePage == Page.Scan
        ? (Scan.Step == ScanStep.Running ? 3 : 2)
        : (Recover.Step == RecoverStep.Completed ? 5 : 4);

    /// <summary>Progress-rail states: "Current" for the active step, "Done" for prior, "Next" for the rest.</summary>
    public string ChooseStepState => WizardStep <= 2 ? "Current" : "Done";
    /// <summary>
    /// Trace of the three rails: step 2 gives Choose Current, Scan Next, Save Next; step 3 gives
    /// Done, Current, Next; step 4 gives Done, Done, Current; step 5 gives Done for all three.
    /// </summary>
    public string ScanStepState => WizardStep <= 3 ? (WizardStep == 3 ? "Current" : "Next") : "Done";
    public string SaveStepState => WizardStep <= 4 ? (WizardStep == 4 ? "Current" : "Next") : "Done";
    public bool ShowDeviceChip => IsWizardMode && ActiveDevice is not null;

    /// <summary>
    /// Every getter listed here is derived from page and step state with no change tracking, so a
    /// new derived property must be added to this list or its binding goes stale.
    /// </summary>
    private void RaiseShellMode()
    {
        foreach (var p in new[] { nameof(Mode), nameof(IsFullScreen), nameof(IsStartMode), nameof(IsWizardMode),
            nameof(IsTransferMode), nameof(WizardStep), nameof(ChooseStepState), nameof(ScanStepState),
            nameof(SaveStepState), nameof(ShowDeviceChip) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Closes the quick-tools panel first, then lets AppState open the tool.
    /// </summary>
    [RelayCommand]
    private void OpenTool(ToolKind tool)
    {
        IsQuickToolsOpen = false;
        State.OpenTool(tool);
    }

    [RelayCommand]
    private void CloseQuickTools() => IsQuickToolsOpen = false;

    [RelayCommand]
    private void OpenQuickPage(Page page)
    {
        IsQuickToolsOpen = false;
        State.Navigate(page);
    }

    [RelayCommand]
    private void ToggleTheme() => _theme.Toggle();

    /// <summary>The reusable light/dark pill toggle in the nav rail writes here.</summary>
    public bool IsLight
    {
        // Writing true switches to light and writing false switches back to dark, both through
        // IsDark, so OnIsDarkChanged still applies the change.
        get => !IsDark;
        // Writing true switches to light and writing false switches back to dark.
        set => IsDark = !value;
    }

    /// <summary>
    /// Apply runs only when the new value differs from the theme service. Changes that start in the
    /// theme service therefore stop here instead of looping.
    /// </summary>
    partial void OnIsDarkChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLight));
        if (value != _theme.IsDark) _theme.Apply(value ? AppTheme.Dark : AppTheme.Light, persist: true);
    }

    /// <summary>Nav-rail footer status card: title depends on the license state.</summary>
    public string LicenseCardTitle => License.State switch
    {
        LicenseState.Licensed => LicenseStatus,
        LicenseState.Trial => Loc.Label("Free trial"),
        LicenseState.TrialExpired => Loc.Label("Trial expired"),
        _ => Loc.Label("Not activated")
    };

    /// <summary>
    /// One trial day uses the singular text. A licensed install with an expiry shows its local date
    /// as day, abbreviated month and four-digit year in the current culture; without an expiry it
    /// reads as activated on this PC.
    /// </summary>
    public string LicenseCardSub => License.State switch
    {
        LicenseState.Trial => License.TrialDaysLeft == 1 ? Loc.T("1 day left") : Loc.F("{0} days left", License.TrialDaysLeft),
        LicenseState.Licensed => License.Info?.ExpiresUtc is { } e
            ? Loc.F("Valid till {0}", e.LocalDateTime.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture))
            : Loc.Label("Activated on this PC"),
        _ => Loc.Label("Activate to recover")
    };

    /// <summary>0..1 progress for the card's bar: trial or license fraction remaining.</summary>
    public double LicenseCardProgress => License.State switch
    {
        LicenseState.Trial => Math.Clamp(License.TrialDaysLeft / (double)30, 0, 1),
        LicenseState.Licensed when License.Info is { ExpiresUtc: { } exp } =>
            Math.Clamp((exp - DateTimeOffset.UtcNow).TotalDays / Math.Max(1, (exp - License.Info.IssuedUtc).TotalDays), 0, 1),
        _ => 0
    };

    [RelayCommand]
    private void Navigate(Page page) => State.Navigate(page);

    [RelayCommand]
    private void ConnectWifi()
    {
        // Prefers the home page's wireless command when HomeViewModel resolves from the service
        // provider; otherwise the pairing dialog is shown directly and its task is discarded.
        if (App.Services.GetService(typeof(HomeViewModel)) is HomeViewModel home)
            home.ShowWirelessCommand.Execute(null);
        else
            _ = Dialogs.ShowAsync(new WirelessPairViewModel(Dialogs, _adb, Store));
    }

    [RelayCommand]
    private void OpenDevice(DeviceItem device)
    {
        // A null device skips selection but still navigates. The explicit raise refreshes bindings
        // even when the setter made no change.
        if (device is not null) ActiveDevice = device;
        OnPropertyChanged(nameof(ActiveDevice));
        State.Navigate(Page.Devices);
    }

    /// <summary>First-launch setup.</summary>
    public async Task ShowOnboardingIfNeededAsync()
    {
        // The two checks are awaited in turn, so the dialogs never overlap.
        if (!_settings.OnboardingCompleted)
        {
            await Dialogs.ShowAsync(new OnboardingViewModel(Dialogs, _settings));
        }
        // After onboarding: re-ask for the output folder until it's been confirmed on this PC and is valid.
        if (!_settings.RecoveryFolderConfirmed || !RecoveryFolder.Validate(_settings.OutputDirectory).Ok)
        {
            await Dialogs.ShowAsync(new RecoveryFolderViewModel(Dialogs, _settings));
        }
    }

    private static string DescribeOs()
    {
        // Windows 11 still reports major version 10, so build 22000 or later tells it apart.
        // Example: 10.0.22631 with X64 gives "Windows 11 (x64)".
        var v = Environment.OSVersion.Version;
        var os = v.Major == 10 && v.Build >= 22000 ? "Windows 11" : v.Major == 10 ? "Windows 10" : "Windows";
        return $"{os} ({RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()})";
    }

    /// <summary>
    /// Normal is the regular shell; Start, Wizard and Transfer are the full-screen layouts that
    /// Mode picks from the active page and step.
    /// </summary>
    public enum ShellMode
    {
        Normal = 0,
        Start = 1,
        Wizard = 2,
        Transfer = 3,
    }
}
