/*
 * Backs the recovery screen by turning the app's last recovery result into lists, tabs, a folder
 * tree and selection totals the view binds to. The constructor copies the report options from the
 * settings, subscribes to the shared app state, and finishes with a first `Load`. `Load` rebuilds
 * every item from the result. It then fills the category tabs and group keys before `BuildTree`
 * runs, and works out which categories the device offers but the scan did not return. `_all` holds
 * every item, and `Items` mirrors it for `ItemsView`, whose filter hides rows without removing
 * them. `Step` is set before `RefreshView` and `UpdateSelection`, and the computed properties are
 * announced last.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Dialogs;
using GalteNia.App.Localization;
using GalteNia.App.Native;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Licensing;
using GalteNia.Core.Recovery;
using GalteNia.Engine;

namespace GalteNia.App.ViewModels;

public sealed partial class RecoverViewModel : ObservableObject
{
    private const int HexBytes = 4096;
    private readonly AppState _state;
    private readonly IArtifactExportService _export;
    private readonly IArtifactFetcher _fetcher;
    private readonly AppSettings _settings;
    private readonly DialogService _dialogs;
    private readonly DispatcherTimer _timer;
    private readonly DeviceStore _store;
    private MobileDevice? _recoverDevice;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// `Load` replaces `_all` on every call, and `TotalSizeText` sums the sizes held in `_queue`.
    /// </summary>
    private List<ArtifactItem> _all = [], _queue = [];
    private DateTime _started;
    private long _bytesDone, _lastBytes;
    private bool _suppressSelectionUpdates;

    public RecoverViewModel(AppState state, IArtifactExportService export, AppSettings settings,
        DialogService dialogs, DeviceStore store, IArtifactFetcher fetcher)
    {
        (_state, _export, _settings, _dialogs, _store, _fetcher) = (state, export, settings, dialogs, store, fetcher);
        // The view wraps `Items`, so the filter can hide rows while `Items` keeps every loaded
        // artifact.
        ItemsView = new ListCollectionView(Items);
        ItemsView.Filter = Filter;
        // The timer calls `OnTick` once a second once it is started; creating it here does not
        // start it.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => OnTick();
        // The four report options are copied from the settings only once, when the view model is
        // built.
        _writeHtml = settings.WriteHtmlReport;
        _writeJson = settings.WriteJsonReport;
        _writePdf = settings.WritePdfReport;
        _openFolderWhenDone = settings.OpenFolderAfterRecovery;
        state.PropertyChanged += (_, e) =>
        {
            // A new result reloads the list, but not while a recovery is running.
            if (e.PropertyName == nameof(AppState.LastResult) && Step != RecoverStep.Recovering)
            {
                Load();
            }
        };

        // Requests for results raised on the shared state are handed to `OnResultsRequested`.
        state.ResultsRequested += (_, req) => OnResultsRequested(req);
        // `Load` runs last, after the view and its filter exist, so the first fill of `Items`
        // already passes through the filtered view.
        Load();
    }

    public ICollectionView ItemsView { get; }
    public ObservableCollection<ArtifactItem> Items { get; } = [];
    public ObservableCollection<CategoryTab> CategoryTabs { get; } = [];
    public ObservableCollection<object> GridRows { get; } = [];
    private readonly List<ArtifactDateGroup> _dateGroups = [];

    [ObservableProperty] private RecoverStep _step;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRecordCategory))] private CategoryTab? _selectedTab;
    [ObservableProperty] private StateFilter _stateFilter;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private ResultsLayout _layout = ResultsLayout.Grid;
    [ObservableProperty] private int _visibleCount;
    [ObservableProperty] private int _gridColumns = 4;
    [ObservableProperty] private double _tileWidth = 172;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreview))] private ArtifactItem? _selected;
    [ObservableProperty] private string _hexDump = "";
    [ObservableProperty] private string _hexCaption = "";
    [ObservableProperty] private string _textPreview = "";
    [ObservableProperty] private int _previewTab;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GoDestinationCommand))] private int _selectedCount;
    [ObservableProperty] private long _selectedBytes;
    [ObservableProperty] private DriveOption? _destinationDrive;
    public ObservableCollection<DriveOption> Drives { get; } = [];
    public ObservableCollection<CategoryCount> Breakdown { get; } = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DestinationRoot))]
    private string _destinationPath = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartRecoveryCommand))]
    private bool _hasEnoughSpace = true;
    [ObservableProperty] private string _destinationNote = "";
    [ObservableProperty] private bool _writeHtml, _writeJson, _writePdf, _openFolderWhenDone;
    [ObservableProperty] private double _recoverProgress;
    [ObservableProperty] private int _doneCount;
    [ObservableProperty] private ArtifactItem? _current;
    public ObservableCollection<ArtifactItem> Queue { get; } = [];
    public ObservableCollection<LogEntry> Log { get; } = [];
    public ObservableCollection<double> SpeedSeries { get; } = [];
    [ObservableProperty] private string _elapsedText = "00:00";
    [ObservableProperty] private string _speedText = "—";
    [ObservableProperty] private RecoverOutcome? _outcome;
    [ObservableProperty] private string _outcomeTitle = "";
    [ObservableProperty] private string _outcomeMessage = "";
    [ObservableProperty] private string _durationText = "";
    [ObservableProperty] private string _destinationFreeText = "";
    [ObservableProperty] private string _reportPath = "";
    public ObservableCollection<string> Problems { get; } = [];

    private const string AllKey = "\0all";
    /// <summary>
    /// `Load` fills this map with one key per item, overwriting through the indexer.
    /// </summary>
    private readonly Dictionary<ArtifactItem, string> _groupKey = new();
    public ObservableCollection<FolderNode> FolderRoots { get; } = [];

    [ObservableProperty] private FolderNode? _selectedFolder;
    [ObservableProperty] private bool _showTree = true;
    [ObservableProperty] private SortOption _sort;
    [ObservableProperty] private bool _detailedReport = true;

    // The categories the scan looked for but could not recover, in catalogue order, with the
    // tier to follow to get them.
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(AgentRecoverable), nameof(HasAgentRecoverable),
         nameof(AgentRecoverableText), nameof(ChatsNeedKey), nameof(OnlyUnavailable))]
    private IReadOnlyList<CategorySupport> _unavailable = [];
    [ObservableProperty] private bool _hideDuplicates = true;
    private bool _restoringLayout;

    // The layout belongs to a kind of content, not to the screen.
    private readonly Dictionary<ArtifactType, ResultsLayout> _layoutByCategory = [];
    [ObservableProperty] private int _tileColumns = 3;
    [ObservableProperty] private double _tileWideWidth = 200;
    // Conversations: artifacts grouped by thread.
    public ObservableCollection<ConversationThread> Conversations { get; } = [];
    [ObservableProperty] private ConversationThread? _selectedConversation;
    // The thread open in the detail pane.
    public ObservableCollection<ConversationBubble> ConversationBubbles { get; } = [];
    [ObservableProperty] private string _previewMessage = "";

    public bool HasResult => _state.LastResult is not null;

    public bool HasPreview => Selected is not null;

    /// <summary>
    /// Only these four categories count as records; a null tab, which is the all-items tab, never
    /// does.
    /// </summary>
    public bool IsRecordCategory => SelectedTab?.Type is ArtifactType.Contacts or ArtifactType.Messages
        or ArtifactType.CallLog or ArtifactType.Calendar;

    public int SelectedRecords { get; private set; }

    /// <summary>
    /// The text has a files part plus an optional records part. With `SelectedCount` 3 and
    /// `SelectedRecords` 1 it reads "3 items · size in files + 1 record (exported as CSV)". With no
    /// records the suffix is empty.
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
            // Counts distinct categories among selected items across all of `_all`, including
            // filtered-out rows. For example, three selected photos and one selected contact give
            // "2 groups".
            int groups = _all.Where(i => i.IsSelected).Select(i => i.Category).Distinct().Count();
            string size = BytesToTextConverter.Format(SelectedBytes);
            return groups == 1
                ? Loc.F("1 group · {0}", size)
                : Loc.F("{0:N0} groups · {1}", groups, size);
        }
    }

    public string ResultSummary
    {
        get
        {
            RecoveryResult? r = _state.LastResult;
            if (r is null)
            {
                return "";
            }

            return KeepPartsTogether(Loc.F("{0:N0} items · {1:N0} rebuilt · {2}",
                r.TotalCount, r.ReconstructedCount, ScanViewModel.Format(r.Duration)));
        }
    }

    /// <summary>
    /// Splits on the " · " separator, turns the spaces inside each part into non-breaking spaces,
    /// and rejoins. "1,204 items · 87 rebuilt" therefore wraps only at the separators and never
    /// inside a part.
    /// </summary>
    internal static string KeepPartsTogether(string text) =>
        string.Join(" · ", text.Split(" · ").Select(part => part.Replace(' ', '\u00A0')));

    /// <summary>
    /// A result flagged as cancelled gets the partial-results title; any other result reads as
    /// completed.
    /// </summary>
    public string ResultTitle => _state.LastResult is { Cancelled: true }
        ? Loc.Label("Scan Stopped — Partial Results")
        : Loc.Label("Scan Completed");

    public int TotalCount => _all.Count;

    /// <summary>
    /// Shows a dash whenever `SafeRoot` gives back null for the current path.
    /// </summary>
    public string DestinationRoot => SafeRoot(DestinationPath) ?? "—";

    [ObservableProperty] private PreviewKind _previewKind;
    [ObservableProperty] private ImageSource? _previewImage;
    [ObservableProperty] private Uri? _previewMedia;
    [ObservableProperty] private bool _previewIsVideo, _canFetchPreview;
    [ObservableProperty] private string _fetchPreviewText = "";

    // Larger media is not previewed automatically.
    internal const long AutoPreviewMaxBytes = 100L * 1024 * 1024;
    private CancellationTokenSource? _previewCts;
    private DispatcherTimer? _driveTimer;
    private string _driveSignature = "";
    [ObservableProperty] private double _driveUsedFraction;

    [ObservableProperty] private string _driveTotalText = "";
    [ObservableProperty] private string _driveUsedText = "";
    [ObservableProperty] private double _saveFraction;
    [ObservableProperty] private string _saveSizeText = "";
    [ObservableProperty] private string _freeAfterText = "";
    [ObservableProperty] private bool _isCopyingSelected;
    [ObservableProperty] private int _failedCount;

    private string? _staging;
    /// <summary>
    /// Keys compare without regard to case, and `Load` empties the map for each new result.
    /// </summary>
    private readonly Dictionary<string, string> _backupPasswords = new(StringComparer.OrdinalIgnoreCase);
    private bool _resuming;

    public ObservableCollection<RecoveredGroup> SavedGroups { get; } = [];

    public ObservableCollection<ReadableCopy> ReadableCopies { get; } = [];

    public ObservableCollection<string> HeroThumbs { get; } = [];

    /// <summary>
    /// The sum is recomputed on every read, and an empty queue formats as zero bytes.
    /// </summary>
    public string TotalSizeText => BytesToTextConverter.Format(_queue.Sum(q => q.SizeBytes));

    public void Load()
    {
        // Whole-result pieces do not survive a load of a different result.
        _backupPasswords.Clear();
        // Any preview still running for the previous result is cancelled before its items are
        // discarded.
        CancelPreview();
        RecoveryResult? r = _state.LastResult;
        // Selection is cleared before `Items` is emptied, so nothing bound to `Selected` points at
        // a discarded item.
        Selected = null;
        Items.Clear();
        // Items are numbered from 1 in artifact order, so the first artifact gets 1. With no
        // result, `_all` becomes an empty list.
        _all = r?.Artifacts.Select((a, i) => new ArtifactItem(a, i + 1)).ToList() ?? [];
        foreach (ArtifactItem item in _all)
        {
            item.PropertyChanged += OnItemPropertyChanged;
            Items.Add(item);
        }

        CategoryTabs.Clear();
        // The first tab has no type and counts every item, so it stands for all items and always
        // exists, even when the result is empty.
        CategoryTabs.Add(new CategoryTab { Type = null, Count = _all.Count, Toggle = ToggleCategory });
        // There is one tab per category that has at least one item, ordered by
        // `ResultCategories.Order`; categories with no items get no tab.
        foreach (IGrouping<ArtifactType, ArtifactItem> g in _all.GroupBy(a => a.Category)
                     .OrderBy(g => ResultCategories.Order(g.Key)))
        {
            CategoryTabs.Add(new CategoryTab { Type = g.Key, Count = g.Count(), Toggle = ToggleCategory });
        }

        _groupKey.Clear();
        foreach (ArtifactItem item in _all)
        {
            _groupKey[item] = GroupKey(item);
        }

        BuildTree();
        // Writing the backing field skips the generated setter's change hooks; the notification on
        // the next line still updates bindings.
        _selectedFolder = FolderRoots.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedFolder));
        // Index 0 is always present because the all-items tab is added unconditionally above.
        SelectedTab = CategoryTabs[0];
        MarkCurrent();

        // What was recovered from and where it came from — so the reader never starts a report with "from where?"
        OnPropertyChanged(nameof(ResultDeviceName));
        OnPropertyChanged(nameof(ResultsHeading));
        OnPropertyChanged(nameof(ResultSourceText));

        // What the device offers but this scan could not recover — shown as rows
        // of categories to follow into, so the result is not the whole story.
        GalteNia.Core.Devices.MobileDevice? resultDevice = r is null ? null : _store.Find(r.DeviceId)?.Model;
        _recoverDevice = resultDevice;
        // A category is listed only if it applies to the result's mode, the device support is
        // below Full, and `_all` holds none of it. For example, partially supported messages with
        // zero items found appear here, but with one message found they do not.
        Unavailable = resultDevice is null
            ? []
            : [.. CapabilityMatrix.For(resultDevice)
                .Where(c => GalteNia.Core.Recovery.ResultCategories.ShownIn(r!.Mode, c.Type)
                            && c.Level != GalteNia.Core.SupportLevel.Full
                            && !_all.Any(a => a.Category == c.Type))];

        // An absent result and a result with zero artifacts both send the screen to Settings;
        // anything else opens Results.
        Step = r is null || _all.Count == 0 ? RecoverStep.Settings : RecoverStep.Results;
        RefreshView();
        UpdateSelection();
        // These properties are computed from `_state` and `_all`, with no backing fields, so each
        // must be announced by hand after the reload.
        OnPropertyChanged(nameof(HasResult)); OnPropertyChanged(nameof(ResultSummary));
        OnPropertyChanged(nameof(ResultTitle)); OnPropertyChanged(nameof(TotalCount));
    }
}
