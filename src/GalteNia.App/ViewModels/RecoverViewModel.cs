/*
 * Holds the state of the recovery page as it moves through its steps: browsing recovered
 * artifacts, choosing where to save them, then running and reporting the recovery. The constructor
 * wires in the services, points the static ArtifactItem.ThumbWanted hook at QueueThumb, wraps
 * Items in a filtered ListCollectionView, copies the report options from AppSettings and calls
 * Load. It calls Load again whenever AppState.LastResult changes, except during the Recovering
 * step. _all holds every recovered item across phones, and Scoped narrows it to DeviceFilter. The
 * category tabs and folder tree come from that scope, while the selection summaries read the
 * IsSelected flags on all of _all. Most fields are CommunityToolkit observable properties whose
 * generated setters raise the change notifications the view binds to.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using LicenseManager = GalteNia.App.Services.LicenseManager;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Data;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

public sealed partial class RecoverViewModel : ObservableObject, IPageBack
{
    /// <summary>
    /// Shared application state; its LastResult drives Load and HasResult, and its ResultsRequested
    /// event is forwarded to OnResultsRequested.
    /// </summary>
    private readonly AppState _state;
    private readonly IArtifactExportService _export;
    private readonly IArtifactFetcher _fetcher;
    private readonly AppSettings _settings;

    /// <summary>Bytes read for a text/hex preview (4 KB).</summary>
    private const int HexBytes = 4096;
    private readonly DialogService _dialogs;
    private readonly LicenseManager _license;
    private readonly DispatcherTimer _timer;

    private MobileDevice? _recoverDevice;
    private CancellationTokenSource? _cts;
    private DateTime _started;
    private long _bytesDone, _lastBytes;
    private bool _suppressSelectionUpdates;
    private readonly DeviceStore _store;

    /// <summary>
    /// A change of step also raises a notification for CanStepBack, so the back button re-evaluates
    /// whenever the page moves between steps.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(CanStepBack))]
    private RecoverStep _step;

    [ObservablePropertyAttribute] private string? _deviceFilter;
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(IsRecordCategory))]
    private CategoryTab? _selectedTab;
    [ObservablePropertyAttribute] private StateFilter _stateFilter;
    [ObservablePropertyAttribute] private int _visibleCount;
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private ArtifactItem? _selected;
    [ObservablePropertyAttribute] private int _previewTab;
    /// <summary>
    /// Each change re-queries CanExecute on the GoDestination, CopyFiles and SaveAsImage commands,
    /// so those buttons enable or disable as the selection count moves to or from zero.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(GoDestinationCommand), nameof(CopyFilesCommand), nameof(SaveAsImageCommand))]
    private int _selectedCount;
    [ObservablePropertyAttribute] private long _selectedBytes;
    [ObservablePropertyAttribute] private DriveOption? _destinationDrive;
    [ObservablePropertyAttribute] private bool _writeHtml;
    [ObservablePropertyAttribute] private bool _writeJson;
    [ObservablePropertyAttribute] private bool _writePdf;
    [ObservablePropertyAttribute] private bool _openFolderWhenDone;
    [ObservablePropertyAttribute] private bool _writeSpreadsheet;
    [ObservablePropertyAttribute] private bool _writeRecordPdfs;
    [ObservablePropertyAttribute] private double _recoverProgress;
    /// <summary>
    /// DoneTitle is derived from this count, so each update also refreshes the heading.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(DoneTitle))]
    private int _doneCount;
    [ObservablePropertyAttribute] private ArtifactItem? _current;
    [ObservablePropertyAttribute] private RecoverOutcome _outcome;
    [ObservablePropertyAttribute] private string? _reportPath;

    private const string AllKey = "\u0000all";
    private const string AppsKey = "\u0001apps";

    [ObservableProperty] private FolderNode? _selectedFolder;
    [ObservableProperty] private SortOption _sort;
    private bool _restoringLayout;
    [ObservableProperty] private ConversationThread? _selectedConversation;

    /// <summary>The full recovery set, across every phone. <see cref="Items"/> is what's shown.</summary>
    private List<ArtifactItem> _all = new();
    /// <summary>
    /// Items chosen for the current recovery run; QueueHasRecords scans it for database records.
    /// </summary>
    private List<ArtifactItem> _queue = new();

    public ObservableCollection<ArtifactItem> Items { get; } = [];
    public ObservableCollection<CategoryTab> CategoryTabs { get; } = [];
    public ObservableCollection<DeviceChip> DeviceChips { get; } = [];

    /// <summary>The grid's headers and tiles. Grouping by date makes the flat list a mixed one.</summary>
    public ObservableCollection<object> GridRows { get; } = [];
    private readonly List<ArtifactDateGroup> _dateGroups = [];
    public ICollectionView ItemsView { get; }
    public bool HasMultipleDevices => DeviceChips.Count > 1;
    /// <summary>What the main heading announces — "All phones", or the phone being filtered to.</summary>
    public string ViewingDeviceText => DeviceFilter ?? Loc.Label("All phones");

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private ResultsLayout _layout = ResultsLayout.Grid;
    [ObservableProperty] private int _gridColumns = 4;
    [ObservableProperty] private double _tileWidth = 172;
    [ObservableProperty] private string _hexDump = "";
    [ObservableProperty] private string _hexCaption = "";
    [ObservableProperty] private string _textPreview = "";

    public ObservableCollection<DriveOption> Drives { get; } = [];
    public ObservableCollection<CategoryCount> Breakdown { get; } = [];

    /// <summary>
    /// Changing the path also raises a notification for DestinationRoot, which is derived from it.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(DestinationRoot))]
    private string _destinationPath = "";

    /// <summary>
    /// StartRecoveryCommand re-queries CanExecute whenever this flips, so recovery can only be
    /// started while the destination reports enough space.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(StartRecoveryCommand))]
    private bool _hasEnoughSpace = true;

    [ObservableProperty] private string _destinationNote = "";
    public ObservableCollection<ArtifactItem> Queue { get; } = [];
    public ObservableCollection<LogEntry> Log { get; } = [];
    public ObservableCollection<double> SpeedSeries { get; } = [];
    [ObservableProperty] private string _elapsedText = "00:00";
    [ObservableProperty] private string _speedText = "—";
    [ObservableProperty] private string _outcomeTitle = "";
    [ObservableProperty] private string _outcomeMessage = "";
    [ObservableProperty] private string _durationText = "";
    [ObservableProperty] private string _destinationFreeText = "";
    public ObservableCollection<string> Problems { get; } = [];

    private readonly Dictionary<ArtifactItem, string> _groupKey = [];
    private readonly Dictionary<ArtifactItem, string> _appKey = [];

    public RecoverViewModel(AppState state, IArtifactExportService export, AppSettings settings,
        DialogService dialogs, DeviceStore store, IArtifactFetcher fetcher, LicenseManager license)
    {
        _state = state;
        _export = export;
        _settings = settings;
        _dialogs = dialogs;
        _store = store;
        _fetcher = fetcher;
        _license = license;
        // ThumbWanted is static, so the view model constructed most recently receives every item's
        // thumbnail requests.
        ArtifactItem.ThumbWanted = QueueThumb;
        // Filter decides visibility, so items it rejects stay in Items but are hidden from
        // anything bound to ItemsView.
        ItemsView = new ListCollectionView(Items);
        ItemsView.Filter = Filter;

        // The timer is only created and hooked up here; it calls OnTick once a second after it is
        // started elsewhere.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => OnTick();

        // Assigning the backing fields directly skips the generated setters, so no change
        // notification or On…Changed handler runs while the object is still being built.
        _writeHtml = settings.WriteHtmlReport;
        _writeJson = settings.WriteJsonReport;
        _writePdf = settings.WritePdfReport;
        _openFolderWhenDone = settings.OpenFolderAfterRecovery;
        _writeSpreadsheet = settings.WriteRecordSpreadsheet;
        _writeRecordPdfs = settings.WriteRecordPdfs;

        state.PropertyChanged += (_, e) =>
        {
            // Reloading is skipped while Recovering, so a new scan result cannot rebuild the item
            // lists in the middle of a run.
            if (e.PropertyName == nameof(AppState.LastResult) && Step != RecoverStep.Recovering)
                Load();
        };
        state.ResultsRequested += (_, req) => OnResultsRequested(req);

        // The initial load picks up any result that already existed before this view model was
        // created.
        Load();
    }

    private IEnumerable<ArtifactItem> Scoped() =>
        DeviceFilter is null ? _all : _all.Where(i => i.SourceDevice == DeviceFilter);

    /// <summary>The category tabs and folder tree cover only what's being viewed — one phone
    /// or all of them — so switching phones leaves nothing behind from the last one.</summary>
    private void RebuildCategoriesAndTree()
    {
        // The scope is materialised once, because it is counted, grouped and passed to BuildTree.
        var scope = Scoped().ToList();
        CategoryTabs.Clear();
        // The first tab has a null Type and counts the whole scope. For example, 5 photos and 3
        // chats give an 8 tab followed by 5 and 3 tabs in ResultCategories.Order. Every tab shares
        // the ToggleCategory callback.
        CategoryTabs.Add(new CategoryTab { Type = null, Count = scope.Count, Toggle = ToggleCategory });
        foreach (var g in scope.GroupBy(a => a.Category).OrderBy(g => ResultCategories.Order(g.Key)))
            CategoryTabs.Add(new CategoryTab { Type = g.Key, Count = g.Count(), Toggle = ToggleCategory });
        BuildTree(scope);
    }

    /// <summary>
    /// Reads _queue, not the current selection, so the value reflects what the running or finished
    /// recovery contains.
    /// </summary>
    public bool QueueHasRecords => _queue.Any(q => q.IsRecord);

    // ---------------------------------------------------------------- Step 1: results
    public string DoneTitle => DoneCount == 1 ? Loc.Label("1 Item Recovered") : Loc.F("{0:N0} Items Recovered", DoneCount);
    public bool HasResult => _state.LastResult is not null;
    public bool HasPreview => Selected is not null;

    /// <summary>A database can be exported as a spreadsheet rather than copied — the label says so.</summary>
    public bool IsRecordCategory =>
        SelectedTab?.Type is ArtifactType.ApplicationData
            or ArtifactType.MessengerChat;

    /// <summary>
    /// The private setter raises no change notification, so bindings only see a new value when
    /// SelectedSummary is re-announced.
    /// </summary>
    public int SelectedRecords { get; private set; }

    /// <summary>
    /// Example: SelectedCount 3 and SelectedRecords 2 produce "3 items · size in files + 2 records
    /// (exported as CSV)". With no records selected, the suffix is empty.
    /// </summary>
    public string SelectedSummary =>
        (SelectedCount == 1
            ? Loc.F("1 item · {0}", BytesToTextConverter.Format(SelectedBytes))
            : Loc.F("{0:N0} items · {1}", SelectedCount, BytesToTextConverter.Format(SelectedBytes)))
        + (SelectedRecords > 0
            ? SelectedRecords == 1
                ? Loc.T(" in files + 1 record (exported as CSV)")
                : Loc.F(" in files + {0:N0} records (exported as CSV)", SelectedRecords)
            : "");

    public string SelectedDetail
    {
        get
        {
            // This counts distinct categories among selected items across every phone, not only
            // the scoped one. Two selected photos plus one chat give "2 groups", and nothing
            // selected gives "0 groups".
            int groups = _all.Where(i => i.IsSelected).Select(i => i.Category).Distinct().Count();
            string size = BytesToTextConverter.Format(SelectedBytes);
            return groups == 1 ? Loc.F("1 group · {0}", size) : Loc.F("{0:N0} groups · {1}", groups, size);
        }
    }

    public string ResultSummary
    {
        get
        {
            var result = _state.LastResult;
            // With no scan result the summary is empty rather than showing zeros.
            if (result is null) return "";
            return KeepPartsTogether(Loc.F("{0:N0} items · {1:N0} rebuilt · {2}",
                result.TotalCount, result.ReconstructedCount, ScanViewModel.Format(result.Duration)));
        }
    }

    /// <summary>
    /// 100 × 1024 × 1024 = 104,857,600 bytes.
    /// </summary>
    internal const long AutoPreviewMaxBytes = 100L * 1024 * 1024;
    private CancellationTokenSource? _previewCts = null;

    // ---------------------------------------------------------------- Step 2: destination
    [ObservableProperty] private SaveKind _saveAs;
    [ObservableProperty] private string? _imagePath;

    private DispatcherTimer? _driveTimer;
    [ObservableProperty] private double _driveUsedFraction;
    [ObservableProperty] private double _saveFraction;

    private string? _staging;

    [ObservablePropertyAttribute] private string _previewMediaInfo = "";
    [ObservablePropertyAttribute] private string _previewNote = "";
    [ObservablePropertyAttribute] private string _previewMessage = "";
    [ObservableProperty] private string _fetchPreviewText = "";
    [ObservablePropertyAttribute] private bool _canFetchPreview;
    [ObservablePropertyAttribute] private PreviewKind _previewKind;
    [ObservablePropertyAttribute] private ImageSource? _previewImage;
    [ObservablePropertyAttribute] private Uri? _previewMedia;
    [ObservableProperty] private bool _previewIsVideo;
    [ObservablePropertyAttribute] private string? _previewDocument;

    public ObservableCollection<RecoveredGroup> SavedGroups { get; } = [];
    public ObservableCollection<ReadableCopy> ReadableCopies { get; } = [];
    private const int ThumbQueueMax = 60; // cap so tiny files can't back the queue up for minutes
    private bool _thumbRunning;

    [ObservableProperty] private bool _isCopyingSelected;
    [ObservableProperty] private int _failedCount;
    private bool _resuming;

    [ObservablePropertyAttribute] private string _driveTotalText = "";
    [ObservablePropertyAttribute] private string _driveUsedText = "";
    [ObservablePropertyAttribute] private string _saveSizeText = "";
    [ObservablePropertyAttribute] private string _freeAfterText = "";
    private string _driveSignature = "";
    /// <summary>
    /// Keys compare ignoring case, so keys differing only in letter case share one stored password.
    /// </summary>
    private readonly Dictionary<string, string> _backupPasswords = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<ArtifactItem> _thumbWanted = new();

    /// <summary>One per visit to the page: page-back cancels pending loads so the old checklist
    /// isn't still being filled a minute later. Each load also captures its own source, so a
    /// thumbnail arriving after the grid has cleared or rebuilt never lands on a stale or
    /// reused tile.</summary>
    private CancellationTokenSource _thumbCts = new();

    /// <summary>Pick the phone to recover from — "All" (every device) or a specific one.</summary>
    [RelayCommand]
    private void SelectDevice(DeviceChip? chip)
    {
        // A null chip clears the filter, so Scoped falls back to every phone's items.
        DeviceFilter = chip?.Device; // null == All
    }

    // -------------------------------------------------------------- Directory tree
    public ObservableCollection<FolderNode> FolderRoots { get; } = [];

    [ObservablePropertyAttribute] private bool _showTree = true;

    [ObservableProperty] private bool _detailedReport = true;
    /// <summary>
    /// Five derived properties are re-announced whenever this list is replaced, so the agent and
    /// chat-key banners stay in step with it.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(AgentRecoverable), nameof(HasAgentRecoverable), nameof(AgentRecoverableText),
        nameof(ChatsNeedKey), nameof(OnlyUnavailable))]
    private IReadOnlyList<CategorySupport> _unavailable = [];
    [ObservableProperty] private bool _hideDuplicates = true;
    private readonly Dictionary<ArtifactType, ResultsLayout> _layoutByCategory = [];

    [ObservablePropertyAttribute] private int _tileColumns = 3;
    [ObservablePropertyAttribute] private double _tileWideWidth = 200;
    public ObservableCollection<ConversationThread> Conversations { get; } = [];
    public ObservableCollection<ConversationBubble> ConversationBubbles { get; } = [];

    public ObservableCollection<string> HeroThumbs { get; } = [];
}
