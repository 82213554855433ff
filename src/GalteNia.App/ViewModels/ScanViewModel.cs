/*
 * Drives the phone scan screen: it holds the selected device, the scan mode and categories,
 * progress and result collections, and the save-location choices as observable properties for
 * binding. The constructor subscribes to AppState and DeviceStore events so that device selection,
 * resume and launch requests, and store changes update this state. Attribute-generated properties
 * name dependent properties and commands to re-notify, so derived values such as IsBusy, CanPause
 * or PhoneFacts refresh when their sources change. PhoneFacts assembles a grouped, read-only view
 * of the current device's details, and EncryptionText turns the raw encryption string into a short
 * label.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Data;
using GalteNia.Engine.Carving;
using GalteNia.Extraction;
using Microsoft.Win32;
using GalteNia.App.Controls;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.App.Views;
using GalteNia.Core.Platform;
using QRCoder;
using GalteNia.Core.Model;
using GalteNia.Core.Devices;
using GalteNia.Data.Cases;
using GalteNia.Devices;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Android;
using GalteNia.Devices.Ios;
using GalteNia.Engine;
using GalteNia.Engine.Connectors;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.App.ViewModels;

public sealed partial class ScanViewModel : ObservableObject, IPageBack
{
    private readonly IRecoveryEngine _engine;
    private readonly IScanManager _scanManager;
    private readonly ICaseRepository _cases;
    private readonly ICheckpointStore _checkpoints;
    private readonly AppState _state;
    private readonly AppSettings _settings;
    private readonly DialogService _dialogs;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private CancellationTokenSource? _cts;
    private bool _pauseRequested;
    private DateTime _runStarted;
    private TimeSpan _elapsedBeforeRun = TimeSpan.Zero;
    private int _lastSampleFound;
    private int _tick;
    private string? _lastStage;
    private readonly AdbClient _adb;
    private readonly AppleDeviceClient _apple;
    private readonly RecoverViewModel _recover;
    private readonly IImportedSourceHost _imports;
    private RecoveryResult? _partial;
    private ScanCheckpoint? _resumeFrom;

    /// <summary>
    /// Changing the step re-raises StepIndex, IsBusy and CanStepBack, so any of those derived
    /// getters must read Step to stay consistent.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StepIndex), nameof(IsBusy), nameof(CanStepBack))]
    private ScanStep _step;

    private readonly ICompanionService _companion;
    private readonly AgentPrepService _agentPrep;

    public DeviceStore Store { get; }

    /// <summary>
    /// Every property listed here is derived from the selected device, so a new device re-raises
    /// all of them, including PhoneFacts. The image command's CanExecute is also re-evaluated.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUseCompanion), nameof(ShowAgentHint), nameof(RawReach),
        nameof(CanImageDevice), nameof(ShowWhatsAppKey), nameof(PhoneFacts),
        nameof(StorageUsed), nameof(StorageText), nameof(HasStorage), nameof(StorageAlmostFull))]
    [NotifyCanExecuteChangedFor(nameof(ImageCardCommand))]
    private DeviceItem? _device;

    /// <summary>
    /// Defaults to a deep scan; ModeTitle, ModeDescription and IsRawMode are re-raised on each
    /// change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeTitle), nameof(ModeDescription), nameof(IsRawMode))]
    private ScanMode _selectedMode = ScanMode.Deep;

    public ObservableCollection<CategoryOption> Categories { get; } = new();
    private readonly Dictionary<ArtifactType, bool> _tickBeforeRaw = new();
    public ObservableCollection<ReadinessItem> Readiness { get; } = new();

    [ObservableProperty] private bool _includeBackups = true;

    [ObservableProperty] private bool _useCompanionApp;

    /// <summary>
    /// Every ArtifactType except Unknown, built once when the type is first used; Enum.GetValues
    /// orders them by underlying value.
    /// </summary>
    private static readonly ArtifactType[] AgentCategories =
        ((ArtifactType[])Enum.GetValues(typeof(ArtifactType)))
        .Where(t => t != ArtifactType.Unknown).ToArray();

    /// <summary>Read a whole storage card image instead of browsing the device.</summary>
    [ObservableProperty] private bool _useRawImage;
    [ObservableProperty] private string? _rawImagePath;

    /// <summary>Checksum every recovered file.</summary>
    [ObservableProperty] private bool _hashArtifacts;

    public string BackupPassword { get; set; } = "";
    [ObservableProperty] private string? _whatsAppKeyFile;
    public string WhatsAppKey { get; set; } = "";

    /// <summary>Advanced extras (image a raw drive, checksum) hidden until asked.</summary>
    [ObservableProperty] private bool _showAdvanced;

    /// <summary>
    /// Setting this re-queries StartScanCommand's CanExecute, so the start button enables and
    /// disables with it.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartScanCommand))]
    private bool _canStart;

    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] private string? _outputFreeText;

    public ObservableCollection<string> PrepTips { get; } = new();
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _stageMeasured;
    [ObservableProperty] private double _stageProgress;
    [ObservableProperty] private string _stageText = "Preparing…";
    [ObservableProperty] private string _stageWorkText = "";
    [ObservableProperty] private string _stageTimeLeftText = "";
    [ObservableProperty] private string _currentItem = "";
    [ObservableProperty] private int _validated;
    [ObservableProperty] private int _recoverable;
    [ObservableProperty] private int _stageIndex;
    [ObservableProperty] private int _stageCount;
    [ObservableProperty] private int _found;
    [ObservableProperty] private string _elapsedText = "00:00:00";
    /// <summary>
    /// Running state feeds IsBusy and CanPause, so both are re-raised when it flips.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy), nameof(CanPause))]
    private bool _isRunning;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isPaused;

    /// <summary>
    /// A multi-device scan changes whether pausing is offered, hence the CanPause notification.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPause))]
    private bool _isMulti;
    public ObservableCollection<DeviceScanState> MultiProgress { get; } = new();
    public ObservableCollection<MultiPhoneVm> MultiPhones { get; } = new();
    [ObservableProperty] private int _multiColumns = 2;
    public ObservableCollection<double> FoundSeries { get; } = new();
    public ObservableCollection<double> RateSeries { get; } = new();
    public ObservableCollection<CategoryCount> FoundByType { get; } = new();
    public ObservableCollection<LogEntry> Log { get; } = new();

    [ObservableProperty] private RecoveryResult? _result;
    public ObservableCollection<string> Warnings { get; } = new();
    public ObservableCollection<CategoryCount> ResultRows { get; } = new();
    public ObservableCollection<CategoryCount> SizeRows { get; } = new();
    [ObservableProperty] private IReadOnlyList<BarSegment> _storageSegments = Array.Empty<BarSegment>();
    [ObservableProperty] private bool _wasStopped;
    [ObservableProperty] private string _errorMessage = "";

    [ObservableProperty] private bool _imageInternalStorage;
    private string? _scanFolder;

    // Save step: where the recovered files and reports should go.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveFolderText))]
    private bool _saveEverything;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveFolderText))]
    private bool _chooseFolderManually;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveFolderText))]
    private string? _manualSaveFolder;

    /// <summary>
    /// The connection state and access level the category list was last built for; store changes
    /// compare against this pair to decide whether the list is stale.
    /// </summary>
    private (ConnectionState, AccessLevel) _categoriesBuiltFor;

    [ObservableProperty] private string? _imagingStatus;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImageCardCommand))]
    private bool _isImaging;

    private string? _mtpMediaConfirmedFor;

    /// <summary>
    /// Fixed set of eleven artifact types.
    /// </summary>
    private static readonly ArtifactType[] BackupCategories =
    {
        ArtifactType.Photo, ArtifactType.Video, ArtifactType.Audio,
        ArtifactType.Document, ArtifactType.Archive, ArtifactType.WhatsAppBackup,
        ArtifactType.AppDatabase, ArtifactType.AppMedia, ArtifactType.AppCache,
        ArtifactType.HighValueUserData, ArtifactType.GpsLocation,
    };

    private string? _resumeCheckpointId;
    private string? _agentBundle;
    private readonly AgentLink _link;
    private TimeSpan? _engineTimeLeft;

    public ObservableCollection<LiveGroup> LiveGroups { get; } = new();

    public ObservableCollection<StageItem> StageTrack { get; } = new();

    public ObservableCollection<StageItem> NowReading { get; } = new();

    /// <summary>Per-stage found counts, keyed by stage index.</summary>
    private readonly Dictionary<int, int> _stageFound = new();

    /// <summary>
    /// Timestamped progress samples, each pairing a moment with a progress value.
    /// </summary>
    private readonly Queue<(DateTime At, double Per)> _progressSamples = new();

    /// <summary>
    /// Maps engine stage names to user-facing labels by exact, case-sensitive match. Several
    /// forensic export formats share one label, start, finish and failure synonyms are grouped, and
    /// any unrecognised name falls back to the generic scanning label.
    /// </summary>
    internal static string FriendlyStage(string stage) => stage switch
    {
        "Storage index" => Loc.Label("Listing every file on the phone"),
        "Android accessible media copier" => Loc.Label("Analysing every readable file, database and cache"),
        "Device & system records" => Loc.Label("Reading device and system records"),
        "Google Takeout export" => Loc.Label("Reading the Google Takeout export"),
        "Feature-phone backup" => Loc.Label("Reading the phone backup file"),
        "BlackBerry backup" => Loc.Label("Reading the BlackBerry backup"),
        "Internal storage image (rooted phone)" => Loc.Label("Imaging and searching internal storage (rooted phone)"),
        "Android rooted app-database recovery" => Loc.Label("Reading app data (rooted phone)"),
        "Backup database & media extractor" => Loc.T("Reading the phone backup: messages, contacts, apps and media"),
        "Companion bundle ingest" => Loc.Label("Adding contacts, messages and calls"),
        "Phone records over USB" => Loc.Label("Reading contacts, calls, messages and calendar"),
        "WhatsApp chat backup" => Loc.Label("Reading WhatsApp chat backups"),
        "Removable-storage signature carver" => Loc.Label("Searching for deleted files"),
        "Magnet AXIOM XML export" or "XRY / XAMN XML export" or "XRY container (.xry)"
            or "MOBILedit XML export" or "Cellebrite report (.ufdr)" or "Oxygen Forensic XML export"
            => Loc.Label("Reading the forensic export"),
        "Starting" or "Queued" => Loc.Label("Getting ready"),
        "Done" or "Completed" => Loc.Label("Finished"),
        "Failed" or "Error" => Loc.Label("Could not finish"),
        _ => Loc.Label("Scanning the phone"),
    };

    public ScanViewModel(IRecoveryEngine engine, IScanManager scanManager, ICaseRepository cases,
        ICheckpointStore checkpoints, AppState state, AppSettings settings, DialogService dialogs,
        DeviceStore store, ICompanionService companion,
        AdbClient adb, AppleDeviceClient apple, RecoverViewModel recover,
        IImportedSourceHost imports, AgentPrepService agentPrep)
    {
        _adb = adb;
        _apple = apple;
        _recover = recover;
        _imports = imports;
        _agentPrep = agentPrep;
        // The agent link comes from AgentLink.Shared, built over the same ADB client this view
        // model uses.
        _link = AgentLink.Shared(adb);
        _companion = companion;
        _engine = engine;
        _scanManager = scanManager;
        _cases = cases;
        _checkpoints = checkpoints;
        _state = state;
        _settings = settings;
        _dialogs = dialogs;
        Store = store;
        // Assigning the backing field rather than the generated property seeds the checksum option
        // from settings without raising PropertyChanged during construction.
        _hashArtifacts = settings.HashArtifacts;
        // Ticks once per second on the dispatcher thread that created the timer, so OnTick can
        // touch bound properties directly.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => OnTick();

        // Only changes to SelectedDevice are handled; other AppState property changes are ignored
        // here.
        state.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppState.SelectedDevice)) OnSelectedDeviceChanged(); };
        state.ResumeRequested += (_, cp) => PrepareResume(cp);
        state.ScanLaunchRequested += (_, req) => OnScanLaunch(req);
        state.ScanForRequested += (_, dev) =>
        {
            // The request is dropped while a scan is busy or when it names a different device than
            // the one selected. With no device selected, Device?.DeviceId is null and the request
            // is dropped unless its DeviceId is null too, which leaves Device null for the next
            // line.
            if (IsBusy || Device?.DeviceId != dev.DeviceId) return;
            // Storage devices (cards, drives) are switched to raw carving, since the request
            // targets the whole medium.
            if (Device.IsStorage) SelectedMode = ScanMode.RawCarving;
            // The wizard jumps back to the mode step only from the pick, mode, result or viewer
            // steps; any other step is left untouched.
            if (Step is ScanStep.Pick or ScanStep.Mode or ScanStep.Result
                     or ScanStep.RecoveryViewer) Step = ScanStep.Mode;
        };
        store.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(ConnectedCount));
            OnPropertyChanged(nameof(HasPhone));
            // Device re-selection on store changes only happens on the pick step, so later steps
            // keep their device while the store refreshes.
            if (Step == ScanStep.Pick) OnSelectedDeviceChanged();
            Device?.Refresh();
            // Categories are rebuilt only when idle and when the phone's connection state or
            // access level differs from the pair recorded in _categoriesBuiltFor. For example, a
            // phone going from not rooted to rooted triggers one rebuild, and repeated store
            // events with the same pair trigger none.
            if (Device is { } phone && !IsBusy &&
                (phone.Model.ConnectionState, phone.Model.AccessLevel) != _categoriesBuiltFor)
                BuildCategories();
        };
        // Runs once so the view model reflects whatever device is already selected when it is
        // created.
        OnSelectedDeviceChanged();
    }

    /// <summary>
    /// Rebuilt on every read from the current device model; returns an empty array when no device
    /// is selected.
    /// </summary>
    public IReadOnlyList<PhoneFactGroup> PhoneFacts
    {
        get
        {
            var m = Device?.Model;
            if (m is null) return Array.Empty<PhoneFactGroup>();

            // Three groups, most at a glance first: what the phone is; who it is; what we can do with it.
            var phone = new List<PhoneFact>();
            Add(phone, "Model", m.Model);
            Add(phone, "Model number", m.ModelCode);
            Add(phone, "Manufacturer", m.Manufacturer);
            Add(phone, "System", Device!.OsText);
            Add(phone, "Chipset", m.Chipset);
            Add(phone, "RAM", Lookup("RAM"));

            var identity = new List<PhoneFact>();
            // When the model has no IMEI, the first detail labelled IMEI whose value contains a
            // digit and no space is used. A plain digit string is accepted; a value such as "Not
            // available" (no digit) or a spaced phrase is rejected.
            var imei = m.Imei ?? m.Details.FirstOrDefault(d => d.Label == "IMEI" && d.Value.Any(char.IsDigit) && !d.Value.Contains(' '))?.Value;
            // Only a real IMEI is shown in monospace; on Android without one, a hint text is
            // offered instead and other platforms pass null.
            Add(identity, "IMEI", imei ?? (Device.IsAndroid ? Loc.T("Hidden by Android (dial *#06#)") : null), mono: imei is not null);
            // A detail labelled "Hardware serial" takes precedence over the model's SerialNumber.
            Add(identity, "Serial number", Lookup("Hardware serial") ?? m.SerialNumber, mono: true);
            Add(identity, "Build", m.BuildNumber, mono: true);
            Add(identity, "Security patch", Lookup("Security patch"));
            Add(identity, "Carrier", Lookup("Carrier"));

            var status = new List<PhoneFact>();
            // Rooted is checked first regardless of platform; a non-rooted Android phone gets the
            // USB-debugging label, and anything else gets null.
            var accessMode = m.Capabilities.IsRooted
                ? Loc.T("Owner-rooted: full read")
                : Device.IsAndroid ? Loc.T("USB debugging, not rooted")
                : null;
            Add(status, "Access", accessMode);
            Add(status, "Encryption", EncryptionText(Lookup("Encryption"), m.Capabilities.EncryptedAtRest));
            Add(status, "Battery", Lookup("Battery"));

            var groups = new List<PhoneFactGroup>();
            // Groups with no facts are omitted, so a device with no readable details yields an
            // empty list rather than empty headings.
            if (phone.Count > 0) groups.Add(new(Loc.Label("Phone"), phone));
            if (identity.Count > 0) groups.Add(new(Loc.Label("Identity"), identity));
            if (status.Count > 0) groups.Add(new(Loc.Label("Status"), status));
            return groups;

            // Exact, case-sensitive label match against the device details; the first hit wins and
            // a missing label gives null.
            string? Lookup(string label) => m.Details.FirstOrDefault(d => d.Label == label)?.Value;
        }
    }

    /// <summary>Android's spelling of the encryption state as a short label: file-based
    /// encryption is not whole-disk encryption.</summary>
    private static string? EncryptionText(string? raw, bool encrypted)
    {
        // With no raw string, the capability flag alone decides: true shows "On", false shows
        // nothing.
        if (raw is null) return encrypted ? Loc.T("On") : null;
        // Uppercasing makes the checks case-insensitive. The checks run in order: an "UNENCRYPTED"
        // prefix gives "Off", then "FILE" wins over "BLOCK" when both appear, and any other
        // non-null value shows "On" even if the encrypted flag is false.
        var s = raw.ToUpperInvariant();
        if (s.StartsWith("UNENCRYPTED", StringComparison.Ordinal)) return Loc.T("Off");
        if (s.Contains("FILE", StringComparison.Ordinal)) return Loc.T("File-based encryption");
        if (s.Contains("BLOCK", StringComparison.Ordinal)) return Loc.T("Full-disk encryption");
        return Loc.T("On");
    }
}
