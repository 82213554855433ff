using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Devices;
using GalteNia.Devices.Adb;
using GalteNia.Licensing;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using System.Windows.Threading;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// The welcome screen: device cards, the last scan, interrupted scans and recent cases.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject
{
    private readonly ICaseRepository _cases;
    private readonly ICheckpointStore _checkpoints;
    private readonly AppState _state;
    private readonly AppSettings _settings;
    private readonly DevicesViewModel _devices;
    private readonly ScanViewModel _scan;
    private readonly DeviceCardSet _cards;
    private readonly AdbClient _adb;

    public DeviceStore Store { get; }
    public ICollectionView DevicesView { get; }
    public ScanViewModel Scan => _scan;
    public ObservableCollection<CaseRow> RecentCases { get; } = [];
    /// <summary>Every connected device that no spot above shows, each as <see cref="HomeDeviceCard"/> or <see cref="ConnectSlot"/>, so they flow as one row.</summary>
    public ObservableCollection<object> OtherDevices { get; } = [];

    [ObservableProperty] private DeviceFilter _filter = DeviceFilter.All;
    [ObservableProperty] private int _caseCount;
    /// <summary>The phone the summary card is about: selected, else the first ready one.</summary>
    [ObservableProperty] private DeviceItem? _primaryDevice;
    [ObservableProperty] private HomeDeviceCard? _primaryCard;
    public ObservableCollection<CategoryCount> LastScanGroups { get; } = [];
    /// <summary>Every device as its home-page card (phase + live progress), for the grid under the banner.</summary>
    public ObservableCollection<HomeDeviceCard> Cards { get; } = [];
    [ObservableProperty] private string _diskFreeText = "";

    public HomeViewModel(
        DeviceStore store,
        ICaseRepository cases,
        ICheckpointStore checkpoints,
        AppState state,
        AppSettings settings,
        DevicesViewModel devices,
        ToolLocator tools,
        ScanViewModel scan,
        AdbClient adb)
    {
        _adb = adb;
        Store = store;
        _cases = cases;
        _checkpoints = checkpoints;
        _state = state;
        _settings = settings;
        _devices = devices;
        _scan = scan;
        AndroidToolsReady = tools.AdbAvailable;
        IosToolsReady = tools.IosToolsAvailable;

        // Plugging in an iPhone must announce itself, even to someone who
        // installed for Android, so the iPhone block appears the moment one
        // shows up.
        store.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(ShowIosTools));
            OnPropertyChanged(nameof(PrimaryAgent));
        };
        // A change of the selected agent on the Devices page shows on the card here straight away.
        _devices.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DevicesViewModel.SelectedAgent))
                OnPropertyChanged(nameof(PrimaryAgent));
        };

        DevicesView = new ListCollectionView(store.Devices);
        DevicesView.Filter = o => o is DeviceItem d && Filter switch
        {
            DeviceFilter.Android => d.IsAndroid,
            DeviceFilter.Apple => d.IsApple,
            _ => true,
        };
        store.Changed += (_, _) =>
        {
            DevicesView.Refresh();
            OnPropertyChanged(nameof(HasDevices));
            OnPropertyChanged(nameof(ShowDeviceCards));
            OnPropertyChanged(nameof(ShowConnectPanel));
            ArrangeDevices();
            ArrangeCards();
        };

        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.LastResult))
            {
                NotifyResult();
                _ = LoadCasesAsync(); // a new scan adds a case
            }
            if (e.PropertyName == nameof(AppState.PendingCheckpoints))
            {
                OnPropertyChanged(nameof(HasCheckpoint));
                OnPropertyChanged(nameof(CheckpointSummary));
            }
            if (e.PropertyName == nameof(AppState.SelectedDevice))
                ArrangeDevices();
            // Coming back to Home (from Cases, Results, or anywhere else) must
            // bring the free-disk line and the recent cases up to date.
            if (e.PropertyName == nameof(AppState.ActivePage) && state.ActivePage == Page.Home)
            {
                UpdateDiskFree();
                _ = LoadCasesAsync();
            }
            // Any other page takes the Home spot with it: re-entering Home should
            // land on the device list, not wherever the wireless panel was left.
            if (e.PropertyName == nameof(AppState.ActivePage) && state.ActivePage != Page.Home && HomeTab == HomeTabWireless)
                HomeTab = HomeTabDevices;
        };

        _cards = devices.Cards;
        _cards.ScanningChanged += (_, _) => { ArrangeDevices(); ArrangeCards(); };

        ArrangeDevices();
        ArrangeCards();
        NotifyResult();
        UpdateDiskFree();
        _ = LoadCasesAsync();
        _ = LoadCheckpointsAsync();

        // A minute's resolution is enough for the clock and date texts.
        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        clock.Tick += (_, _) =>
        {
            OnPropertyChanged(nameof(ClockText));
            OnPropertyChanged(nameof(ShortDateText));
            OnPropertyChanged(nameof(TodayText));
        };
        clock.Start();
    }

    // ---- banner bits -------------------------------------------------------

    public string CasesText => CaseCount == 1
        ? Loc.T("1 Case")
        : Loc.F("{0:N0} Cases", CaseCount);

    partial void OnCaseCountChanged(int value) => OnPropertyChanged(nameof(CasesText));

    /// <summary>Current local time for the header clock, ticked gently in the
    /// constructor so the headline always shows the right hour and minute.</summary>
    public string ClockText => DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>"Mon, 18 May" for the compact strip; <see cref="TodayText"/>
    /// keeps the long form for anywhere with room to spell it out.</summary>
    public string ShortDateText => DateTime.Now.ToString("ddd, d MMM", System.Globalization.CultureInfo.CurrentCulture);

    public string TodayText => DateTime.Now.ToString("dddd, d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);

    // ---- devices tab -------------------------------------------------------

    public bool HasDevices => Store.Count > 0;

    private const int HomeTabDevices = 0;
    private const int HomeTabWireless = 1;

    /// <summary>0 = devices, 1 = connect a new Android phone over Wi-Fi.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDevicesTab), nameof(IsWirelessTab), nameof(ShowDeviceCards), nameof(ShowConnectPanel))]
    private int _homeTab;

    public bool IsDevicesTab { get => HomeTab == HomeTabDevices; set { if (value) HomeTab = HomeTabDevices; } }
    public bool IsWirelessTab { get => HomeTab == HomeTabWireless; set { if (value) HomeTab = HomeTabWireless; } }

    /// <summary>Device cards show on the devices tab when something is plugged in.</summary>
    public bool ShowDeviceCards => HomeTab == HomeTabDevices && HasDevices;

    /// <summary>The wired connect guidance fills the area only when nothing is plugged in.</summary>
    public bool ShowConnectPanel => HomeTab == HomeTabDevices && !HasDevices;

    [ObservableProperty] private WirelessPairViewModel? _wireless;

    [RelayCommand] private void ShowWireless() { _state.Navigate(Page.Home); HomeTab = HomeTabWireless; }

    partial void OnHomeTabChanged(int value)
    {
        if (value == HomeTabWireless)
        {
            if (Wireless is null)
            {
                var w = new WirelessPairViewModel(null, _adb, Store);
                // Once paired, go back to the device list after a short pause.
                w.PropertyChanged += async (_, e) =>
                {
                    if (e.PropertyName == nameof(WirelessPairViewModel.Stage) && w.Stage == PairStage.Connected)
                    {
                        await Task.Delay(1500);
                        if (Wireless == w)
                            HomeTab = HomeTabDevices;
                    }
                };
                Wireless = w;
            }
        }
        else
        {
            Wireless?.Stop();
            Wireless = null;
        }
    }

    // ---- summary cards -----------------------------------------------------

    public bool HasResult => _state.LastResult is not null;
    public string ResultSummary => _state.LastResult is { } result
        ? Loc.F("{0:N0} items · {1:N0} verified", result.TotalCount, result.VerifiedCount)
        : Loc.Label("No scan in this session");

    public string LastScanTitle => _state.LastResult is not { } result ? ""
        : (result.DeviceId == "multiple"
            ? Loc.Label("Several devices")
            : Store.Find(result.DeviceId)?.DisplayName ?? result.DeviceName ?? result.DeviceId)
          + " · " + ScanViewModel.ModeName(result.Mode);

    // ---- resume ------------------------------------------------------------

    public bool HasCheckpoint => _state.PendingCheckpoints.Count > 0;
    public string CheckpointSummary => _state.PendingCheckpoints.FirstOrDefault() is not { } cp
        ? Loc.Label("No interrupted scans")
        : Loc.F("{0:N0} items · saved {1:g}", cp.ArtifactsSoFar, cp.UpdatedUtc.LocalDateTime);

    // ---- status ------------------------------------------------------------

    public bool AndroidToolsReady { get; }
    public bool IosToolsReady { get; }
    public string AndroidToolsText => AndroidToolsReady
        ? Loc.Label("Android Tools Ready")
        : Loc.Label("Android Tools Missing");
    public string IosToolsText => IosToolsReady
        ? Loc.Label("iPhone Tools Ready")
        : Loc.Label("iPhone Tools Missing");

    public bool ShowIosTools => IosToolsReady || Store.AppleSeen;

    public AgentPrepItem? PrimaryAgent =>
        _devices.AgentPrep?.For(PrimaryCard?.Device.DeviceId) is { Title.Length: > 0 } item ? item : null;

    partial void OnPrimaryCardChanged(HomeDeviceCard? value) => OnPropertyChanged(nameof(PrimaryAgent));

    private void ArrangeDevices()
    {
        var primary = Store.Find(_state.SelectedDevice)
            ?? Store.Devices.FirstOrDefault(d => d.IsReady)
            ?? Store.Devices.FirstOrDefault();
        PrimaryDevice = primary;
        // One card set for the whole window, so the Home card and the Devices page
        // cannot show a half-filled scope to one device at the same time.
        _cards.Sync();
        PrimaryCard = _cards.For(primary);

        OtherDevices.Clear();
        foreach (var card in _cards.All.Where(c => c.Device != primary).OrderByDescending(c => c.IsScanning).ThenByDescending(c => c.ShowAllowHint))
            OtherDevices.Add(card);
        // Keep one slot next to the phones already wired in, so connecting more
        // goes through the ordinary card flow instead of a separate empty state.
        if (OtherDevices.Count < 2)
            OtherDevices.Add(ConnectSlot.Instance);
        OnPropertyChanged(nameof(HasOtherDevices));
        OnPropertyChanged(nameof(MoreDevicesText));
    }

    public bool HasOtherDevices => OtherDevices.Any(o => o is HomeDeviceCard);

    public string? MoreDevicesText => Store.Count > 3 ? Loc.F("+{0} more", Store.Count - 3) : null;
    [RelayCommand] private void ViewScan() => _state.Navigate(Page.Scan);

    private void NotifyResult()
    {
        LastScanGroups.Clear();
        if (_state.LastResult is { } result)
        {
            var byCategory = result.Artifacts.GroupBy(ResultCategories.Of)
                .ToDictionary(g => g.Key, g => g.Count());
            foreach (var category in ResultCategories.All)
                LastScanGroups.Add(new CategoryCount { Type = category, Count = byCategory.GetValueOrDefault(category) });
        }

        OnPropertyChanged(nameof(HasResult));
        OnPropertyChanged(nameof(ResultSummary));
        OnPropertyChanged(nameof(LastScanTitle));
    }

    internal void UpdateDiskFree()
    {
        try
        {
            var driveRoot = Path.GetPathRoot(Path.GetFullPath(_settings.OutputDirectory));
            if (string.IsNullOrEmpty(driveRoot))
            {
                DiskFreeText = "";
                return;
            }

            var info = new DriveInfo(driveRoot);
            DiskFreeText = info.IsReady
                ? Loc.F("{0} {1} free", driveRoot.TrimEnd('\\'), BytesToTextConverter.Format(info.AvailableFreeSpace))
                : "";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            // Drive gone or unreadable: show no free-space line rather than stale text.
            DiskFreeText = "";
        }
    }

    // ---- commands ----------------------------------------------------------

    [RelayCommand] private Task RefreshAsync() => Store.RefreshAsync();

    [RelayCommand]
    private void ScanDevice(DeviceItem? device)
    {
        // Without a device, scan the phone already in use rather than making
        // the owner pick one first.
        device ??= Store.Devices.FirstOrDefault(d => d.IsReady) ?? Store.Devices.FirstOrDefault();
        if (device is null) { _state.Navigate(Page.Devices); return; }
        _state.StartScanFor(device.Model);
    }

    /// <summary>Scan the first connected storage card or drive; without one, open the Devices screen.</summary>
    [RelayCommand]
    private void ScanCard()
    {
        var card = Store.Devices.FirstOrDefault(d => d.IsStorage);
        if (card is not null)
        {
            _state.StartScanFor(card.Model);
            return;
        }
        _state.Navigate(Page.Devices);
    }

    [RelayCommand]
    private async Task OpenBackupFileAsync()
    {
        // When the inspection succeeds the new device is added to the store, so
        // take the owner straight to it.
        var before = Store.Count;
        await _devices.OpenBackupFileCommand.ExecuteAsync(null);
        if (Store.Count != before) _state.Navigate(Page.Devices);
    }

    [RelayCommand]
    private async Task OpenImageAsync()
    {
        var before = Store.Count;
        await _devices.OpenForensicImageCommand.ExecuteAsync(null);
        if (Store.Count != before) _state.Navigate(Page.Devices);
    }

    [RelayCommand]
    private Task CreateImageAsync() => _devices.CreateImageCommand.ExecuteAsync(null);

    /// <summary>Jump to the Devices screen with this device already opened.</summary>
    [RelayCommand]
    private void ShowDevice(DeviceItem? device)
    {
        if (device is not null)
            _state.SelectedDevice = device.Model;
        _state.Navigate(Page.Devices);
    }

    [RelayCommand]
    private void BrowseStorage(DeviceItem? device)
    {
        if (device is not null) _state.SelectedDevice = device.Model;
        _state.OpenTool(ToolKind.StorageBrowser);
    }

    [RelayCommand]
    private void BackUp(DeviceItem? device)
    {
        if (device is not null) _state.SelectedDevice = device.Model;
        _state.OpenTool(ToolKind.Backup);
    }

    [RelayCommand]
    private void ResumeScan()
    {
        if (_state.PendingCheckpoints.FirstOrDefault() is { } checkpoint)
            _state.RequestResume(checkpoint);
    }

    // ---- device grid under the banner --------------------------------------

    /// <summary>The width each card needs before the connect guidance wraps badly.</summary>
    private const double MinCardWidth = 300;

    /// <summary>Columns for the grid: one per device card, so fewer devices fill the row.</summary>
    public int CardColumns => Math.Max(1, Cards.Count);

    /// <summary>
    /// A floor on the grid's width. A UniformGrid splits its width evenly, so five
    /// or more columns on a narrow page squeeze each card down to where the
    /// connect guidance wraps badly. With four or fewer the floor is inert and one
    /// row stretches to fill the page; with more, the row keeps its width and
    /// the page scrolls.
    /// </summary>
    public double CardRowMinWidth => Cards.Count > 4 ? Cards.Count * MinCardWidth : 0;

    private void ArrangeCards()
    {
        Cards.Clear();
        foreach (var c in _cards.All.OrderByDescending(c => c.IsScanning).ThenByDescending(c => c.IsPhaseReady).ThenByDescending(c => c.NeedsOwnerAction))
            Cards.Add(c);
        OnPropertyChanged(nameof(CardColumns));
        OnPropertyChanged(nameof(CardRowMinWidth));
    }

    /// <summary>Main action for a device card, keyed off its phase.</summary>
    [RelayCommand]
    private void PhaseAction(HomeDeviceCard? card)
    {
        if (card is null) return;
        _state.SelectedDevice = card.Device.Model;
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

    /// <summary>Start a scan of just this device's photos and videos.</summary>
    [RelayCommand]
    private void ScanMediaOnly(HomeDeviceCard? card)
    {
        if (card is null) return;
        _state.StartGuidedScan(
            card.Device.Model,
            new[] { ArtifactType.Photo, ArtifactType.Video },
            useAgent: false, focusWhatsAppKey: false);
    }

    [RelayCommand]
    private void OpenResults() => _state.OpenResults();

    [RelayCommand]
    private void OpenTool(ToolKind tool) => _state.OpenTool(tool);

    [RelayCommand]
    private void Navigate(Page page) => _state.Navigate(page);

    // ---- filter ------------------------------------------------------------

    partial void OnFilterChanged(DeviceFilter value) => DevicesView.Refresh();

    /// <summary>An empty marker item: it lets the connect cue live in the same device strip.</summary>
    public sealed class ConnectSlot
    {
        public static readonly ConnectSlot Instance = new();
    }

    // ---- recent cases -------------------------------------------------------

    private async Task LoadCasesAsync()
    {
        try
        {
            var cases = await _cases.ListCasesAsync();
            RecentCases.Clear();
            foreach (var c in cases.Take(8))
                RecentCases.Add(new CaseRow(c.Name, c.Created, c.Id));
            CaseCount = cases.Count;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // A case index that cannot be read just leaves the recent-cases list empty.
        }
    }

    internal async Task LoadCheckpointsAsync()
    {
        try
        {
            _state.PendingCheckpoints = await _checkpoints.ListAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A corrupt or unreadable checkpoint leaves just the resume card off.
            _state.PendingCheckpoints = Array.Empty<ScanCheckpoint>();
        }
    }

    /// <summary>A case row for the Home card. Cases remember only the phone's name, so
    /// the device shown comes from it.</summary>
    public sealed record CaseRow(string Name, DateTimeOffset Created, string? Id = null)
    {
        /// <summary>The locale's short date and time.</summary>
        public string When => Created.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>The phone's name, which cases store as the whole label.</summary>
        public string Device => Name.Split(" · ")[0];

        /// <summary>First eight characters are enough to tell cases apart at a glance.</summary>
        public string Number => string.IsNullOrEmpty(Id) ? "" : Id[..Math.Min(8, Id.Length)].ToUpperInvariant();

        /// <summary>"Today, 10:24" rather than a full date for recent cases.</summary>
        public string Opened
        {
            get
            {
                var local = Created.LocalDateTime;
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                if (local.Date == DateTime.Today)
                    return Loc.F("Today, {0}", local.ToString("t", culture));
                if (local.Date == DateTime.Today.AddDays(-1))
                    return Loc.F("Yesterday, {0}", local.ToString("t", culture));

                return local.ToString("d MMM, ", culture) + local.ToString("t", culture);
            }
        }
    }
}
