/*
 * Backs the Home page by keeping one selected device in step with AppState.SelectedDevice in both
 * directions and refreshing everything derived from it. Store changes, app-state changes,
 * agent-prep changes and a 30-second clock each raise property changes for the cards, summary,
 * hero figures and agent status. A selection change raises its dependent properties, writes the
 * choice back to AppState and starts app detection, which drops its result if the selection has
 * moved on. Commands either change the selection or hand the chosen device to AppState to start a
 * scan, open a page or open a tool. Imported backups and images are added and removed through
 * IImportedSourceHost.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Data;

namespace GalteNia.App.ViewModels;

/// <summary>Home: every connected phone, and the tools that apply to it.</summary>
public sealed partial class DevicesViewModel : ObservableObject, IPageBack
{
    private readonly ICaseRepository _cases;
    private readonly AppState _state;
    private readonly DialogService _dialogs;
    private readonly AppSettings _settings;
    private readonly AppDetector _apps;
    private readonly IImportedSourceHost _imports;

    public DeviceStore Store { get; }

    public AgentPrepService? AgentPrep { get; }

    /// <summary>
    /// Null when there is no agent service, no selection, or the selected device's item has an
    /// empty title.
    /// </summary>
    public AgentPrepItem? SelectedAgent => AgentPrep?.For(Selected?.DeviceId) is { Title.Length: > 0 } item ? item : null;

    /// <summary>
    /// Retry is offered only while the agent waits for the owner, failed, or is blocked.
    /// </summary>
    public bool CanRetryAgent => SelectedAgent?.State is AgentPrepState.WaitingForOwner or AgentPrepState.Failed or AgentPrepState.Blocked;

    [RelayCommand]
    private void RetryAgent()
    {
        // Fire-and-forget: the item's own property changes report progress through Watch.
        if (Selected is not null) _ = AgentPrep?.EnsureAsync(Selected.DeviceId);
    }

    private void NotifyAgent()
    {
        OnPropertyChanged(nameof(SelectedAgent));
        OnPropertyChanged(nameof(CanRetryAgent));
    }

    /// <summary>
    /// Any property change on an item re-raises both agent properties, whichever device it belongs
    /// to.
    /// </summary>
    private void Watch(AgentPrepItem item) => item.PropertyChanged += (_, _) => NotifyAgent();

    public ObservableCollection<DetectedApp> Apps { get; } = [];

    public DevicesViewModel(DeviceStore store, ICaseRepository cases, AppState state, DialogService dialogs,
        AppSettings settings, AppDetector apps, IImportedSourceHost imports, ScanViewModel scan, AgentPrepService? agentPrep = null)
    {
        Store = store; _cases = cases; _state = state; _dialogs = dialogs; _settings = settings; _apps = apps; _imports = imports;
        AgentPrep = agentPrep;
        if (agentPrep is not null)
        {
            // Items already present are watched now and later ones as they are added; NotifyAgent
            // runs on every collection change, removals included, because the selected device's
            // item may have come or gone.
            foreach (var item in agentPrep.Items) Watch(item);
            agentPrep.Items.CollectionChanged += (_, e) =>
            {
                if (e.NewItems is not null) foreach (AgentPrepItem item in e.NewItems) Watch(item);
                NotifyAgent();
            };
        }
        // Built before the store handler below, which calls Cards.Sync.
        Cards = new(store, scan, settings, agentPrep);
        // The clock shows minutes only, so ticking every 30 seconds keeps it at most half a minute
        // behind.
        var clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        clock.Tick += (_, _) =>
        {
            OnPropertyChanged(nameof(ClockText));
            OnPropertyChanged(nameof(ShortDateText));
        };
        clock.Start();
        store.Changed += (_, _) =>
        {
            // A selected device that left the store is dropped first; then the AppState choice is
            // tried, then the first device. Example: phone A is unplugged while selected, AppState
            // still names A, so Find returns null twice and the first remaining device, or null,
            // is selected.
            if (Selected is not null && Store.Find(Selected.DeviceId) is null) Selected = null;
            if (Selected is null) Selected = Store.Find(_state.SelectedDevice) ?? Store.Devices.FirstOrDefault();
            OnPropertyChanged(nameof(HasDevices));
            Selected?.Refresh();
            Cards.Sync();
            OnPropertyChanged(nameof(SelectedCard));
            OnPropertyChanged(nameof(DevicesSummary));
            NotifyHero();
        };
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.SelectedDevice))
            {
                var match = Store.Find(_state.SelectedDevice);
                // Setting Selected only when it differs, together with the id check in
                // OnSelectedChanged, stops the two-way sync from bouncing between this handler and
                // that method.
                if (match is not null && match != Selected) Selected = match;
            }
            // Another surface's scan shows up here too, and the "last scan" hero should say it.
            if (e.PropertyName == nameof(AppState.LastResult)) NotifyHero();
        };
        // Initial selection; setting it runs OnSelectedChanged, which also starts the first app
        // detection.
        Selected = Store.Find(_state.SelectedDevice) ?? Store.Devices.FirstOrDefault();
    }

    public bool HasDevices => Store.Count > 0;

    public DeviceCardSet Cards { get; }

    /// <summary>The card for the selected phone. Two-way: picking a card selects its phone.</summary>
    public HomeDeviceCard? SelectedCard
    {
        get => Cards.For(Selected);
        set
        {
            // Null is ignored so a card list losing its selection does not clear the selected
            // phone.
            if (value is not null && value.Device != Selected) Selected = value.Device;
        }
    }

    public string DevicesSummary
    {
        get
        {
            // Android or Apple devices count as phones, IsStorage as cards and IsImported as
            // backup files; a device that is none of these is not counted. Example: two phones and
            // one card give "2 phones, 1 card".
            var phones = Store.Devices.Count(d => d.IsAndroid || d.IsApple);
            var cards = Store.Devices.Count(d => d.IsStorage);
            var files = Store.Devices.Count(d => d.IsImported);
            var parts = new List<string>();
            if (phones > 0) parts.Add(phones == 1 ? Loc.T("1 phone") : Loc.F("{0} phones", phones));
            if (cards > 0) parts.Add(cards == 1 ? Loc.T("1 card") : Loc.F("{0} cards", cards));
            if (files > 0) parts.Add(files == 1 ? Loc.T("1 backup file") : Loc.F("{0} backup files", files));
            return parts.Count == 0 ? Loc.T("Nothing connected") : string.Join(", ", parts);
        }
    }

    /// <summary>
    /// The time is always 24-hour with the invariant culture; the date follows the current culture.
    /// </summary>
    public string ClockText => DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    public string ShortDateText => DateTime.Now.ToString("ddd, d MMM", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The most recent finished scan <em>if it was of the selected phone</em>. Otherwise this
    /// said the wrong phone's name next to another phone's card, which reads as contradictory.</summary>
    private Core.Recovery.RecoveryResult? LastScanOfSelected
    {
        get
        {
            var last = _state.LastResult;
            // A result matches on device id or on display name, so it still counts when the id
            // differs but the name is the same; with either field unmatched on both it gives null.
            return last is null || Selected is null || (last.DeviceId != Selected.DeviceId && last.DeviceName != Selected.DisplayName)
                ? null : last;
        }
    }

    public string LastScanValue
    {
        get
        {
            var last = LastScanOfSelected;
            if (last is null) return Loc.Label("None");
            // Compares local calendar dates, so a scan finished before midnight shows its day and
            // month after midnight.
            return last.CompletedUtc.LocalDateTime.Date == DateTime.Today
                ? Loc.Label("Today")
                : last.CompletedUtc.LocalDateTime.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    public string LastScanDetail
    {
        get
        {
            var last = LastScanOfSelected;
            // Mode name and local short time of completion, joined by a middle dot.
            return last is null
                ? Loc.Label("This session")
                : ScanViewModel.ModeName(last.Mode) + " · " + last.CompletedUtc.LocalDateTime.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// No selection reads as "No", the same as a device that is not elevated.
    /// </summary>
    public string RootValue => Selected?.IsElevated == true ? Loc.Label("Yes") : Loc.Label("No");

    private void NotifyHero()
    {
        OnPropertyChanged(nameof(LastScanValue));
        OnPropertyChanged(nameof(LastScanDetail));
        OnPropertyChanged(nameof(RootValue));
    }

    /// <summary>Whether a phone is selected; also gates starting a scan.</summary>
    public bool HasSelection => Selected is not null;

    /// <summary>
    /// Changing it raises HasSelection and re-queries StartScan and BrowseStorage, whose CanExecute
    /// results depend on the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(StartScanCommand), nameof(BrowseStorageCommand))]
    private DeviceItem? _selected;

    partial void OnSelectedChanged(DeviceItem? value)
    {
        OnPropertyChanged(nameof(SelectedCard));
        NotifyHero();
        NotifyAgent();
        OnPropertyChanged(nameof(CanCloseSource));
        // Written back only when the ids differ, so a selection that came from AppState does not
        // write the same device back.
        if (value is not null && _state.SelectedDevice?.DeviceId != value.DeviceId) _state.SelectedDevice = value.Model;
        // Not awaited; with no selection the detection only clears Apps.
        _ = DetectAppsAsync();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStepBack))] private bool _showDetails;

    [ObservableProperty] private string? _appsSource;
    [ObservableProperty] private string? _appsProblem;
    [ObservableProperty] private string? _appsProblemDetail;
    [ObservableProperty] private string? _otherAppsText;

    /// <summary>
    /// Re-queries DetectAppsCommand so detection cannot be started twice at once.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(DetectAppsCommand))] private bool _appsBusy;

    private bool CanDetectApps => !AppsBusy && Selected is not null;

    [RelayCommand(CanExecute = nameof(CanDetectApps))]
    private async Task DetectAppsAsync()
    {
        // The device is captured before awaiting so its id can be compared with the selection
        // afterwards.
        var device = Selected;
        if (device is null) { Apps.Clear(); return; }
        AppsBusy = true;
        try
        {
            var result = await _apps.DetectAsync(device.Model);
            // The user may have picked another phone while this was running: don't pour this one's apps over it.
            if (Selected?.DeviceId != device.DeviceId) return;
            Apps.Clear();
            foreach (var app in result.Apps) Apps.Add(app);
            // An empty source becomes null so nothing is shown for it.
            AppsSource = result.Source.Length > 0 ? result.Source : null;
            // A fixed message is shown, with the raw problem kept apart as the detail.
            AppsProblem = result.Problem is null ? null : Loc.T("App list not available right now");
            AppsProblemDetail = result.Problem;
            OtherAppsText = result.OtherApps > 0 ? Loc.F("{0:N0} other apps", result.OtherApps) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // The same stale-selection check as the success path; AppsBusy is still cleared by
            // finally.
            if (Selected?.DeviceId != device.DeviceId) return;
            Apps.Clear();
            AppsSource = null;
            OtherAppsText = null;
            AppsProblem = Loc.T("App list not available right now");
            AppsProblemDetail = ex.Message;
        }
        finally { AppsBusy = false; }
    }

    [RelayCommand]
    private Task RefreshAsync() => Store.RefreshAsync();

    [RelayCommand]
    private void OpenDetails(DeviceItem? device)
    {
        // Called without a device, this opens details for the current selection; with none
        // selected it does nothing.
        if (device is not null) Selected = device;
        if (Selected is null) return;
        ShowDetails = true;
    }

    [RelayCommand]
    private void CloseDetails() => ShowDetails = false;

    /// <summary>Back closes the device details first.</summary>
    public bool CanStepBack => ShowDetails;
    /// <summary>
    /// Back closes details only while they are shown; otherwise CanStepBack is false.
    /// </summary>
    public void StepBack() => CloseDetails();

    [RelayCommand]
    private void PhaseAction(HomeDeviceCard? card)
    {
        if (card is null) return;
        // AppState is pointed at the card's device first so whichever page or tool opens works on
        // that phone.
        _state.SelectedDevice = card.Device.Model;
        // Ready starts a scan, Scanning returns to the scan page, AgentNeedsOwner opens the
        // companion tool, and any other phase goes to setup.
        switch (card.Phase)
        {
            case PhonePhase.Ready:
                _state.StartScanFor(card.Device.Model);
                break;
            case PhonePhase.Scanning:
                _state.Navigate(Page.Scan);
                break;
            case PhonePhase.AgentNeedsOwner:
                _state.OpenTool(ToolKind.Companion);
                break;
            default:
                _state.Navigate(Page.Setup);
                break;
        }
    }

    [RelayCommand]
    private void ScanMediaOnly(HomeDeviceCard? card)
    {
        if (card is null) return;
        // Photos and videos only, with the agent turned off.
        _state.StartGuidedScan(card.Device.Model, [Core.ArtifactType.Photo, Core.ArtifactType.Video], useAgent: false);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void StartScan()
    {
        if (Selected is not null) _state.StartScanFor(Selected.Model);
    }

    /// <summary>
    /// What Home → Browse storage can work on. Connected devices browse; of the imported sources only a
    /// Windows backup image does.
    /// </summary>
    public bool CanBrowse => Selected is { } d
        && (!d.IsImported || d.Model.ImportedKind == Core.Devices.ImportedSourceKind.DiskImage);

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private void BrowseStorage()
    {
        // Makes the storage browser open on the selected device rather than whatever AppState held
        // before.
        if (Selected is not null) _state.SelectedDevice = Selected.Model;
        _state.OpenTool(ToolKind.StorageBrowser);
    }

    [RelayCommand]
    private void CreateBackup()
    {
        if (Selected is not null) _state.SelectedDevice = Selected.Model;
        _state.OpenTool(ToolKind.Backup);
    }

    [RelayCommand]
    private void ConnectionGuide() => _state.Navigate(Page.Setup);

    // ── Reading sources from existing backups, exports and disk images ──

    /// <summary>A backup, export or disk image file.</summary>
    [RelayCommand]
    private Task OpenBackupFileAsync() =>
        OpenSourceAsync(Shell.PickFile(Loc.T("Open a backup, export or disk image"), Loc.Label(ImportFilter)));

    /// <summary>A backup or export that is a folder rather than one file.</summary>
    [RelayCommand]
    private Task OpenBackupFolderAsync() =>
        OpenSourceAsync(Shell.PickFolder(Loc.T("Open an iPhone backup, Google Takeout or phone folder")));

    /// <summary>An E01, raw, Cellebrite or file system image or extraction.</summary>
    [RelayCommand]
    private Task OpenForensicImageAsync() =>
        OpenSourceAsync(Shell.PickFile(Loc.T("Open a forensic image or extraction"), Loc.Label(ForensicFilter)));

    /// <summary>Builds a forensic copy of a physical disk into an image.</summary>
    [RelayCommand]
    private async Task CreateImageAsync()
    {
        await _dialogs.ShowAsync(new CreateImageViewModel(_dialogs, _imports, _state));
    }

    private async Task OpenSourceAsync(string? path)
    {
        // Null means the picker was cancelled.
        if (path is null) return;
        // An image with a SHA-256 file beside it is checked first; the check dialog opens it.
        if (File.Exists(path + ".sha256")) { await _dialogs.ShowAsync(CreateImageViewModel.ForCheck(_dialogs, _imports, _state, path)); return; }
        // On failure the source's own error text is shown and nothing is selected.
        var added = _imports.AddImportedSource(path);
        if (added.IsFailure) { await _dialogs.AlertAsync(Loc.T("Cannot open this source"), added.Error); return; }
        // If the store does not list the new source yet, the old selection is kept; AppState is
        // still set below, and its change handler selects the device once the store finds it.
        Selected = Store.Find(added.Value.DeviceId) ?? Selected;
        _state.SelectedDevice = added.Value;
    }

    public bool CanCloseSource => Selected?.IsImported == true;

    /// <summary>Forget this imported backup, export or image and close the details pane.</summary>
    [RelayCommand]
    private void CloseSource()
    {
        var device = Selected;
        // Details close only when the removal succeeds.
        if (device is { IsImported: true } && _imports.RemoveImportedSource(device.DeviceId)) ShowDetails = false;
    }

    /// <summary>
    /// Extension groups reused inside ForensicFilter; each is a ';'-separated pattern list.
    /// </summary>
    private const string RawExts = "*.bin;*.img;*.dd;*.raw;*.iso;*.dsk;*.dump;*.mmc;*.001;*.002;*.003;*.000";
    private const string E01Exts = "*.e01;*.e02;*.e03;*.e04;*.e05;*.ex01;*.s01;*.s02;*.l01";
    private const string FsDumpExts = "*.zip;*.tar;*.tgz;*.gz;*.win;*.win000";

    /// <summary>
    /// File dialog filter string: pairs of description and patterns separated by '|', patterns
    /// separated by ';'.
    /// </summary>
    public const string ImportFilter = "Backups, exports and disk images|*.ab;*.zip;*.ipd;*.nbu;*.nbf;*.nfb;*.nfc;*.vcf;*.vmg;*.vcs;*.ics;*.bin;*.img;*.dd;*.raw;*.iso;*.dsk;*.dump;*.mmc;*.001;*.002;*.003;*.000;*.e01;*.dmg|All files|*.*";

    /// <summary>
    /// The first entry joins every group so one choice shows all supported files; the later entries
    /// narrow to one family each.
    /// </summary>
    public const string ForensicFilter =
        "Forensic images and extractions|" + E01Exts + ";" + RawExts + ";" + FsDumpExts + ";*.ufdr;*.ufd;*.xry;*.mfdb;*.ofb|" +
        "EnCase / SMART evidence (E01)|" + E01Exts + "|" +
        "Raw / split images|" + RawExts + "|" +
        "Cellebrite (UFDR / UFD)|*.ufdr;*.ufd|" +
        "File system dumps (zip / tar)|" + FsDumpExts + "|" +
        "All files|*.*";
}
