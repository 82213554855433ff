/*
 * Drives the recovery page as a step machine (NoDevice, Source, Mode, Prepare, Running, Completed,
 * Failed): it tracks the selected device, builds tickable categories for the chosen scan mode,
 * runs readiness checks, then starts either a single-device scan through the recovery engine or a
 * multi-device scan through the scan manager. Engine progress flows through OnProgress into the
 * counters, stage track, log and live groups, while a one-second dispatcher timer advances the
 * elapsed time and the sampled charts. A pause cancels the run's token but keeps its checkpoint
 * id, so ResumeAsync can rerun with it. Stopping or finishing goes through FinishAsync, which
 * saves to the current case and fills the result rows.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using GalteNia.App.Controls;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.App.Localization;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Ios;
using GalteNia.Engine;
using AdbClient = GalteNia.Devices.Adb.AdbClient;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>Page one — recover data — as one plain flow: choose data, look, watch, read.</summary>
public sealed partial class ScanViewModel : ObservableObject, IPageBack
{
    /// <summary>
    /// Single-device scans go through _engine in RunScanAsync; the multi-device batch goes through
    /// _scanManager in ScanAllAsync.
    /// </summary>
    private readonly IRecoveryEngine _engine;
    private readonly IScanManager _scanManager;
    /// <summary>
    /// Used to create a case when none is current (EnsureCaseAsync) and to save each finished
    /// result into it.
    /// </summary>
    private readonly ICaseRepository _cases;
    private readonly ICheckpointStore _checkpoints;
    private readonly AppState _state;
    private readonly AppSettings _settings;
    private readonly DialogService _dialogs;
    /// <summary>
    /// Runs only while a scan runs: started at the beginning of each run and stopped when the run
    /// returns, fails or is cancelled.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Token source of the run in progress; a new one is made at every start. Pause and StopAsync
    /// cancel it, and RunCompanionAsync links its 15-minute wait to it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Pause and Stop both cancel the same token; only this flag lets RunScanAsync tell a pause
    /// (keep the partial result and the checkpoint) from a stop (finish with what was found).
    /// </summary>
    private bool _pauseRequested;
    /// <summary>
    /// Start of the current run; OnTick shows _elapsedBeforeRun plus the time since this moment,
    /// and RunScanAsync's finally block adds each run's span to _elapsedBeforeRun, so the clock
    /// keeps counting across pause and resume.
    /// </summary>
    private DateTime _runStarted;
    private TimeSpan _elapsedBeforeRun;
    /// <summary>
    /// Found count at the previous chart sample; the difference to the next sample gives the rate
    /// series.
    /// </summary>
    private int _lastSampleFound;
    private int _tick;
    /// <summary>
    /// Stage name of the last progress report, compared with each new report so the log gets one
    /// Finished/Running pair per stage change rather than one per report.
    /// </summary>
    private string? _lastStage;

    private readonly AdbClient _adb;
    private readonly AppleDeviceClient _apple;
    /// <summary>
    /// Result of a paused run. StopAsync finishes it directly, because no run is in progress to
    /// cancel while paused.
    /// </summary>
    private RecoveryResult? _partial;
    /// <summary>
    /// Checkpoint picked on Home for resuming. It fixes the output folder and the case, skips the
    /// pre-scan prompts, and is cleared whenever OnSelectedDeviceChanged runs and after a run
    /// returns a result.
    /// </summary>
    private ScanCheckpoint? _resumeFrom;

    public ScanViewModel(
        IRecoveryEngine engine,
        IScanManager scanManager,
        ICaseRepository cases,
        ICheckpointStore checkpoints,
        AppState state,
        AppSettings settings,
        DialogService dialogs,
        DeviceStore store,
        ICompanionService companion,
        AdbClient adb,
        AppleDeviceClient apple)
    {
        _adb = adb;
        _apple = apple;
        _companion = companion;
        _engine = engine;
        _scanManager = scanManager;
        _cases = cases;
        _checkpoints = checkpoints;
        _state = state;
        _settings = settings;
        _dialogs = dialogs;
        Store = store;
        _hashArtifacts = settings.HashArtifacts;

        // A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so OnTick
        // can update bound properties directly.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => OnTick();

        // Only changes of the selected device matter here; OnSelectedDeviceChanged itself returns
        // early while a scan is busy.
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.SelectedDevice))
            {
                OnSelectedDeviceChanged();
            }
        };
        // Home's resume and the help cards' scan launches arrive as AppState events and are
        // handled by PrepareResume and OnScanLaunch.
        state.ResumeRequested += (_, cp) => PrepareResume(cp);
        state.ScanLaunchRequested += (_, req) => OnScanLaunch(req);
        // Scan Now on a device card: choose data, with Storage preselecting the raw-card mode.
        state.ScanForRequested += (_, dev) =>
        {
            // A Scan Now request is ignored while a scan is busy or when it names a device other
            // than the one in view.
            if (IsBusy || Device?.DeviceId != dev.DeviceId)
            {
                return;
            }
            if (Device.IsStorage)
            {
                SelectedMode = ScanMode.Raw;
            }
            // Only these steps jump to mode choice; Mode, Categories and Prepare stay where they
            // are, and Running is excluded by the busy check above.
            if (Step is ScanStep.NoDevice or ScanStep.Source or ScanStep.Completed or ScanStep.Failed)
            {
                Step = ScanStep.Mode;
            }
        };
        // The device list changed: connection counts are re-announced, the device is re-picked
        // only while none is in view, and the shown device refreshes its own texts.
        store.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(ConnectedCount));
            OnPropertyChanged(nameof(HasPhone));
            if (Step == ScanStep.NoDevice)
            {
                OnSelectedDeviceChanged();
            }
            Device?.Refresh();
        };

        // Picks the first device at construction, from the state's selection or, since Step starts
        // as NoDevice, the first ready device.
        OnSelectedDeviceChanged();
    }

    /// <summary>Whether the MRP-Agent step can be offered for the device in view.</summary>
    public bool CanUseCompanion => Device is { IsAndroid: true } && File.Exists(_settings.EffectiveCompanionApk);

    /// <summary>
    /// True only when the agent could be used but is switched off, the phone is not reported
    /// rooted, and at least one ticked category is one only the agent supplies. Example: unrooted
    /// Android, agent off, Contacts ticked gives true; ticking only Photo gives false.
    /// </summary>
    public bool ShowAgentHint
    {
        get
        {
            if (!CanUseCompanion || UseCompanionApp || Device?.Model.Capabilities.IsRooted == true)
            {
                return false;
            }
            return Categories.Any(c => c.IsSelected && AgentCategories.Contains(c.Type));
        }
    }

    /// <summary>
    /// A scan launched from a device's help card of another tool (Find WhatsApp, Contacts only,
    /// Get Location…): that category only, with the suggested extra (the MRP-Agent) switched on.
    /// </summary>
    private void OnScanLaunch(ScanLaunch req)
    {
        // A launch can arrive before any device was picked, so one more pick is tried; if there is
        // still no device, the launch is ignored.
        if (Device is null)
        {
            OnSelectedDeviceChanged();
        }
        if (Device is null)
        {
            return;
        }
        // Deep is set and the categories rebuilt for it first, so IsOffered and the support levels
        // match Deep before the requested ticks are applied.
        SelectedMode = ScanMode.Deep;
        BuildCategories();
        var wanted = req.Categories.ToHashSet();
        foreach (var c in Categories)
        {
            // Only the requested categories that are not unavailable on this device stay ticked.
            c.IsSelected = wanted.Contains(c.Type) && c.Support.IsUnavailable == false;
        }
        // When none of the requested categories can be read here, every available one is ticked
        // instead, so the scan never starts with nothing selected.
        if (!Categories.Any(c => c.IsSelected))
        {
            foreach (var c in Categories)
            {
                c.IsSelected = c.Support.IsUnavailable == false;
            }
        }
        // The agent is switched on only when the request asks for it and CanUseCompanion holds;
        // otherwise the previous setting stays.
        if (req.UseAgent && CanUseCompanion)
        {
            UseCompanionApp = true;
        }
        OnPropertyChanged(nameof(ShowAgentHint));
        GoPrepareCommand.NotifyCanExecuteChanged();
        // The advanced panel opens only when the launch asks for focus on the key field, and
        // closes otherwise.
        ShowAdvanced = req.FocusWhatsAppKey;
        Step = ScanStep.Mode;
    }

    // ───────────────────────────── source & mode ─────────────────────────────

    public DeviceStore Store { get; }
    /// <summary>
    /// Short operator tips for the readiness step, rebuilt by BuildPrepTipsAsync each time the
    /// checks run.
    /// </summary>
    public ObservableCollection<string> PrepTips { get; } = [];

    /// <summary>
    /// StepIndex, IsBusy and CanStepBack are recomputed from Step, so a step change has to announce
    /// them too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StepIndex), nameof(IsBusy), nameof(CanStepBack))]
    private ScanStep _step;

    /// <summary>
    /// Every device-dependent property listed here is derived from Device, and the card-image
    /// command's availability depends on it as well.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImageCardCommand)), NotifyPropertyChangedFor(nameof(CanUseCompanion), nameof(ShowAgentHint), nameof(RawReach), nameof(CanImageDevice), nameof(ShowWhatsAppKey))]
    private DeviceItem? _device;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeTitle), nameof(ModeDescription), nameof(IsRawMode))]
    private ScanMode _selectedMode = ScanMode.Deep;

    [ObservableProperty] private bool _includeBackups = true;

    [ObservableProperty] private bool _useCompanionApp;
    private readonly ICompanionService _companion;

    /// <summary>The categories only the agent on the phone can supply.</summary>
    private static readonly ArtifactType[] AgentCategories =
        [ArtifactType.Message, ArtifactType.Contact, ArtifactType.CallLog, ArtifactType.CalendarEvent];

    [ObservableProperty] private bool _useRawImage;
    [ObservableProperty] private string? _rawImagePath;
    /// <summary>
    /// Starts from the settings in the constructor and is copied into each ScanRequest by
    /// BuildRequest.
    /// </summary>
    [ObservableProperty] private bool _hashArtifacts;

    /// <summary>Which stage a phase of the recovery is in, as the operator reads it (the stage text explains the rest).</summary>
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
        "Companion bundle ingest" => Loc.Label("Adding contacts, messages and calls from MRP-Agent"),
        "Removable-storage signature carver" => Loc.Label("Searching the whole memory card"),
        _ => stage,
    };

    /// <summary>Whether each category was ticked before Raw Scan hid it.</summary>
    private readonly Dictionary<ArtifactType, bool> _tickBeforeRaw = new();

    public ObservableCollection<ReadinessItem> Readiness { get; } = [];
    [ObservableProperty] private string? _outputFreeText;
    [ObservableProperty] private bool _isChecking;
    /// <summary>
    /// Held as plain strings and sent in each request; ClearBackupPassword empties them after every
    /// finished, stopped or failed scan.
    /// </summary>
    public string BackupPassword { get; set; } = "";
    public string WhatsAppKey { get; set; } = "";
    [ObservableProperty] private bool _imageInternalStorage;
    [ObservableProperty] private string? _whatsAppKeyFile;
    [ObservableProperty] private bool _showAdvanced;
    private string? _scanFolder;

    /// <summary>
    /// Set only at the end of RunChecksAsync; StartScanCommand's availability follows it.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartScanCommand))] private bool _canStart;

    /// <summary>
    /// Raised after the password and keys are cleared, so listeners know the typed values are gone.
    /// </summary>
    public event EventHandler? BackupPasswordCleared;

    /// <summary>
    /// Offered for non-Apple devices that are either live (no imported kind) or imported as an
    /// Android backup, a folder or a messenger backup.
    /// </summary>
    public bool ShowWhatsAppKey => Device is { IsApple: false } d
        && d.Model.ImportedKind is null or ImportedSourceKind.AndroidBackup or ImportedSourceKind.Folder or ImportedSourceKind.WhatsAppBackup;

    [RelayCommand]
    private void BrowseWhatsAppKey()
    {
        var path = Shell.PickFile("Choose WhatsApp's key file",
            Loc.Label("WhatsApp key file|key;encrypted_backup.key;*.key|All files|*.*"), WhatsAppKeyFile);
        if (path is not null)
        {
            WhatsAppKeyFile = path;
        }
    }

    [RelayCommand] private void ClearWhatsAppKeyFile() => WhatsAppKeyFile = null;

    /// <summary>
    /// Clears every secret the request may carry, including the chosen key file, and then notifies
    /// listeners.
    /// </summary>
    private void ClearBackupPassword()
    {
        BackupPassword = "";
        WhatsAppKey = "";
        WhatsAppKeyFile = null;
        BackupPasswordCleared?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand] private void ToggleAdvanced() => ShowAdvanced = !ShowAdvanced;

    public ObservableCollection<CategoryOption> Categories { get; } = [];

    /// <summary>
    /// Counts only categories that can be ticked; an empty set reads as false. Setting it ticks
    /// every tickable category or unticks all, and never ticks one that cannot be ticked.
    /// </summary>
    public bool AllSelected
    {
        get
        {
            var available = Categories.Where(c => c.CanTick).ToList();
            return available.Count > 0 && available.All(c => c.IsSelected);
        }
        set
        {
            foreach (var c in Categories)
            {
                c.IsSelected = value && c.CanTick;
            }
            OnCategoryTicksChanged();
        }
    }

    /// <summary>
    /// Ticked against offered. Example: 5 ticked of 8 offered categories gives "5 Of 8".
    /// </summary>
    public string GroupsText => Loc.F("{0} Of {1}", Categories.Count(c => c.IsSelected), Categories.Count(c => c.IsOffered));

    public string StartButtonText => IsChecking ? Loc.Label("Checking…") : Loc.F("Start {0}", ModeTitle);

    /// <summary>
    /// Called for every single tick change through the handler attached in BuildCategories, so
    /// every derived text and both command states are refreshed together.
    /// </summary>
    private void OnCategoryTicksChanged()
    {
        OnPropertyChanged(nameof(CategoriesSummary));
        OnPropertyChanged(nameof(ShowAgentHint));
        OnPropertyChanged(nameof(SelectedCountText));
        OnPropertyChanged(nameof(AllSelected));
        OnPropertyChanged(nameof(GroupsText));
        GoPrepareCommand.NotifyCanExecuteChanged();
        StartFromChooseCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImageCardCommand))] private bool _isImaging;
    [ObservableProperty] private string? _imagingStatus;
    private string? _mtpMediaConfirmedFor;

    // ───────────────────────────── review ─────────────────────────────

    [ObservableProperty] private string _stageText = "Preparing…";
    /// <summary>
    /// IsBusy and CanPause derive from this flag, and so does OnSelectedDeviceChanged's early
    /// return while a scan runs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy), nameof(CanPause))] private bool _isRunning;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isPaused;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPause))] private bool _isMulti;
    [ObservableProperty] private RecoveryResult? _result;
    [ObservableProperty] private bool _wasStopped;

    /// <summary>
    /// Only single-device runs can pause; the multi-device batch can only be stopped.
    /// </summary>
    public bool CanPause => IsRunning && !IsMulti;

    /// <summary>
    /// Negative sizes count as zero, so an unknown size does not shrink the total.
    /// </summary>
    public string ResultTotalSize => Result is { } r
        ? BytesToTextConverter.Format(r.Artifacts.Sum(a => Math.Max(0, a.SizeBytes)))
        : "—";

    /// <summary>
    /// Shows the longer of the engine's duration and the time counted here across pauses. Example:
    /// duration 4 min, _elapsedBeforeRun 6 min gives 4 + (6 − 4) = 6 min; with 8 min and 6 min it
    /// stays 8 min.
    /// </summary>
    public string ResultDuration => Result is { } r
        ? Format(r.Duration + (_elapsedBeforeRun > r.Duration ? _elapsedBeforeRun - r.Duration : TimeSpan.Zero))
        : "—";

    /// <summary>
    /// A stopped scan always reads Stopped; otherwise "Successfully" appears only when at least one
    /// item was found.
    /// </summary>
    public string ResultTitle => WasStopped
        ? Loc.Label("Scan Stopped")
        : Result?.TotalCount > 0
            ? Loc.Label("Scan Completed Successfully")
            : Loc.Label("Scan Completed");

    public string ResultSubtitle => WasStopped
        ? Loc.T("Partial results are shown below. Preview them now, or resume the saved scan later from Home.")
        : Result?.TotalCount > 0
            ? Loc.T("Preview the found data and choose what to recover.")
            : Loc.T("Nothing recoverable was found with the current access level. See the notes below for what would help.");

    [RelayCommand]
    private async Task ScanAllAsync()
    {
        // Only devices that report ready are scanned; with none, an alert is shown and nothing
        // starts.
        var devices = Store.Devices.Where(d => d.IsReady).ToList();
        if (devices.Count == 0)
        {
            await _dialogs.AlertAsync("No ready devices", Loc.T("Connect at least one authorized device to scan."), false);
            return;
        }

        var requests = new List<ScanRequest>();
        // Every device's result goes into the same case, created here when none is current.
        var caseId = await EnsureCaseAsync();
        foreach (var d in devices)
        {
            // Each device gets its own fresh scan folder, and no request resumes a checkpoint.
            requests.Add(BuildRequest(d.DeviceId, caseId, NewScanFolder(d.DeviceId), null));
        }

        ResetTelemetry();
        _elapsedBeforeRun = TimeSpan.Zero;
        Step = ScanStep.Running;
        IsRunning = true;
        // IsMulti stays true after the batch ends; FinishAsync reads it to skip a second save,
        // because each device's result is saved in the loop below.
        IsMulti = true;
        IsPaused = false;
        _cts = new CancellationTokenSource();
        _runStarted = DateTime.Now;
        _timer.Start();
        AddLog($"Scanning {requests.Count} device(s) simultaneously", LogKind.Info);

        // Each report replaces the whole per-device list, and the overall fraction (0–1) is scaled
        // to the 0–100 bar.
        var progress = new Progress<MultiScanProgress>(mp =>
        {
            MultiProgress.Clear();
            foreach (var d in mp.Devices)
            {
                MultiProgress.Add(d);
            }
            Progress = mp.OverallFraction * 100;
            Found = mp.TotalArtifacts;
            StageText = Loc.F("{0} of {1} devices finished", mp.Devices.Count(x => x.IsComplete), mp.Devices.Count);
        });

        try
        {
            // The manager is started off the UI thread; Progress<T> posts its reports back to the
            // context captured when it was created here, the UI thread.
            var results = await Task.Run(() =>
                _scanManager.ScanAllAsync(requests, progress, _settings.MaxConcurrentScans, _cts.Token));

            // The merged result is labelled "multiple" and carries the mode selected now, not one
            // per device.
            var combined = new RecoveryResult
            {
                DeviceId = "multiple", Mode = SelectedMode, StartedUtc = _runStarted.ToUniversalTime(),
            };
            foreach (var r in results)
            {
                if (r.IsSuccess)
                {
                    // Each finding says which phone it came from; a "Listed on device" the engine set stays.
                    var who = r.Value.DeviceId;
                    // The source name prefers the device's display name, then the name in the
                    // result, then the raw device id.
                    var model = devices.FirstOrDefault(d => d.DeviceId == who)?.DisplayName ?? (string.IsNullOrWhiteSpace(r.Value.DeviceName) ? who : r.Value.DeviceName!);
                    foreach (var a in r.Value.Artifacts)
                    {
                        // "Source device" is always overwritten; TryAdd keeps a "Listed on device"
                        // value the engine already set.
                        a.Metadata["Source device"] = model;
                        a.Metadata.TryAdd("Listed on device", who);
                    }
                    combined.Artifacts.AddRange(r.Value.Artifacts);
                    combined.Warnings.AddRange(r.Value.Warnings);
                    // A failed save becomes a warning on the merged result, and the other devices
                    // are still merged.
                    try { await _cases.SaveResultAsync(caseId, r.Value); }
                    catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
                    { combined.Warnings.Add("Result not saved to the case database: " + ex.Message); }
                }
                else
                {
                    // A failed device adds its error text as a warning; its findings are simply
                    // absent.
                    combined.Warnings.Add(r.Error ?? Loc.T("A device scan failed."));
                }
            }
            combined.CompletedUtc = DateTimeOffset.UtcNow;
            // Whether the batch counts as completed or cancelled is read from the shared token
            // after all results are in.
            combined.Completed = !_cts.IsCancellationRequested;
            combined.Cancelled = _cts.IsCancellationRequested;

            foreach (var w in combined.Warnings)
            {
                Warnings.Add(w);
            }
            _timer.Stop();
            IsRunning = false;
            // A cancelled batch goes to FinishAsync as stopped, so the partial findings can still
            // be reviewed.
            await FinishAsync(combined, combined.Cancelled);
        }
        catch (OperationCanceledException)
        {
            // Reached only when the manager throws on cancellation instead of returning results;
            // nothing found is shown and the page goes to Failed.
            _timer.Stop();
            IsRunning = false;
            ErrorMessage = Loc.T("The multi-device scan was cancelled.");
            Step = ScanStep.Failed;
        }
    }

    /// <summary>
    /// Live telemetry of the current run, reset together by ResetTelemetry.
    /// </summary>
    [ObservableProperty] private double _progress;
    [ObservableProperty] private int _stageIndex;
    [ObservableProperty] private int _stageCount;
    [ObservableProperty] private int _found;
    [ObservableProperty] private string _currentItem = "";
    [ObservableProperty] private string _elapsedText = "00:00:00";

    /// <summary>
    /// Per-device state of a multi-device batch, refilled from each progress report.
    /// </summary>
    public ObservableCollection<DeviceScanState> MultiProgress { get; } = [];

    /// <summary>
    /// Found and found-per-minute over the run, advanced from the clock — the charts grow by
    /// themselves while a category is busy reading, instead of stopping between its updates.
    /// </summary>
    public ObservableCollection<double> FoundSeries { get; } = [];
    public ObservableCollection<double> RateSeries { get; } = [];
    public ObservableCollection<CategoryCount> FoundByType { get; } = [];
    public ObservableCollection<LogEntry> Log { get; } = [];
    public ObservableCollection<string> Warnings { get; } = [];

    /// <summary>
    /// Everything the recovery does, in order, while the agent reads — shown with its real
    /// stage progress, so nothing on the phone is mistaken for an unfinished app.
    /// </summary>
    public ObservableCollection<StageItem> StageTrack { get; } = [];
    public ObservableCollection<StageItem> NowReading { get; } = [];
    /// <summary>
    /// Found count at the moment each stage index first became Done, shown as that stage's detail.
    /// </summary>
    private readonly Dictionary<int, int> _stageFound = new();

    public ObservableCollection<CategoryCount> ResultRows { get; } = [];
    public ObservableCollection<CategoryCount> SizeRows { get; } = [];
    /// <summary>
    /// One bar segment per category with bytes, coloured by the category's brush; set by
    /// BuildResultRows.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<BarSegment> _storageSegments = Array.Empty<BarSegment>();

    /// <summary>The categories a mode records, in timeline order, with what it can do with each.</summary>
    public ObservableCollection<LiveGroup> LiveGroups { get; } = [];
    [ObservableProperty] private string _errorMessage = "";

    public int ConnectedCount => Store.Count;
    public bool IsBusy => IsRunning || IsPaused;
    /// <summary>
    /// True while a checkpoint from Home is waiting to be resumed.
    /// </summary>
    public bool IsResuming => _resumeFrom is not null;

    /// <summary>
    /// Text for the pending checkpoint; empty when nothing is being resumed.
    /// </summary>
    public string ResumeText => _resumeFrom is { } cp
        ? Loc.F("Continuing the {0} saved {1:g} ({2:N0} items so far). Finished stages are not repeated.", ModeName(cp.Mode), cp.UpdatedUtc.LocalDateTime, cp.ArtifactsSoFar)
        : "";

    /// <summary>
    /// Wizard position for the step header; NoDevice, Failed and Source all show as the first step.
    /// </summary>
    public int StepIndex => Step switch
    {
        ScanStep.Source or ScanStep.Mode => 0,
        ScanStep.Categories => 1,
        ScanStep.Prepare => 2,
        ScanStep.Running => 3,
        ScanStep.Completed => 4,
        _ => 0,
    };

    public string ModeTitle => ModeName(SelectedMode);

    public string ModeDescription => SelectedMode switch
    {
        ScanMode.Quick => Loc.T("Every readable file listed as a folder tree, plus existing backups. Files are copied and verified when you save them."),
        ScanMode.Deep => Loc.T("Every readable file listed, and every database (with its write-ahead log and rollback journal), cache, thumbnail store, backup and app export analysed; deleted records are rebuilt. Files are copied and verified when you save them."),
        _ => Loc.T("A search by content inside every readable file, and of whole memory cards and rooted phones, for lost photos, videos, audio and documents. Raw Scan shows only these four categories."),
    };

    public bool IsRawMode => SelectedMode == ScanMode.Raw;

    /// <summary>What reaching past encryption means on this particular phone.</summary>
    public string RawReach => Device?.Model.Platform switch
    {
        null => "",
        MobilePlatform.Storage => Loc.T("To search the whole card, first make a copy of it: use Image this card below."),
        MobilePlatform.Imported => Loc.T("Opened backups, exports and images are read completely in every scan mode; Deep Scan also rebuilds deleted database records."),
        MobilePlatform.Android when Device.Model.Capabilities.IsRooted => Loc.T("This phone is rooted by its owner: Raw Scan can also image and search its internal storage (turn on Image internal storage)."),
        _ => Loc.T("This phone's internal storage is encrypted and cannot be searched directly. Raw Scan searches inside every file it can read instead."),
    };

    /// <summary>
    /// Internal imaging is offered only for a rooted Android whose model reports no MtpShellPath;
    /// BuildRequest also requires Raw mode and the internal-storage option.
    /// </summary>
    public bool CanImageDevice => Device is { IsAndroid: true } d && d.Model.Capabilities.IsRooted && d.Model.MtpShellPath is null;

    /// <summary>Labels for what the agent can export.</summary>
    internal static string AgentCategoryName(string key) => key switch
    {
        "contacts" => Loc.Label("Contacts"),
        "calls" => Loc.Label("Call history"),
        "sms" => Loc.Label("Messages"),
        "mms" => Loc.Label("Picture messages"),
        "calendar" => Loc.Label("Calendar"),
        "media" => Loc.Label("Photos & videos"),
        _ => key,
    };

    // ───────────────────────────── data choice ─────────────────────────────

    public static string ModeName(ScanMode m) => m switch
    {
        ScanMode.Quick => Loc.Label("Quick Scan"), ScanMode.Deep => Loc.Label("Deep Scan"), _ => Loc.Label("Raw Scan"),
    };
    /// <summary>
    /// When the ticked count equals the offered count the text is "All categories", which also
    /// holds when both are zero; otherwise the ticked titles are joined with commas.
    /// </summary>
    public string CategoriesSummary => Categories.Count(c => c.IsSelected) == Categories.Count(c => c.IsOffered)
        ? Loc.Label("All categories")
        : (Categories.Count(c => c.IsSelected) is 0 ? Loc.Label("None selected") : string.Join(", ", Categories.Where(c => c.IsSelected).Select(c => c.Title)));

    public string SourcesSummary
    {
        get
        {
            // The first part names the kind of source: the imported type text, an Apple backup, or
            // device storage.
            var parts = new List<string> { Device?.IsImported == true ? Device.TypeText : Device?.IsApple == true ? Loc.Label("Device backup") : Loc.Label("Device storage") };
            if (IncludeBackups) parts.Add(Loc.Label("local backups"));
            if (UseRawImage && !string.IsNullOrWhiteSpace(RawImagePath)) parts.Add(Loc.Label("card image"));
            return string.Join(" + ", parts);
        }
    }

    /// <summary>
    /// A resumed checkpoint keeps its own folder; otherwise the folder made for this scan, and
    /// before any scan the device's folder under the save root.
    /// </summary>
    public string OutputDirectory => _resumeFrom?.OutputDirectory ?? _scanFolder ?? DeviceFolder(Device?.DeviceId ?? "device");

    private string DeviceFolder(string deviceId) => Path.Combine(_settings.OutputDirectory, SafeName(deviceId));

    private string NewScanFolder(string deviceId)
    {
        // Names the folder after the current local time to the second, under the device's folder.
        var label = $"Scan {DateTime.Now:yyyy-MM-dd HHmmss}";
        var folder = Path.Combine(DeviceFolder(deviceId), label);
        // While that name exists, a counter is appended: (2), (3) and so on; the time is read
        // again on each pass.
        for (var n = 2; Directory.Exists(folder); n++)
        {
            folder = Path.Combine(DeviceFolder(deviceId), $"Scan {DateTime.Now:yyyy-MM-dd HHmmss} ({n})");
        }

        // Files put into companion-bundle beforehand (the manual way to add an app export)
        // are part of this scan: a folder only the agent fills would otherwise never be read.
        var collected = Path.Combine(DeviceFolder(deviceId), "companion-bundle");
        if (Directory.Exists(collected))
        {
            try
            {
                // Files are copied keeping their relative paths; File.Copy does not overwrite, and
                // the first I/O or access error ends the loop and is logged, leaving the files
                // already copied in place.
                foreach (var src in Directory.EnumerateFiles(collected, "*", SearchOption.AllDirectories))
                {
                    var dst = Path.Combine(folder, "companion-bundle", Path.GetRelativePath(collected, src));
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(src, dst);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AddLog("The collected MRP-Agent export could not be added to this scan", LogKind.Warning, ex.Message);
            }
        }

        return folder;
    }

    private void OnSelectedDeviceChanged()
    {
        // The device cannot change under a running or paused scan.
        if (IsBusy)
        {
            return;
        }
        var was = Device?.DeviceId;
        // The state's selection wins; a ready device is picked on its own only while no device is
        // in view.
        Device = Store.Find(_state.SelectedDevice)
            ?? (Step == ScanStep.NoDevice ? Store.Devices.FirstOrDefault(d => d.IsReady) : null);
        // Writing back keeps AppState's selection equal to the device shown here.
        if (Device is not null && _state.SelectedDevice?.DeviceId != Device.DeviceId)
        {
            _state.SelectedDevice = Device.Model;
        }

        var changed = was != Device?.DeviceId;
        // Categories are rebuilt when the device changes, or when the list is empty (first pick).
        if (changed || Categories.Count == 0)
        {
            BuildCategories();
        }

        // With no device the page shows NoDevice; a new device moves NoDevice or Failed to Source,
        // and a device change during category or readiness steps goes back to mode choice, since
        // the categories were rebuilt.
        if (Device is null)
        {
            Step = ScanStep.NoDevice;
        }
        else if (Step is ScanStep.NoDevice or ScanStep.Failed)
        {
            Step = ScanStep.Source;
        }
        else if (changed && Step is ScanStep.Categories or ScanStep.Prepare)
        {
            Step = ScanStep.Mode;
        }

        // Any run of this method drops a pending resume, which is why PrepareResume sets the
        // checkpoint only after changing the selection.
        _resumeFrom = null;
        if (changed)
        {
            _scanFolder = null;
        }
        OnPropertyChanged(nameof(IsResuming));
    }

    private void BuildCategories()
    {
        // The list is emptied even when no device is in view.
        Categories.Clear();
        if (Device is null)
        {
            return;
        }
        _tickBeforeRaw.Clear();
        // One option per support entry of the device; it is offered when the current mode shows
        // that category, and ticked when offered and not unavailable.
        foreach (var s in Device.Support)
        {
            var offered = ResultCategories.ShownIn(SelectedMode, s.Type);
            var o = new CategoryOption
            {
                Type = s.Type,
                Support = s,
                Description = Describe(s.Type),
                IsOffered = offered,
                IsSelected = offered && s.Level != SupportLevel.Unavailable,
            };
            // Each option reports its own tick changes, keeping the summaries and command states
            // in step with the checkboxes.
            o.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CategoryOption.IsSelected)) OnCategoryTicksChanged(); };
            Categories.Add(o);
        }
        OnCategoryTicksChanged();
    }

    /// <summary>
    /// One line per category: what it contains. The availability itself is the icon and the
    /// word colour everywhere else, so it is not repeated here.
    /// </summary>
    private static string Describe(ArtifactType type) => type switch
    {
        ArtifactType.Photo => Loc.Label("Camera, screenshots"),
        ArtifactType.Video => Loc.Label("Camera, downloads"),
        ArtifactType.Audio => Loc.Label("Voice notes, recordings"),
        ArtifactType.Document => Loc.Label("PDF, Office files"),
        ArtifactType.ApplicationData => Loc.Label("WhatsApp, Telegram"),
        ArtifactType.Message => Loc.Label("SMS, MMS"),
        ArtifactType.Contact => Loc.Label("Numbers, e-mails"),
        ArtifactType.CallLog => Loc.Label("Call history"),
        ArtifactType.Url => Loc.Label("History and bookmarks"),
        ArtifactType.CalendarEvent => Loc.Label("Notes, calendar, browser"),
        ArtifactType.Note => Loc.Label("Notes and memos"),
        ArtifactType.Email => Loc.Label("Mail files and exported mailboxes"),
        ArtifactType.Location => Loc.Label("Photo locations and location history"),
        ArtifactType.DeviceSystemInfo => Loc.Label("Device info, SIM, Wi-Fi, accounts, apps, usage, logs"),
        _ => "",
    };

    /// <summary>
    /// Goes back to source choice, or to NoDevice when no device is in view.
    /// </summary>
    [RelayCommand] private void GoSource() => Step = Device is null ? ScanStep.NoDevice : ScanStep.Source;
    [RelayCommand] private void ChangeDevice() => _state.Navigate(Page.Devices);

    [RelayCommand] private void GoMode() => Step = ScanStep.Mode;

    /// <summary>Back is offered from the mode and readiness steps, never while busy.</summary>
    public bool CanStepBack => Step is ScanStep.Mode or ScanStep.Prepare && !IsBusy;

    /// <summary>Readiness returns to Mode, and Mode to Source (or NoDevice when no device is set).</summary>
    public void StepBack()
    {
        if (Step == ScanStep.Prepare) GoMode();
        else if (Step == ScanStep.Mode) GoSource();
    }
    [RelayCommand] private void GoCategories() => Step = ScanStep.Mode;
    /// <summary>
    /// Runs the readiness checks first; if any check failed, the readiness step is shown so the
    /// failures can be read, otherwise the scan starts without showing it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoPrepare))] private async Task StartFromChooseAsync()
    {
        if (IsChecking || IsBusy) return;
        ShowAdvanced = false;
        OnPropertyChanged(nameof(OutputDirectory));
        await RunChecksAsync();
        if (!CanStart) { Step = ScanStep.Prepare; return; }
        await StartScanAsync();
    }
    /// <summary>
    /// At least one ticked category is needed for both ways forward.
    /// </summary>
    private bool CanGoPrepare => Categories.Any(c => c.IsSelected);
    [RelayCommand(CanExecute = nameof(CanGoPrepare))]
    private async Task GoPrepareAsync()
    {
        Step = ScanStep.Prepare;
        OnPropertyChanged(nameof(CategoriesSummary));
        OnPropertyChanged(nameof(SourcesSummary));
        OnPropertyChanged(nameof(OutputDirectory));
        await RunChecksAsync();
    }

    /// <summary>
    /// Toggles: everything tickable when not all were ticked, otherwise nothing.
    /// </summary>
    [RelayCommand] private void SelectAllCategories() => AllSelected = !AllSelected;

    [RelayCommand] private void BrowseImage()
    {
        var path = Shell.PickFile("Choose a removable-card image",
            Loc.Label("Disk images|*.img;*.dd;*.bin;*.raw;*.001|All files|*.*"), RawImagePath);
        if (path is null)
        {
            return;
        }
        RawImagePath = path;
        // Turning the image on also moves Quick to Deep, through OnUseRawImageChanged.
        UseRawImage = true;
        OnPropertyChanged(nameof(SourcesSummary));
    }

    /// <summary>
    /// Card imaging is offered only for a storage device while no imaging is already running.
    /// </summary>
    public bool CanImageCard => Device is { IsStorage: true } && !IsImaging;

    [RelayCommand(CanExecute = nameof(CanImageCard))]
    private async Task ImageCardAsync()
    {
        // The serial must have at least two characters; only its first character is used, passed
        // to the imager and put in the file name.
        if (Device is not { IsStorage: true, Model.SerialNumber: { Length: >= 2 } serial })
        {
            return;
        }
        var letter = serial[..1];

        if (!await _dialogs.ConfirmAsync("Image this card",
            Loc.F("GalteNia Pro will make a read-only copy of the whole card {0} so deleted files can be found. ", Device.DisplayName)
            + Loc.T("Windows will ask for administrator approval for this step only."), Loc.Label("Create image"), "Cancel", destructive: false))
        {
            return;
        }

        // The image goes into the current output folder, named with the letter and the time to the
        // second.
        var output = Path.Combine(OutputDirectory, $"card-{letter}-{DateTime.Now:yyyyMMdd-HHmmss}.img");
        IsImaging = true;
        ImagingStatus = Loc.Label("Imaging…");
        try
        {
            var progress = new Progress<double>(p => ImagingStatus = Loc.F("Imaging… {0:P0}", p));
            // An unknown card size is passed as 0, and the copy cannot be cancelled from here.
            var result = await VolumeImager.ImageAsync(letter, output, Device.Model.TotalStorageBytes ?? 0, progress, CancellationToken.None);
            if (result.IsFailure)
            {
                ImagingStatus = result.Error;
                return;
            }
            RawImagePath = result.Value;
            UseRawImage = true;
            ImagingStatus = Loc.F("Card copy ready: {0}.", BytesToTextConverter.Format(new FileInfo(result.Value).Length));
            OnPropertyChanged(nameof(SourcesSummary));
        }
        finally
        {
            // Imaging is marked finished whether the copy succeeded, failed or threw, so the
            // command becomes available again.
            IsImaging = false;
        }
    }

    // ───────────────────────────── checks ─────────────────────────────

    [RelayCommand]
    private async Task RunChecksAsync()
    {
        IsChecking = true;
        // The list is rebuilt on every run, in a fixed order; the card image item is added only
        // when a card image is in use.
        Readiness.Clear();
        var device = new ReadinessItem { Title = Loc.Label("Device Connected") };
        var auth = new ReadinessItem { Title = Loc.Label("Allowed On The Device") };
        var deviceInfo = new ReadinessItem { Title = Loc.Label("Device Details Read") };
        var output = new ReadinessItem { Title = Loc.Label("Save Folder Ready") };
        var image = new ReadinessItem { Title = Loc.Label("Card image available") };
        foreach (var r in new[] { device, auth, deviceInfo, output }) Readiness.Add(r);
        if (UseRawImage) Readiness.Add(image);

        // The device is looked up again in the store, so a phone unplugged since it was picked
        // fails the first check.
        var live = Device is null ? null : Store.Find(Device.DeviceId);
        if (live is null)
        {
            device.State = CheckState.Fail; device.Detail = Loc.T("The device is no longer connected.");
        }
        else
        {
            device.State = CheckState.Pass;
            device.Detail = live.LinkText;
            // Missing authorization is marked Needed, not Fail, so on its own it does not block
            // starting.
            auth.State = live.IsReady ? CheckState.Pass : CheckState.Needed;
            auth.Detail = live.IsReady ? live.AccessText : live.ConnectionText;
            // Missing identity fields give a warning only; the scan can still start.
            var read = live.Platform != MobilePlatform.Unknown && live.ModelLine != DeviceItem.NotReported;
            deviceInfo.State = read ? CheckState.Pass : CheckState.Warn;
            deviceInfo.Detail = read ? live.ModelLine + " · " + live.OsText
                : Loc.T("Some identity fields were not reported; the scan can still run.");
            // When the engine reports that this device and mode need USB debugging, a Fail item is
            // added and starting is blocked.
            if (RecoveryEngine.NeedsUsbDebugging(live.Model, SelectedMode) is { } usbReason)
            {
                Readiness.Add(new ReadinessItem
                {
                    Title = Loc.Label("USB Debugging"),
                    State = CheckState.Fail,
                    Detail = Loc.T("Needed for Deep and Raw. Turn it on, or choose Quick Scan."),
                });
            }
        }

        var saveFolder = _settings.OutputDirectory;
        try
        {
            // The write probe runs only when the folder already exists; a missing folder skips the
            // probe and only its free space is measured.
            if (Directory.Exists(saveFolder))
            {
                var probe = Path.Combine(saveFolder, $".write-test-{Guid.NewGuid():N}");
                await File.WriteAllTextAsync(probe, "ok");
                File.Delete(probe);
            }
            var root = Path.GetPathRoot(Path.GetFullPath(saveFolder));
            // A root starting with two backslashes is a network share and is measured through
            // RecoveryFolder; a local root goes through DriveInfo.
            var free = root is null ? 0 : root.StartsWith(@"\\", StringComparison.Ordinal) ? RecoveryFolder.ShareFreeBytes(saveFolder) : new DriveInfo(root).AvailableFreeSpace;
            OutputFreeText = Loc.F("{0} free on {1}", BytesToTextConverter.Format(free), root);
            // Below 2 GiB (2 × 1024³ bytes) the folder check becomes a warning, which still allows
            // starting.
            output.State = free < 2L * 1024 * 1024 * 1024 ? CheckState.Warn : CheckState.Pass;
            output.Detail = free < 2L * 1024 * 1024 * 1024 ? Loc.F("Low disk space: {0}", OutputFreeText) : saveFolder + " · " + OutputFreeText;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            output.State = CheckState.Fail; output.Detail = Loc.F("Cannot write to {0}: {1}", saveFolder, ex.Message);
        }

        if (UseRawImage)
        {
            // A missing image file is marked Needed, which does not block starting either.
            var ok = !string.IsNullOrWhiteSpace(RawImagePath) && File.Exists(RawImagePath);
            image.State = ok ? CheckState.Pass : CheckState.Needed;
            image.Detail = ok ? Path.GetFileName(RawImagePath) + " · " + BytesToTextConverter.Format(new FileInfo(RawImagePath!).Length)
                : Loc.T("Choose the image file, or turn the card image option off.");
        }

        await BuildPrepTipsAsync(live);
        // Only Fail items block: Warn and Needed leave CanStart true.
        CanStart = Readiness.All(r => r.State != CheckState.Fail);
        IsChecking = false;
    }

    private async Task BuildPrepTipsAsync(DeviceItem? d)
    {
        PrepTips.Clear();
        // No tips without a device; imported files get a single tip about leaving the file in
        // place.
        if (d is null)
        {
            return;
        }
        if (d.IsImported)
        {
            PrepTips.Add("The file is only read. Keep it in place until you have saved.");
            return;
        }
        PrepTips.Add("Keep the phone connected and unlocked.");
        // The Developer Options probe runs only on a ready Android phone with no MtpShellPath; a
        // failed read adds no tip.
        if (d.IsAndroid && d.IsReady && d.Model.MtpShellPath is null)
        {
            // Stay Awake keeps the screen on while the phone is connected.
            var devOptions = await DeveloperOptionsProbe.ReadAsync(_adb, d.DeviceId);
            // A Developer Options setting that reads Recommended (off) for StayAwake is shown as the Stay
            // Awake tip; a failed read adds no tip.
            if (devOptions.IsSuccess && devOptions.Value.Any(c => c is not null && c.Setting == DevSetting.StayAwake && c.State == DevSettingState.Recommended))
            {
                PrepTips.Add("Turn on Stay Awake in Developer Options so the screen stays on.");
            }
            if (UseCompanionApp && CanUseCompanion)
            {
                PrepTips.Add("MRP-Agent opens on the phone. Tap Export My Data and allow each item.");
            }
        }
        if (d.IsApple)
        {
            PrepTips.Add("Tap Trust on the iPhone if asked. Call history needs an encrypted backup.");
        }
        // The Airplane Mode tip is shown for Deep and Raw only, on Apple or rooted phones.
        if (SelectedMode != ScanMode.Quick && (d.IsApple || d.Model.Capabilities.IsRooted))
        {
            PrepTips.Add("Optional: Airplane Mode stops new messages from overwriting deleted ones.");
        }
        PrepTips.Add("Do not use the phone during the scan. You can pause and resume.");
    }

    // ───────────────────────────── run ─────────────────────────────

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartScanAsync()
    {
        // The USB debugging gate may narrow the ticks or send the operator to setup; when it
        // returns false nothing starts.
        if (!await PassUsbDebuggingGateAsync())
        {
            return;
        }
        // The agent or backup offer is made only for a fresh scan; a resumed scan runs with its
        // checkpoint's choices.
        if (Device is not null && _resumeFrom is null)
        {
            await OfferWhatTheScanNeedsAsync(Device);
        }
        // A pending checkpoint from Home resumes by its id; otherwise a fresh scan starts.
        await RunScanAsync(_resumeFrom?.Id);
    }

    /// <summary>
    /// Without USB debugging only the public media collections open, and they need no app on the
    /// phone: Images and Videos, honestly, rather than the phone being refused or the agent asked
    /// for in turn.
    /// </summary>
    private async Task<bool> PassUsbDebuggingGateAsync()
    {
        // The gate applies only to Android phones reachable without debugging, and never to a
        // resume.
        if (!PhonePhases.IsMtpOnlyAndroid(Device) || IsResuming)
        {
            return true;
        }
        // No second dialog when the operator already chose media-only for this device and the
        // ticks are still only Photo and Video.
        if (Categories.Where(c => c.IsSelected).All(c => c.Type is ArtifactType.Photo or ArtifactType.Video)
            && _mtpMediaConfirmedFor == Device!.DeviceId)
        {
            return true;
        }
        // When the dialog returns false the operator is sent to the setup page and the scan does
        // not start.
        if (!await _dialogs.ConfirmAsync(Loc.Label("USB Debugging Is Off"),
            Loc.T("Only photos and videos can be read."),
            Loc.Label("Photos And Videos Only"), Loc.Label("Turn On USB Debugging"), destructive: false))
        {
            _state.Navigate(Page.Setup);
            return false;
        }
        // Accepting narrows the ticks to Photo and Video and remembers the device, so the next
        // start passes straight through.
        foreach (var c in Categories)
        {
            c.IsSelected = c.Type is ArtifactType.Photo or ArtifactType.Video;
        }
        _mtpMediaConfirmedFor = Device!.DeviceId;
        return true;
    }

    /// <summary>The categories only an iPhone backup carries.</summary>
    private static readonly ArtifactType[] BackupCategories =
        [ArtifactType.Message, ArtifactType.MessengerChat, ArtifactType.Contact, ArtifactType.CallLog, ArtifactType.ApplicationData];

    /// <summary>
    /// Before the scan, if any category needs the MRP-Agent, one choice for the whole scan: use it
    /// (removed afterwards when the settings say so) or do without it. The agent is only
    /// offered when a missing category is actually wanted.
    /// </summary>
    private async Task OfferWhatTheScanNeedsAsync(DeviceItem d)
    {
        // Nothing is offered for imported sources, devices not ready, or Raw mode.
        if (d.IsImported || !d.IsReady || SelectedMode == ScanMode.Raw)
        {
            return;
        }
        var wanted = Categories.Where(c => c.IsSelected).ToList();

        // The agent is offered only when ShowAgentHint holds and the model reports no
        // MtpShellPath; declining leaves UseCompanionApp as it was, and the backup question is not
        // asked afterwards.
        if (ShowAgentHint && d.Model.MtpShellPath is null)
        {
            var names = string.Join(", ", wanted.Where(c => AgentCategories.Contains(c.Type)).Select(c => c.Title));
            var msg = Loc.F("Android lets only an app on the phone read {0}. With your permission, {1} is installed for this scan and the owner allows each category on the phone.", names, "MRP-Agent") + " "
                + (_settings.RemoveAgentAfterCollect ? Loc.T("It is removed from the phone when the export has been collected.") + " " : "")
                + Loc.T("Without it, these categories are skipped on this phone.");
            if (await _dialogs.ConfirmAsync(Loc.T("Use MRP-Agent for these categories?"), msg, Loc.Label("Use MRP-Agent"), Loc.Label("Scan without them"), destructive: false))
            {
                UseCompanionApp = true;
            }
            return;
        }

        // Past an iPhone's lock only its backup carries messages, chats, contacts, call history and
        // the app databases, so offer to make one first. A backup made less than a week ago is used as it is.
        if (d.IsApple && IncludeBackups
            && wanted.Any(c => BackupCategories.Contains(c.Type)))
        {
            var newest = NewestIosBackup(d.DeviceId);
            // A backup younger than seven days is used without asking. Example: a Manifest.db
            // written three days ago returns here; one written ten days ago leads to the question.
            if (newest is { } lately && DateTime.UtcNow - lately < TimeSpan.FromDays(7))
            {
                return;
            }
            var why = newest is { } seen
                ? Loc.F("The newest backup of {0} on this PC is from {1}: anything newer is not in it.", d.DisplayName, seen.ToLocalTime().ToString("g"))
                : Loc.F("Messages, chats, contacts, call history and app data on {0} can only be read from a backup on this PC, and none was found.", d.DisplayName);
            var msg = why + " "
                + Loc.T("Making a backup now takes from a few minutes to an hour. Keep the iPhone unlocked and connected; it may ask for its passcode. Call history is included only when backup encryption is on.");
            if (await _dialogs.ConfirmAsync(newest is null ? Loc.T("Make an iPhone backup first?") : Loc.T("Make a new iPhone backup first?"),
                    msg, Loc.Label("Make backup now"), newest is null ? Loc.Label("Scan without it") : Loc.Label("Use the older backup"), destructive: false))
            {
                await MakeIosBackupAsync(d);
            }
        }
    }

    /// <summary>
    /// The device's backup with the most recent Manifest.db, whether it was made by iTunes or by
    /// Finder, or into the device's own backup folder: anything newer than this is missing.
    /// </summary>
    private DateTime? NewestIosBackup(string udid)
    {
        // Backups are found in the system backup folders by folder name and in this device's own
        // backups folder by Manifest.db files at any depth.
        var manifests = new List<string>();
        try
        {
            foreach (var folder in RecoveryEngine.MobileSyncFolders().Where(Directory.Exists))
            {
                manifests.AddRange(Directory.EnumerateDirectories(folder)
                    .Where(dir => RecoveryEngine.IsBackupOf(Path.GetFileName(dir), udid))
                    .Select(dir => Path.Combine(dir, "Manifest.db")));
            }
            var own = DeviceBackupFolder(udid);
            if (Directory.Exists(own))
            {
                manifests.AddRange(Directory.EnumerateFiles(own, "Manifest.db", SearchOption.AllDirectories));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // a folder vanished mid-listing: use what was found
        }
        // The newest last-write time of any Manifest.db found stands for the newest backup; with
        // none, the result is null.
        var dates = manifests.Where(File.Exists).Select(File.GetLastWriteTimeUtc).ToList();
        return dates.Count > 0 ? dates.Max() : null;
    }

    /// <summary>The place an iPhone's backup is made into when there is none of the right age, and the scan looks too.</summary>
    private string DeviceBackupFolder(string deviceId) => Path.Combine(DeviceFolder(deviceId), "backups");

    /// <summary>Making an iPhone backup in its place, behind a window that says something is happening and stops the wait.</summary>
    private async Task MakeIosBackupAsync(DeviceItem d)
    {
        // The backup goes into the device's own backups folder, which BuildRequest always adds to
        // the request, so the scan reads it.
        var dir = DeviceBackupFolder(d.DeviceId);
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await _dialogs.AlertAsync(Loc.T("The backup was not made"), ex.Message, true);
            return;
        }

        AddLog("Making an iPhone backup", LogKind.Running, dir);
        var prompt = new ConfirmDialogViewModel(_dialogs)
        {
            Title = Loc.F("Backing up {0}", d.DisplayName),
            Message = Loc.T("Keep the iPhone unlocked and connected. If it asks for its passcode, enter it on the iPhone. This window closes by itself when the backup finishes."),
            PrimaryText = Loc.Label("Stop and scan without it"),
            SecondaryText = null,
            Status = Loc.T("Backing up…"),
        };
        // The dialog and the backup race: whichever finishes first decides what happens.
        var stopped = _dialogs.ShowAsync(prompt);
        using var cts = new CancellationTokenSource();
        var backup = Task.Run(() => _apple.BackupAsync(d.DeviceId, dir, ct: cts.Token));
        if (await Task.WhenAny(stopped, backup) == stopped)
        {
            // The backup is cancelled and awaited, so it has ended before the scan begins; its
            // cancellation exception is swallowed.
            await cts.CancelAsync();
            try
            {
                await backup;
            }
            catch (OperationCanceledException)
            {
            }
            AddLog("iPhone backup stopped; scanning without it", LogKind.Warning);
            return;
        }
        // The backup finished first, so the waiting window is closed if it is still the one shown.
        if (_dialogs.Current == prompt)
        {
            _dialogs.Close(false);
        }

        GalteNia.Core.Common.Result result;
        try
        {
            result = await backup;
        }
        catch (OperationCanceledException)
        {
            // A backup that ends by cancellation is treated as a failure with a plain message.
            result = GalteNia.Core.Common.Result.Fail("The backup was stopped.");
        }
        if (result.IsSuccess)
        {
            AddLog("iPhone backup made", LogKind.Success, Loc.T("This scan reads it."));
        }
        else
        {
            AddLog("iPhone backup failed; scanning without it", LogKind.Warning, result.Error);
            await _dialogs.AlertAsync(Loc.T("The backup was not made"), result.Error + Environment.NewLine + Environment.NewLine
                                                                       + Loc.T("The scan continues with what the iPhone shares directly (photos and videos). You can also make a backup with Apple Devices or iTunes and scan again."), false);
        }
    }

    private async Task RunScanAsync(string? resumeId)
    {
        if (Device is null)
        {
            return;
        }

        // Telemetry is kept only when this resumes the pause made in this session; a resume from
        // Home or a fresh start begins with empty charts and log, and with the clock at zero.
        if (!(resumeId is not null && resumeId == _resumeCheckpointId))
        {
            ResetTelemetry();
            _elapsedBeforeRun = TimeSpan.Zero;
        }
        Step = ScanStep.Running;
        IsRunning = true;
        IsPaused = false;
        IsMulti = false;
        _pauseRequested = false;
        _cts = new CancellationTokenSource();
        _runStarted = DateTime.Now;
        _timer.Start();

        // Only a fresh scan makes a new folder; a resume writes into its checkpoint's folder.
        if (resumeId is null && _resumeFrom is null)
        {
            _scanFolder = NewScanFolder(Device.DeviceId);
            OnPropertyChanged(nameof(OutputDirectory));
        }
        var caseId = await EnsureCaseAsync();
        // A fresh scan drops the previous agent export; a resume keeps it, so the request points
        // at it again.
        if (resumeId is null)
        {
            _agentBundle = null;
        }
        // The agent step runs before the request is built, so the collected folder can be put into
        // it.
        if (UseCompanionApp && CanUseCompanion && resumeId is null)
        {
            await RunCompanionAsync(Device);
        }
        var request = BuildRequest(Device.DeviceId, caseId, OutputDirectory, resumeId);
        AddLog(resumeId is null ? Loc.Label("Scan started") : Loc.Label("Scan resumed"), LogKind.Info, ModeTitle + " · " + Device.DisplayName);

        var progress = new Progress<ScanProgress>(OnProgress);
        Result<RecoveryResult> outcome;
        try
        {
            // The engine runs on the thread pool; OnProgress is still called on the UI thread,
            // because the Progress<T> was created here.
            outcome = await Task.Run(() => _engine.ScanAsync(request, progress, _cts.Token));
        }
        catch (OperationCanceledException)
        {
            outcome = GalteNia.Core.Common.Result.Fail<RecoveryResult>("The scan was cancelled before it started.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            outcome = GalteNia.Core.Common.Result.Fail<RecoveryResult>(ex.Message);
        }
        finally
        {
            // Elapsed time is added and the running flag cleared on every exit, so the clock and
            // the pause state stay right even when the engine throws.
            _timer.Stop();
            _elapsedBeforeRun += DateTime.Now - _runStarted;
            IsRunning = false;
        }

        if (outcome.IsFailure)
        {
            // A failed scan clears the secrets and goes to the Failed step without results.
            AddLog("Scan failed", LogKind.Error, outcome.Error);
            ErrorMessage = outcome.Error ?? Loc.T("Unknown error.");
            ClearBackupPassword();
            Step = ScanStep.Failed;
            return;
        }

        var r = outcome.Value;
        // Where the scan reported no device facts, what the phone said about itself is listed
        // instead; a fact with no value is left out.
        var model = Device?.Model;
        void Fact(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                r.DeviceFacts.Add((label, value));
            }
        }
        // Facts are filled from the connected device only when the engine reported none; empty
        // values are skipped by Fact. Example: model "X" with code "Y" is listed as "X (Y)".
        if (model is not null && r.DeviceFacts.Count == 0)
        {
            Fact("Device Model", string.IsNullOrWhiteSpace(model.ModelCode)
                ? model.Model : $"{model.Model} ({model.ModelCode})");
            Fact("Manufacturer", model.Manufacturer);
            Fact(model.Platform is MobilePlatform.Ios or MobilePlatform.IPad ? "iOS" : "Android",
                model.OsVersion);
            // Without a serial number, the device id stands in only when it contains no ':'.
            Fact("Serial No.", model.SerialNumber
                ?? (model.DeviceId.Contains(':') ? null : model.DeviceId));
            Fact("IMEI", model.Imei);
            Fact("Storage", model.TotalStorageBytes is > 0
                ? BytesToTextConverter.Format(model.TotalStorageBytes.Value) : null);
            Fact("Encryption", model.Capabilities.EncryptedAtRest ? "On (Phone Encrypted)" : "Off");
            Fact("Root Access", model.Capabilities.IsRooted ? "Rooted" : "Not Rooted");
            Fact("Connection", GalteNia.Devices.DeviceMonitor.IsNetworkSerial(model.DeviceId) ? "Wi-Fi (Wireless Debugging)" : "USB Cable");
        }
        // A collected agent export marks the result and adds a note that the data was read on the
        // phone.
        if (_agentBundle is not null)
        {
            r.AgentCollected = true;
            r.Warnings.Add("Contacts, call history and messages were read on the phone by MRP-Agent with the owner's permission.");
        }
        _resumeFrom = null;
        OnPropertyChanged(nameof(IsResuming));
        // Warnings already listed, for example from an earlier part of a paused run, are not added
        // twice.
        foreach (var w in r.Warnings.Where(w => !Warnings.Contains(w)))
        {
            Warnings.Add(w);
        }

        // Only a cancellation that came from Pause and left a checkpoint becomes a pause; any
        // other cancellation ends as a stopped scan.
        if (r.Cancelled && _pauseRequested && r.CheckpointId is not null)
        {
            _partial = r;
            _resumeCheckpointId = r.CheckpointId;
            IsPaused = true;
            AddLog("Scan paused by operator", LogKind.Paused, Loc.F("{0:N0} items so far. Resume continues from here.", r.TotalCount));
            await ReloadCheckpointsAsync();
            return;
        }

        await FinishAsync(r, r.Cancelled);
    }

    internal void OnProgress(ScanProgress p)
    {
        // The stage track is updated first, before the log and counters.
        TrackStage(p);
        if (p.Stage != _lastStage)
        {
            // A stage change logs the end of the previous stage (except "Completed") with the
            // count so far, and the start of the new one with its number when a stage count is
            // known.
            if (_lastStage is not null && _lastStage != "Completed")
            {
                AddLog("Finished: " + FriendlyStage(_lastStage), LogKind.Success, Loc.F("{0:N0} items found so far", p.ArtifactsFound));
            }
            if (p.Stage != "Completed")
            {
                AddLog("Running: " + FriendlyStage(p.Stage), LogKind.Running, p.StageCount > 0 ? Loc.F("Stage {0} of {1}", p.StageIndex, p.StageCount) : null);
            }
            _lastStage = p.Stage;
        }
        StageText = FriendlyStage(p.Stage);
        StageIndex = p.StageIndex;
        StageCount = p.StageCount;
        // A negative fraction leaves the bar where it is; other values are scaled to percent and
        // clamped. Example: 0.42 gives 42, 1.3 gives 100.
        if (p.Fraction >= 0)
        {
            Progress = Math.Clamp(p.Fraction * 100, 0, 100);
        }
        Found = p.ArtifactsFound;
        if (p.CurrentItem is not null)
        {
            CurrentItem = p.CurrentItem;
        }

        // Counts per type replace earlier values rather than add to them; a type seen for the
        // first time gets a new row.
        if (p.CountsByType is { } counts)
        {
            foreach (var (type, count) in counts)
            {
                var row = FoundByType.FirstOrDefault(x => x.Type == type);
                if (row is null)
                {
                    FoundByType.Add(new CategoryCount { Type = type, Count = count });
                }
                else
                {
                    row.Count = count;
                }
            }
        }

        if (p.CountsByType is { } shown)
        {
            // Live groups are built lazily on the first report that carries counts.
            if (LiveGroups.Count == 0)
            {
                BuildLiveGroups();
            }
            foreach (var g in LiveGroups)
            {
                // Each group's count is the sum of every type that maps to that group.
                g.Count = shown.Where(kv => ResultCategories.Of(kv.Key) == g.Type).Sum(kv => kv.Value);
            }
        }
    }

    private void OnTick()
    {
        // The clock text changes every second; the charts are sampled only on every second tick.
        ElapsedText = Format(_elapsedBeforeRun + (DateTime.Now - _runStarted));
        if (++_tick % 2 != 0)
        {
            return;
        }
        Push(FoundSeries, Found);
        // The rate is per minute: two seconds between samples, times 30. Example: found rising
        // from 100 to 110 gives 10 × 30 = 300; a falling count gives 0.
        Push(RateSeries, Math.Max(0, Found - _lastSampleFound) * 30d);
        _lastSampleFound = Found;
    }

    private static void Push(ObservableCollection<double> series, double v)
    {
        // Keeps the last 90 samples, three minutes at one sample per two seconds; older ones drop
        // off the front.
        series.Add(v);
        while (series.Count > 90)
        {
            series.RemoveAt(0);
        }
    }

    // ───────────────────────────── pause / resume / stop ─────────────────────────────

    [RelayCommand]
    private void Pause()
    {
        // Pause is ignored unless a single-device scan is running.
        if (!IsRunning || IsMulti)
        {
            return;
        }
        _pauseRequested = true;
        StageText = Loc.Label("Pausing — saving progress…");
        // Cancelling stops the engine; RunScanAsync then sees _pauseRequested and keeps the
        // checkpoint.
        _cts?.Cancel();
    }

    /// <summary>
    /// Checkpoint id of the pause made in this session; ResumeAsync reruns with it, and
    /// ResetTelemetry clears it.
    /// </summary>
    private string? _resumeCheckpointId;

    [RelayCommand]
    private Task ResumeAsync() => _resumeCheckpointId is { } id ? RunScanAsync(id) : Task.CompletedTask;

    [RelayCommand]
    private async Task StopAsync()
    {
        if (!await _dialogs.ConfirmAsync("Stop the scan?", Loc.T("Items found so far are kept and you can review them. Your progress is saved, so the scan can still be resumed later from Home."), Loc.Label("Stop scan"), Loc.Label("Keep scanning"), destructive: true))
        {
            return;
        }
        // While paused there is no run to cancel, so the partial result is finished directly as
        // stopped.
        if (IsPaused && _partial is not null)
        {
            await FinishAsync(_partial, true);
            return;
        }
        StageText = Loc.Label("Stopping…");
        // Cancelling a running scan makes RunScanAsync finish it as stopped, because no pause was
        // requested.
        _cts?.Cancel();
    }

    // ───────────────────────────── finish ─────────────────────────────

    private async Task FinishAsync(RecoveryResult r, bool stopped)
    {
        // Clears the paused state and the secrets, publishes the result to the app state, and
        // drops the kept partial.
        IsPaused = false;
        WasStopped = stopped;
        ClearBackupPassword();
        Result = r;
        _state.LastResult = r;
        _partial = null;

        AddLog(stopped ? Loc.Label("Scan stopped") : Loc.Label("Scan completed"), stopped ? LogKind.Warning : LogKind.Success,
            Loc.F("{0:N0} items · {1:N0} verified · {2:N0} reconstructed · {3}", r.TotalCount, r.VerifiedCount, r.ReconstructedCount, Format(r.Duration)));

        try
        {
            // Nothing is saved when no case is current, or for a multi-device scan whose devices
            // were each saved already; save failures become a warning, not an error.
            if (!IsMulti && _state.CurrentCaseId is { } c)
            {
                await _cases.SaveResultAsync(c, r);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException or IOException)
        {
            Warnings.Add("The result could not be saved to the case database: " + ex.Message);
        }

        BuildResultRows(r);
        // A stopped scan keeps the bar where it stopped; a completed one shows 100.
        Progress = stopped ? Progress : 100;
        Step = ScanStep.Completed;
        // Checkpoints are reloaded so Home lists the saved state of this scan, or no longer lists
        // a finished one.
        await ReloadCheckpointsAsync();

        // A finished scan with something found goes straight to what it found: the preview is the
        // point of the scan, not a page to remember to open afterwards.
        if (!stopped && r.TotalCount > 0 && _state.ActivePage == Page.Scan)
        {
            _state.OpenResults();
        }
    }

    internal void BuildResultRows(RecoveryResult r)
    {
        ResultRows.Clear();
        SizeRows.Clear();
        // Negative sizes count as zero, so category shares add up from real sizes only.
        var total = r.Artifacts.Sum(a => Math.Max(0, a.SizeBytes));
        foreach (var g in r.ByCategory().OrderBy(g => ResultCategories.Order(g.Key)))
        {
            var bytes = g.Sum(a => Math.Max(0, a.SizeBytes));
            ResultRows.Add(new CategoryCount
            {
                Type = g.Key,
                Count = g.Count(),
                Bytes = bytes,
                Reconstructed = g.Count(a => a.Quality() == ArtifactQuality.Reconstructed),
                Share = total > 0 ? bytes * 100.0 / total : 0,
            });
        }
        SizeRows.Clear();
        // Size rows hold only categories with bytes, largest first; the same row objects are
        // shared with ResultRows.
        foreach (var row in ResultRows.Where(x => x.Bytes > 0).OrderByDescending(x => x.Bytes))
        {
            SizeRows.Add(row);
        }

        StorageSegments = ResultRows
            .Where(x => x.Bytes > 0)
            .Select(x => new BarSegment(x.Bytes, ArtifactTypeToBrushConverter.For(x.Type)!))
            .ToList();
        OnPropertyChanged(nameof(ResultTotalSize));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(ResultSubtitle));
        OnPropertyChanged(nameof(ResultDuration));
    }

    /// <summary>
    /// A null row opens the results without a category filter.
    /// </summary>
    [RelayCommand] private void ViewCategory(CategoryCount? row) => _state.OpenResults(row?.Type);
    [RelayCommand]
    private void RecoverSelected() => _state.OpenResults(null, ResultRows.Where(r => r.IsSelected).Select(r => r.Type).ToList());
    [RelayCommand] private void OpenReports() => _state.Navigate(Page.Reports);
    /// <summary>
    /// With a device, the readiness step opens and the checks rerun, without awaiting them.
    /// </summary>
    [RelayCommand] private void TryAgain()
    {
        if (Device is null)
        {
            Step = ScanStep.NoDevice;
            return;
        }
        _ = GoPrepareAsync();
    }

    [RelayCommand] private void NewScan()
    {
        Result = null;
        ResetTelemetry();
        // Clears the result and telemetry; the categories and the mode stay as they were.
        Step = Device is null ? ScanStep.NoDevice : ScanStep.Source;
    }

    [RelayCommand] private void BackToDevices() => _state.Navigate(Page.Devices);
    [RelayCommand] private void OpenHelp() => _state.Navigate(Page.Setup);
    [RelayCommand] private void OpenTools() => _state.OpenTool(ToolKind.Hub);

    private void PrepareResume(ScanCheckpoint cp)
    {
        // A resume request is ignored while a scan is busy.
        if (IsBusy)
        {
            return;
        }
        var match = Store.Find(cp.DeviceId);
        // A checkpoint can resume only on the device it was made on, so without that device the
        // page shows the failure text.
        if (match is null)
        {
            ErrorMessage = Loc.T("Connect the device this scan belongs to, then resume it again from Home. ")
                + Loc.T("Resuming needs the same device.");
            Step = ScanStep.Failed;
            return;
        }
        // The selection is changed first because OnSelectedDeviceChanged clears _resumeFrom
        // whenever it runs; the checkpoint is set after it, and its mode last.
        _state.SelectedDevice = match.Model;
        Device = match;
        _resumeFrom = cp;
        SelectedMode = cp.Mode;
        OnPropertyChanged(nameof(IsResuming));
        OnPropertyChanged(nameof(ResumeText));
        // Opens the readiness step without awaiting the checks.
        _ = GoPrepareAsync();
    }

    /// <summary>
    /// With any phone connected the devices page opens; otherwise the setup page.
    /// </summary>
    [RelayCommand] private void PickPhone()
        => _state.Navigate(Store.Devices.Any(d => !d.IsStorage && !d.IsImported) ? Page.Devices : Page.Setup);

    [RelayCommand] private void PickCard()
    {
        // The device in view is used when it is a card; otherwise the first card in the list, or
        // the devices page when there is none.
        var storage = Device is { IsStorage: true } ? Device : Store.Devices.FirstOrDefault(d => d.IsStorage);
        if (storage is null)
        {
            _state.Navigate(Page.Devices);
            return;
        }
        _state.SelectedDevice = storage.Model;
        // Setting the selection is handled through the state's PropertyChanged handler in the
        // constructor; if Device still differs afterwards, for example while busy, Raw mode is not
        // chosen.
        if (Device?.DeviceId != storage.DeviceId)
        {
            return;
        }
        SelectedMode = ScanMode.Raw;
        Step = ScanStep.Mode;
    }

    public bool HasPhone => Store.Devices.Any(d => !d.IsStorage && !d.IsImported);

    public string OutputDriveText
    {
        get
        {
            try
            {
                // The root without its trailing backslash. Example: a save folder on drive D gives
                // "D:"; an invalid path gives an empty text.
                return Path.GetPathRoot(Path.GetFullPath(_settings.OutputDirectory))?.TrimEnd('\\') ?? "";
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
            {
                return "";
            }
        }
    }

    public string OutputDriveFreeText
    {
        get
        {
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(_settings.OutputDirectory));
                // Free space of the save folder's drive, or a dash when the path or the drive
                // cannot be read.
                return root is null ? "—" : BytesToTextConverter.Format(new DriveInfo(root).AvailableFreeSpace);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
            {
                return "—";
            }
        }
    }

    public string RecoveryRootText => _settings.OutputDirectory;

    public string SelectedCountText
    {
        get
        {
            var n = Categories.Count(c => c.IsSelected);
            // "All n" only when every offered category is ticked and at least one is; otherwise
            // the bare count in the current culture.
            return n == Categories.Count(c => c.IsOffered) && n > 0 ? Loc.F("All {0}", n) : n.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Where the device is, and what will be read there.</summary>
    public IReadOnlyList<LookPlace> LookPlaces
    {
        get
        {
            // Rebuilt on every read from the device kind, the mode and the source options; the
            // list is empty without a device.
            var list = new List<LookPlace>();
            var d = Device;
            if (d is null)
            {
                return list;
            }
            var raw = SelectedMode == ScanMode.Raw;
            var deep = SelectedMode == ScanMode.Deep;
            // Exactly one branch applies, in this order: imported, storage card, Apple, Raw on an
            // Android phone, other modes on an Android phone.
            if (d.IsImported)
            {
                Add("\uE8E5", Loc.Label("Opened File"));
            }
            else if (d.IsStorage)
            {
                Add("\uE7F1", Loc.Label("Card Files"));
                if (raw || UseRawImage)
                {
                    Add("\uEDA2", Loc.Label("Card Image"));
                }
            }
            else if (d.IsApple)
            {
                Add("\uEB9F", Loc.Label("Camera Roll"));
                Add("\uE896", Loc.Label("Computer Backup"));
                if (deep)
                {
                    Add("\uE8F1", Loc.Label("App Databases"));
                }
            }
            else if (raw)
            {
                Add("\uE721", Loc.Label("Inside Every File"));
                if (UseRawImage)
                {
                    Add("\uEDA2", Loc.Label("Card Image"));
                }
                if (ImageInternalStorage)
                {
                    Add("\uEDA2", Loc.Label("Internal Storage"));
                }
            }
            else
            {
                Add("\uE8B7", Loc.Label("Shared Storage"));
                if (deep)
                {
                    Add("\uE74D", Loc.Label("Recycle Bin"));
                    Add("\uEB9F", Loc.Label("Gallery Previews"));
                    Add("\uE91B", Loc.Label("Thumbnails"));
                    Add("\uE8F1", Loc.Label("App Databases"));
                    Add("\uE7F4", Loc.Label("Device Records"));
                }
            }
            // Backups and the agent are listed for every kind except imported sources (backups
            // only) and Raw mode (both).
            if (IncludeBackups && !d.IsImported && !raw)
            {
                Add("\uE896", Loc.Label("Backups"));
            }
            if (UseCompanionApp && CanUseCompanion && !raw)
            {
                Add("\uE8EA", Loc.Label("MRP-Agent"));
            }
            return list;

            void Add(string glyph, string label) => list.Add(new LookPlace(glyph, label));
        }
    }

    private void RefreshModeSummary()
    {
        // Re-announces every summary shown with the mode, called on step, mode, hashing and
        // internal-imaging changes.
        OnPropertyChanged(nameof(LookPlaces));
        OnPropertyChanged(nameof(SelectedCountText));
        OnPropertyChanged(nameof(OutputDriveText));
        OnPropertyChanged(nameof(OutputDriveFreeText));
        OnPropertyChanged(nameof(RecoveryRootText));
        OnPropertyChanged(nameof(HasPhone));
    }

    /// <summary>
    /// Shows the stage position once the engine reports a stage count, and the elapsed time before
    /// that.
    /// </summary>
    public string StepOfText => StageCount > 0 ? Loc.F("Step {0} Of {1}", StageIndex, StageCount) : ElapsedText;

    /// <summary>The timeline rows a mode reads, each marked when one of its categories was picked.</summary>
    internal void BuildLiveGroups()
    {
        // One row per result group; a row is marked picked when the mode shows the group and a
        // ticked category maps to it.
        LiveGroups.Clear();
        foreach (var t in ResultCategories.All)
        {
            var picked = ResultCategories.ShownIn(SelectedMode, t)
                && Categories.Any(c => c.IsSelected && ResultCategories.Of(c.Type) == t);
            LiveGroups.Add(new LiveGroup { Type = t, IsPicked = picked });
        }
    }

    // ───────────────────────────── stage track ─────────────────────────────

    private void TrackStage(ScanProgress p)
    {
        // Reports without a stage count or index, and the final "Completed" report, leave the
        // track unchanged.
        if (p.StageCount <= 0 || p.StageIndex <= 0 || p.Stage == "Completed")
        {
            return;
        }
        // The track grows to the reported stage count with numbered placeholder titles; it never
        // shrinks during a run.
        while (StageTrack.Count < p.StageCount)
        {
            StageTrack.Add(new StageItem { Index = StageTrack.Count + 1, Title = Loc.F("Stage {0}", StageTrack.Count + 1) });
        }
        foreach (var s in StageTrack)
        {
            s.IsLast = s.Index == StageTrack.Count;
        }
        // Math.Min keeps an index above the count inside the list; the stage being reported gets
        // its operator title.
        StageTrack[Math.Min(p.StageIndex, StageTrack.Count) - 1].Title = FriendlyStage(p.Stage);      // the stage the recovery reports read how the operator reads them

        foreach (var s in StageTrack)
        {
            // Lower indexes are Done, the reported one Current, higher ones Pending.
            var state = s.Index < p.StageIndex ? StageState.Done : s.Index == p.StageIndex ? StageState.Current : StageState.Pending;
            if (state == StageState.Done && s.State != StageState.Done)
            {
                // A stage's found count is recorded only at the moment it first becomes Done, so
                // later reports do not change it.
                _stageFound[s.Index] = p.ArtifactsFound;
            }
            s.State = state;
            s.Detail = state switch
            {
                StageState.Current => Loc.Label("Reading…"),
                StageState.Done when _stageFound.TryGetValue(s.Index, out var n) => Loc.F("{0:N0} found so far", n),
                StageState.Done => "",
                _ => Loc.Label("Next"),
            };
        }

        // A window of up to four stages around the current one, the two before and the one after.
        // Example: current 5 shows 5, then 4 and 3, then 6.
        var now = StageTrack.Where(s => s.Index >= p.StageIndex - 2 && s.Index <= p.StageIndex + 1).ToList();
        // The visible list is rebuilt only when the window's items change.
        if (!now.SequenceEqual(NowReading))
        {
            NowReading.Clear();
            foreach (var s in now.OrderBy(s => s.State == StageState.Current ? 0 : s.State == StageState.Done ? 1 : 2).ThenByDescending(s => s.Index))
            {
                NowReading.Add(s);
            }
        }
    }

    private void ResetTelemetry()
    {
        Progress = 0;
        Found = 0;
        StageIndex = 0;
        StageCount = 0;
        StageText = Loc.Label("Preparing…");
        CurrentItem = "";
        ElapsedText = "00:00:00";
        _lastStage = null;
        _lastSampleFound = 0;
        _tick = 0;
        FoundSeries.Clear();
        RateSeries.Clear();
        FoundByType.Clear();
        Log.Clear();
        Warnings.Clear();
        MultiProgress.Clear();
        StageTrack.Clear();
        NowReading.Clear();
        _stageFound.Clear();
        BuildLiveGroups();
        _partial = null;
        _resumeCheckpointId = null;
    }

    /// <summary>
    /// Newest entries are inserted at the top of the log.
    /// </summary>
    private void AddLog(string text, LogKind kind, string? detail = null) => Log.Insert(0, new LogEntry(DateTime.Now, text, kind, detail));

    /// <summary>
    /// Folder of the collected agent export, set only after a successful collection and passed to
    /// the engine in the request.
    /// </summary>
    private string? _agentBundle;

    /// <summary>
    /// MRP-Agent's route: install and open it, wait for the owner's own taps on the phone, then
    /// pull what it saved into a temporary folder the scan reads, and remove it from the phone
    /// when the settings say so.
    /// </summary>
    private async Task RunCompanionAsync(DeviceItem device)
    {
        AddLog("Opening MRP-Agent on the phone", LogKind.Running, device.DisplayName);
        // If the agent cannot be opened the scan carries on without it; nothing else in this
        // method runs.
        var deployed = await _companion.DeployAsync(device.DeviceId, _settings.EffectiveCompanionApk);
        if (deployed.IsFailure)
        {
            AddLog("MRP-Agent could not be opened; continuing with direct recovery", LogKind.Warning, deployed.Error);
            return;
        }

        var prompt = new ConfirmDialogViewModel(_dialogs)
        {
            Title = Loc.F("Waiting for the owner on {0}", device.DisplayName),
            Message = Loc.F("{0} is open on the phone. On the phone, tap Export my data, then Allow each category the owner wants to include. ", "MRP-Agent")
                      + Loc.T("This window closes by itself when the export finishes."),
            PrimaryText = Loc.Label("Skip this step"),
            SecondaryText = null,
            Status = Loc.T("Waiting for the owner to tap Export my data…"),
        };
        var skipped = _dialogs.ShowAsync(prompt);
        // The wait ends when the scan is cancelled or after 15 minutes, whichever comes first.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? CancellationToken.None);
        wait.CancelAfter(TimeSpan.FromMinutes(15));
        var progress = new Progress<AgentStatus>(s => prompt.Status = AgentSummary(s, false));
        var waiting = _companion.WaitForExportAsync(device.DeviceId, deployed.Value, progress, wait.Token);
        // Skipping in the window cancels the wait and continues without the agent's data.
        if (await Task.WhenAny(skipped, waiting) == skipped)
        {
            await wait.CancelAsync();
            AddLog("MRP-Agent step skipped", LogKind.Warning);
            return;
        }
        if (_dialogs.Current == prompt)
        {
            _dialogs.Close(false);
        }

        Result<AgentStatus> status;
        try
        {
            // A timeout or scan cancellation arrives here as OperationCanceledException and
            // continues without the agent.
            status = await waiting;
        }
        catch (OperationCanceledException)
        {
            AddLog("MRP-Agent export not finished in time; continuing with direct recovery", LogKind.Warning);
            return;
        }
        if (status.IsFailure)
        {
            AddLog("MRP-Agent export unavailable", LogKind.Warning, status.Error);
            return;
        }
        // A state other than "complete" is still collected, but logged as a warning.
        AddLog("MRP-Agent export " + status.Value.State, status.Value.State == "complete" ? LogKind.Success : LogKind.Warning,
            AgentSummary(status.Value, true));

        // The export is pulled into a new temporary folder; only a successful pull keeps that
        // folder for the request.
        var target = SecureTemp.NewDirectory("agent-");
        var collected = await _companion.CollectBundleAsync(device.DeviceId, target);
        if (collected.IsSuccess)
        {
            _agentBundle = target;
            AddLog("MRP-Agent export collected", LogKind.Success);
        }
        else
        {
            AddLog("MRP-Agent export not collected; continuing with direct recovery", LogKind.Warning, collected.Error);
            return;
        }
        // The agent is removed only after a successful collection, and only when the settings ask
        // for it; a failed removal is only logged.
        if (_settings.RemoveAgentAfterCollect)
        {
            var removed = await _companion.RemoveAsync(device.DeviceId);
            AddLog(removed.IsSuccess ? Loc.F("{0} removed from the phone", "MRP-Agent") : Loc.F("{0} could not be removed", "MRP-Agent"),
                removed.IsSuccess ? LogKind.Info : LogKind.Warning, removed.Error);
        }
    }

    /// <summary>What the phone has reported so far, in one line (categories, not items: the rest stays behind it).</summary>
    internal static string AgentSummary(AgentStatus s, bool finished)
    {
        // One part per category with a known status; unknown statuses are left out, and a missing
        // count shows as 0. Example: contacts done with 120 and sms skipped give "Contacts 120 ·
        // Messages: not allowed".
        var done = s.Categories.Select(c => c.Value.Status switch
            {
                "done" => $"{AgentCategoryName(c.Key)} {c.Value.Count.GetValueOrDefault():N0}",
                "running" => Loc.F("{0}: exporting…", AgentCategoryName(c.Key)),
                "skipped" => Loc.F("{0}: not allowed", AgentCategoryName(c.Key)),
                "failed" => Loc.F("{0}: could not be read", AgentCategoryName(c.Key)),
                _ => null,
            })
            .Where(p => p is not null);
        var line = string.Join(" · ", done);
        // An empty line reads "Nothing was exported." once finished, and the waiting text while
        // the export runs.
        return line.Length > 0 ? line : finished ? Loc.T("Nothing was exported.") : Loc.T("Waiting for the owner to tap Export my data…");
    }

    private async Task<string> EnsureCaseAsync()
    {
        // A resumed scan stays in its checkpoint's case: the engine refuses a checkpoint of another case.
        var caseId = _resumeFrom?.CaseId ?? _state.CurrentCaseId ?? await _cases.CreateCaseAsync($"{Device?.DisplayName ?? "Scan"} · {DateTime.Now:yyyy-MM-dd HH:mm}", Environment.UserName);
        // The checkpoint's case comes first, then the current case, then a new case named after
        // the device and the time; the chosen id becomes the current case.
        _state.CurrentCaseId = caseId;
        return caseId;
    }

    private ScanRequest BuildRequest(string deviceId, string caseId, string outputDir, string? resumeId)
    {
        var request = new ScanRequest
        {
            DeviceId = deviceId,
            Mode = SelectedMode,
            OutputDirectory = outputDir,
            IncludeLocalBackups = IncludeBackups,
            IncludeSdCard = UseRawImage,
            RawImagePath = UseRawImage ? RawImagePath : null,
            AcquireDeviceImage = SelectedMode == ScanMode.Raw && ImageInternalStorage && CanImageDevice,
            HashArtifacts = HashArtifacts,
            BackupPassword = string.IsNullOrEmpty(BackupPassword) ? null : BackupPassword,
            CaseId = caseId,
            ResumeCheckpointId = resumeId,
            CompanionBundleDirectory = _agentBundle,
        };
        // The device's own backups folder is always added, so a backup made by MakeIosBackupAsync
        // is read by this scan.
        request.BackupFolders.Add(DeviceBackupFolder(deviceId));
        // The typed key and the chosen key file both go into the same key list when present.
        if (!string.IsNullOrWhiteSpace(WhatsAppKey))
        {
            request.WhatsAppKeys.Add(WhatsAppKey!);
        }
        if (!string.IsNullOrWhiteSpace(WhatsAppKeyFile))
        {
            request.WhatsAppKeys.Add(WhatsAppKeyFile!);
        }
        // The category list is filled only when some offered category is unticked; with every
        // offered category ticked it is sent empty.
        if (Categories.Any(c => c.IsOffered && !c.IsSelected))
        {
            foreach (var c in Categories.Where(c => c.IsSelected))
            {
                request.Categories.Add(c.Type);
            }
        }
        return request;
    }

    private async Task ReloadCheckpointsAsync()
    {
        try
        {
            // Updates the checkpoints Home lists; read and parse errors leave the previous list in
            // place.
            _state.PendingCheckpoints = await _checkpoints.ListAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // shown again on the home screen
        }
    }

    /// <summary>
    /// Under one hour the hours part is written as literal zeros. Example: 5 min 7 s gives
    /// "00:05:07", and 1 h 2 min 3 s gives "01:02:03".
    /// </summary>
    internal static string Format(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
        : t.ToString(@"\0\0\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);

    internal static string SafeName(string s) => new(s.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());

    /// <summary>One labelled fact about a phone; a sensitive value is one the page may mask.</summary>
    public sealed record PhoneFact(string Label, string Value, bool Sensitive = false);

    // ───────────────────────────── property hooks ─────────────────────────────

    partial void OnStepChanged(ScanStep value) => RefreshModeSummary();

    partial void OnUseCompanionAppChanged(bool value)
    {
        // Turning the agent on or off changes both the hint and the list of places read.
        OnPropertyChanged(nameof(ShowAgentHint));
        OnPropertyChanged(nameof(LookPlaces));
    }

    partial void OnSelectedModeChanged(ScanMode oldValue, ScanMode newValue)
    {
        // The mode title and summaries are always refreshed; the category ticks are touched only
        // when the change crosses into or out of Raw.
        RefreshModeSummary();
        OnPropertyChanged(nameof(StartButtonText));
        // Deep to Quick and back keeps every tick; only a Raw boundary changes which categories
        // are offered.
        if (Device is null || (oldValue == ScanMode.Raw) == (newValue == ScanMode.Raw))
        {
            return;
        }
        foreach (var c in Categories)
        {
            var offered = ResultCategories.ShownIn(newValue, c.Type);
            if (!offered && c.IsOffered)
            {
                // A category hidden by Raw remembers its tick and is unticked, so it is not sent
                // with the request.
                _tickBeforeRaw[c.Type] = c.IsSelected;
                c.IsOffered = false;
                c.IsSelected = false;
            }
            else if (offered && !c.IsOffered)
            {
                c.IsOffered = true;
                // A returning category gets its remembered tick back, ticked when nothing was
                // remembered, and never ticked when unavailable.
                c.IsSelected = !c.Support.IsUnavailable && (!_tickBeforeRaw.TryGetValue(c.Type, out var was) || was);
            }
        }
        // If nothing is ticked after the switch, every tickable category is ticked, so a mode
        // change never leaves the scan with nothing to start.
        if (!Categories.Any(c => c.IsSelected))
        {
            foreach (var c in Categories)
            {
                c.IsSelected = c.CanTick;
            }
        }
        OnCategoryTicksChanged();
    }

    partial void OnIncludeBackupsChanged(bool value)
    {
        OnPropertyChanged(nameof(SourcesSummary));
        OnPropertyChanged(nameof(LookPlaces));
    }

    partial void OnUseRawImageChanged(bool value)
    {
        // A card image cannot be read by Quick, so turning it on moves Quick to Deep; Deep and Raw
        // stay as they are.
        if (value && SelectedMode == ScanMode.Quick)
        {
            SelectedMode = ScanMode.Deep;
        }
        OnPropertyChanged(nameof(SourcesSummary));
        OnPropertyChanged(nameof(LookPlaces));
    }

    partial void OnHashArtifactsChanged(bool value) => RefreshModeSummary();

    partial void OnIsCheckingChanged(bool value) => OnPropertyChanged(nameof(StartButtonText));

    partial void OnStageIndexChanged(int value) => OnPropertyChanged(nameof(StepOfText));

    partial void OnStageCountChanged(int value) => OnPropertyChanged(nameof(StepOfText));

    partial void OnImageInternalStorageChanged(bool value) => RefreshModeSummary();
}
