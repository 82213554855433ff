using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.Core.Recovery;
using GalteNia.Engine;
using GalteNia.App.Controls;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// One row's state on Home - and the only source of that state. The donut
/// tiles, the scan strip and the rows all bind to the same instance.
/// </summary>
public sealed partial class HomeDeviceCard : ObservableObject
{
    private readonly AppSettings _settings;

    public HomeDeviceCard(DeviceItem device, AppSettings settings)
    {
        Device = device;
        _settings = settings;
        RefreshBackup();
    }

    public DeviceItem Device { get; }

    [ObservableProperty] private AgentPrepItem? _agent;

    public string PhaseText => PhonePhases.Title(Phase, Agent);
    public bool IsPhaseReady => Phase == PhonePhase.Ready;
    public bool IsReady => Phase is PhonePhase.Ready or PhonePhase.ReadyForExtraction;
    public bool IsPhaseScanning => Phase == PhonePhase.Scanning;
    public bool NeedsOwnerAction => Phase is PhonePhase.Trust or PhonePhase.PasscodeNeeded or PhonePhase.TapAllow or PhonePhase.AgentNeedsOwner;
    public bool IsUsbDebuggingOff => Phase == PhonePhase.UsbDebuggingOff;
    [ObservableProperty] private PhonePhase _phase;

    public string ActionText => Phase switch
    {
        PhonePhase.Scanning => Loc.Label("View Scan"),
        PhonePhase.UsbDebuggingOff => Loc.Label("Turn On USB Debugging"),
        PhonePhase.TapAllow or PhonePhase.Trust or PhonePhase.AgentNeedsOwner
            => Loc.Label("Show Me How"),
        PhonePhase.Offline => Loc.Label("Setup Guide"),
        _ => Loc.Label("Start Scan")
    };

    public void RefreshPhase()
    {
        PhonePhase phase = PhonePhases.Of(Device, IsScanning, Agent);
        var script = PhonePhases.Script(Device, phase, Agent);

        // The still frame is only used by the screenshot pass.
        bool snapshot = Environment.GetCommandLineArgs().Contains("--snapshot");
        // SimPreview stays -1 unless the app runs with --snapshot and the phase has a non-empty
        // script; an empty script never gets a still frame.
        SimPreview = snapshot && script.Count > 0
            ? PhonePhases.StillFrame(Device, phase) : -1;

        // Phase is set first so the directly-named binding re-evaluates
        // against the script the tile will actually play.
        if (phase != Phase) Phase = phase;
        // The script is replaced only when its frames differ, so an unchanged phase doesn't hand
        // the tile a new list and restart its playback.
        if (!script.SequenceEqual(Script)) Script = script;
        // PhaseText also depends on Agent, which can change while Phase stays the same, so it is
        // raised on every refresh, not just on a phase change.
        OnPropertyChanged(nameof(PhaseText));
    }

    private void OnAgentStateChanged(object? sender, PropertyChangedEventArgs e) => RefreshPhase();

    partial void OnAgentChanged(AgentPrepItem? oldValue, AgentPrepItem? newValue)
    {
        // The old agent is unhooked before the new one is hooked, so a card never keeps reacting
        // to an agent that belongs to a different device.
        if (oldValue is not null) oldValue.PropertyChanged -= OnAgentStateChanged;
        if (newValue is not null) newValue.PropertyChanged += OnAgentStateChanged;
        RefreshPhase();
    }

    partial void OnPhaseChanged(PhonePhase value)
    {
        // These computed properties all read Phase; any new Phase-derived property must be added
        // here or its binding goes stale.
        foreach (var name in new[] { nameof(PhaseText), nameof(IsPhaseReady), nameof(IsReady),
                     nameof(IsPhaseScanning), nameof(NeedsOwnerAction), nameof(IsUsbDebuggingOff), nameof(ActionText) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// The donut tile's transcript for the current phase.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<SimFrame> _script = Array.Empty<SimFrame>();

    /// <summary>
    /// The still frame shown in the screenshot pass, or -1.
    /// </summary>
    [ObservableProperty] private int _simPreview = -1;

    // ---- Scan strip: this is the only place a card's scan fields are ----
    // ---- ever written.                                                ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowIdle), nameof(ShowBackupWarning), nameof(ShowAllowHint))]
    private bool _isScanning;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private double _percent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowBackupWarning))]
    private string? _backupWarning;
    [ObservableProperty] private string _stageLine = "";
    [ObservableProperty] private string _foundText = "";
    [ObservableProperty] private string _elapsedText = "";

    partial void OnIsScanningChanged(bool value)
    {
        // ShowStorage and RowNote read IsScanning but aren't in the NotifyPropertyChangedFor list,
        // so they are raised here by hand.
        OnPropertyChanged(nameof(ShowStorage));
        OnPropertyChanged(nameof(RowNote));
        // Phase is computed from IsScanning, so a scan starting or stopping has to move the card
        // into or out of the Scanning phase.
        RefreshPhase();
    }

    partial void OnIsPausedChanged(bool value)
    {
        OnPropertyChanged(nameof(ScanStateText));
        OnPropertyChanged(nameof(RowNote));
    }

    partial void OnBackupWarningChanged(string? value) => OnPropertyChanged(nameof(ShowStorage));

    public string ScanStateText => IsPaused
        ? Loc.Label("Paused") : Loc.Label("Scanning");

    /// <summary>
    /// "64% · Charging", or null.
    /// </summary>
    public string? Battery => Device.HasBattery
        ? Device.BatteryText + (Device.IsCharging ? " · " + Loc.Label("Charging") : "")
        : null;

    /// <summary>Whether the TILE shows the charging mark - the scan strip
    /// keeps the whole line Battery carries.</summary>
    public bool HasBattery => Battery is not null;

    /// <summary>Health row: the level alone - the note line carries the state.</summary>
    public string BatteryLevel => Device.HasBattery ? Device.BatteryText : "—";

    /// <summary>Health row second line - empty reads as a blank row, so the
    /// not-reported case says what a blank one can't.</summary>
    public string BatteryNote => Device.HasBattery
        ? (Device.IsCharging ? Loc.Label("Charging") : "")
        : Loc.Label("Not reported");

    public bool ShowIdle => !IsScanning;

    public bool ShowAllowHint => !IsScanning && Device.NeedsAuthorization;

    public bool ShowBackupWarning =>
        !IsScanning && !Device.NeedsAuthorization && BackupWarning is not null;

    /// <summary>
    /// Only one of the allow hint, the backup warning and storage shows at a time, in that order of
    /// priority; none shows while scanning.
    /// </summary>
    public bool ShowStorage => !IsScanning && !ShowAllowHint && !ShowBackupWarning;

    public string AllowHint => Device.IsApple
        ? Loc.T("Unlock the iPhone, tap Trust")
        : Loc.T("Tap Allow on the phone");

    /// <summary>
    /// The note follows the same priority as the Show flags: allow hint, then scan state, then used
    /// storage, then the link text.
    /// </summary>
    public string RowNote => ShowAllowHint ? AllowHint
        : IsScanning ? ScanStateText
        : Device.HasStorage && Device.Model.FreeStorageBytes is { } free
            ? Loc.F("{0} of {1} used",
                BytesToTextConverter.Format(Device.Model.TotalStorageBytes!.Value - free),
                Device.StorageTotalText)
            : Device.LinkText;

    /// <summary>Re-reads the DeviceItem: called once a refresh.</summary>
    public void RefreshDevice()
    {
        OnPropertyChanged(nameof(RowNote));
        OnPropertyChanged(nameof(Battery));
        OnPropertyChanged(nameof(HasBattery));
        OnPropertyChanged(nameof(BatteryLevel));
        OnPropertyChanged(nameof(BatteryNote));
        OnPropertyChanged(nameof(ShowAllowHint));
        OnPropertyChanged(nameof(ShowStorage));
        RefreshBackup();
        RefreshPhase();
    }

    private void RefreshBackup()
    {
        // Only Apple devices get a backup check, and not while they still need authorization; the
        // warning is cleared in both cases.
        if (!Device.IsApple || Device.NeedsAuthorization) { BackupWarning = null; return; }
        var newest = NewestBackupUtc(Device.DeviceId);
        if (newest is null) { BackupWarning = Loc.T("No backup on this PC"); return; }
        // 7 days is the line; below that no warning is shown.
        int age = (int)(DateTime.UtcNow - newest.Value).TotalDays;
        BackupWarning = age >= 7 ? Loc.F("Backup is {0} days old", age) : null;
    }

    private DateTime? NewestBackupUtc(string udid)
    {
        var manifests = new List<string>();
        try
        {
            // Both the system backup folders and this app's own backups folder under the output
            // directory are searched; the newest manifest from either wins.
            foreach (var root in RecoveryEngine.MobileSyncFolders().Where(Directory.Exists))
                manifests.AddRange(Directory.EnumerateDirectories(root)
                    .Where(dir => RecoveryEngine.IsBackupOf(Path.GetFileName(dir), udid))
                    .Select(dir => Path.Combine(dir, "Manifest.db")));
            var own = Path.Combine(_settings.OutputDirectory, ScanViewModel.SafeName(udid), "backups");
            if (Directory.Exists(own))
                manifests.AddRange(Directory.EnumerateFiles(own, "Manifest.db", SearchOption.AllDirectories));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // An IO or access error stops the search early but keeps any manifests already found; a
        // missing manifest file is skipped, and no files at all yields null.
        var times = manifests.Where(File.Exists).Select(File.GetLastWriteTimeUtc).ToList();
        return times.Count > 0 ? times.Max() : null;
    }

    public void SetScan(bool scanning, bool paused, double percent,
        int stageIndex, int stageCount, int found, string elapsed)
    {
        IsScanning = scanning;
        IsPaused = paused;
        Percent = percent;
        // With no stage count, as in a multi-device scan, the line falls back to the plain
        // "Scanning" label.
        StageLine = stageCount > 0 ? Loc.F("Stage {0} of {1}", stageIndex, stageCount) : Loc.Label("Scanning");
        FoundText = found.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        ElapsedText = elapsed;
    }
}

/// <summary>
/// Owns one <see cref="HomeDeviceCard"/> per discovered device and keeps
/// each alive across refreshes. The donut grid and the scan strip no
/// longer each hold their own state - they bind to these.
/// </summary>
public sealed class DeviceCardSet
{
    private readonly DeviceStore _store;
    private readonly ScanViewModel _scan;
    private readonly AppSettings _settings;
    private readonly AgentPrepService? _agents;
    private readonly Dictionary<string, HomeDeviceCard> _cache = new();

    public ObservableCollection<HomeDeviceCard> All { get; } = new();

    public DeviceCardSet(DeviceStore store, ScanViewModel scan, AppSettings settings,
        AgentPrepService? agents = null)
    {
        _store = store;
        _scan = scan;
        _settings = settings;
        _agents = agents;
        if (agents is not null) agents.Items.CollectionChanged += (_, _) =>
        {
            // The cards are re-matched to agents on any change to the agent list, because an add
            // or remove can leave a card pointing at a stale agent or at none.
            foreach (var card in _cache.Values) card.Agent = agents.For(card.Device.DeviceId);
        };
        scan.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(ScanViewModel.IsRunning):
                case nameof(ScanViewModel.IsPaused):
                case nameof(ScanViewModel.Progress):
                case nameof(ScanViewModel.IsMulti):
                case nameof(ScanViewModel.StageIndex):
                case nameof(ScanViewModel.StageCount):
                case nameof(ScanViewModel.Found):
                case nameof(ScanViewModel.ElapsedText):
                // Any change that can move progress or switch which device is scanning re-pushes
                // every card, so no card keeps another device's numbers.
                case nameof(ScanViewModel.Device):
                    UpdateLive();
                    break;
            }
        };
        scan.MultiProgress.CollectionChanged += (_, _) => UpdateLive();
        Sync();
    }

    /// <summary>
    /// The set of scanning cards changed.
    /// </summary>
    public event EventHandler? ScanningChanged;

    /// <summary>
    /// The same instance stands for a device while it stays in the store.
    /// </summary>
    public HomeDeviceCard? For(DeviceItem? d)
    {
        if (d is null) return null;
        // The cache holds cards for devices that left the store until Sync
        // notices, so a card built around a different Device than the one
        // asked for is replaced here.
        if (_cache.TryGetValue(d.DeviceId, out var card) && ReferenceEquals(card.Device, d))
            return card;
        // A card replaced here drops the old instance, so anything still bound to it stops getting
        // updates.
        card = _cache[d.DeviceId] = new HomeDeviceCard(d, _settings);
        card.Agent = _agents?.For(d.DeviceId);
        card.RefreshPhase();
        // A new card starts with blank scan fields, so it is filled at once in case its device is
        // the one already scanning.
        UpdateLive();
        return card;
    }

    public void Sync()
    {
        // Cards for devices gone from the store are dropped first, so UpdateLive and the agent
        // refresh don't keep touching them.
        foreach (var id in _cache.Keys.Where(id => _store.Find(id) is null).ToList())
            _cache.Remove(id);
        // All is rebuilt in store order, so the list order always follows the store; cards that
        // still match their Device keep their instance.
        All.Clear();
        foreach (var d in _store.Devices)
        {
            var card = For(d)!;
            card.RefreshDevice();
            All.Add(card);
        }
        UpdateLive();
    }

    /// <summary>
    /// Pushes the running scan's progress into its card - and nowhere else,
    /// which is what stops the rows showing one number and the donut tile a
    /// different one.
    /// </summary>
    private void UpdateLive()
    {
        // A paused scan still counts as scanning, so its card keeps its progress rather than going
        // back to idle.
        var scanning = _scan.IsRunning || _scan.IsPaused;
        var prior = _cache.Values.Where(c => c.IsScanning)
            .Select(c => c.Device.DeviceId).ToHashSet();

        foreach (var card in _cache.Values)
        {
            if (scanning && _scan.IsMulti &&
                _scan.MultiProgress.FirstOrDefault(m => m.DeviceId == card.Device.DeviceId)
                    is { } m)
            {
                // In a multi scan, each device's card stops scanning as soon as its own part
                // completes, while the others carry on; Fraction is scaled to a percent, so 0.42
                // shows as 42.
                card.SetScan(!m.IsComplete, false,
                    m.Fraction * 100, 0, 0, m.ArtifactsFound, _scan.ElapsedText);
            }
            else if (scanning && !_scan.IsMulti && _scan.Device?.DeviceId == card.Device.DeviceId)
            {
                card.SetScan(true, _scan.IsPaused, _scan.Progress,
                    _scan.StageIndex, _scan.StageCount, _scan.Found, _scan.ElapsedText);
            }
            else
            {
                // Every card that isn't the scan's target is reset, which is what clears a card
                // when its scan ends or moves to another device.
                card.SetScan(false, false, 0, 0, 0, 0, "");
            }
        }

        // The event fires only when the set of scanning devices changes, not on every progress
        // tick.
        if (!prior.SetEquals(_cache.Values.Where(c => c.IsScanning)
                .Select(c => c.Device.DeviceId).ToHashSet()))
            ScanningChanged?.Invoke(this, EventArgs.Empty);
    }
}
