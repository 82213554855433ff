/*
 * View model for browsing a connected device's storage as a tree, indexing all of it in the
 * background, and copying one file or a checked set of files and folders to the PC. OpenAsync
 * closes any earlier session, opens and initialises a new one, names its storage roots, starts
 * BuildIndexAsync without awaiting it, and loads the first level of each root. When the index
 * finishes it publishes four maps (folder totals, files per folder, children per folder, known
 * folders). Sizes, search, the overview, save planning and ListAsync all read from these maps.
 * Directory listings and file pulls wait on the _io semaphore, so only one of them runs against
 * the session at a time. CloseAsync cancels index and save work, drops the maps and disposes the
 * session; it runs before each open and when a different device is selected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Extraction;
using GalteNia.App.Services;
using GalteNia.App.Localization;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>Browse the phone's own folders while it is connected.</summary>
public sealed partial class LiveTreeViewModel : ObservableObject
{
    private readonly IDeviceSessionFactory _factory;
    private readonly AppState _state;
    private readonly AppSettings _settings;
    private readonly DialogService _dialogs;
    private readonly LicenseManager _license;
    /// <summary>
    /// The open session, or null when nothing is open. Only OpenAsync sets it, and only CloseAsync
    /// clears it. Background work compares its own captured copy against this field to tell whether
    /// it is still current.
    /// </summary>
    private IDeviceSession? _session;
    /// <summary>
    /// Belongs to the most recent index run. BuildIndexAsync compares its own token source with
    /// this field to decide whether it may still clear IsIndexing.
    /// </summary>
    private CancellationTokenSource? _indexCts;
    /// <summary>
    /// Lets only one listing or file pull talk to the session at a time.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);
    /// <summary>
    /// Exists only while SaveCheckedAsync is copying. StopSaving and CloseAsync cancel it.
    /// </summary>
    private CancellationTokenSource? _saveCts;
    /// <summary>
    /// Keyed by folder path without a trailing slash: bytes and file count of every file at any
    /// depth below that folder. It stays null until an index run completes. Folders that hold no
    /// files have no entry.
    /// </summary>
    private Dictionary<string, (long Bytes, int Items)>? _folderTotals;
    /// <summary>
    /// Files directly inside each folder, keyed by the parent path.
    /// </summary>
    private Dictionary<string, List<FileSystemNode>>? _filesByFolder;
    /// <summary>
    /// Every indexed node, files and folders alike, keyed by its parent path. ListAsync answers
    /// from this map once a folder is known.
    /// </summary>
    private Dictionary<string, List<FileSystemNode>>? _childrenByFolder;
    /// <summary>
    /// Every root and folder the index has read. A folder in this set with no children entry is
    /// treated as empty rather than being listed from the device again.
    /// </summary>
    private HashSet<string>? _knownFolders;

    // The storage roots being browsed, each with the name shown for it.
    private List<(string Path, string Name)> _roots = new();

    public LiveTreeViewModel(IDeviceSessionFactory factory, AppState state, AppSettings settings, DialogService dialogs, LicenseManager license)
    {
        _factory = factory; _state = state; _settings = settings; _dialogs = dialogs; _license = license;
        // A different device chosen elsewhere closes this session, so the tree never shows one
        // device under another's name. The handler is an async lambda and is not awaited by the
        // event.
        state.PropertyChanged += async (_, e) =>
        {
            // This only acts when a session is open and its device ID differs from the current
            // selection. Reselecting the same device keeps the session.
            if (e.PropertyName == nameof(AppState.SelectedDevice) && _session is not null
                && _session.Device.DeviceId != _state.SelectedDevice?.DeviceId)
                await CloseAsync();
        };
    }

    public ObservableCollection<FsNode> Roots { get; } = new();
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CopySelectedCommand))] private FsNode? _selected;
    [ObservableProperty] private string _status = Loc.T("Open the selected device to browse its storage.");
    /// <summary>
    /// CanCopy and CanSaveChecked both read IsBusy and IsSaving, so both commands are re-evaluated
    /// whenever either flag changes.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCheckedCommand)), NotifyCanExecuteChangedFor(nameof(CopySelectedCommand))] private bool _isBusy;
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string? _lastCopiedPath;
    [ObservableProperty] private string _checkedText = Loc.Label("Nothing checked");
    /// <summary>
    /// AppState changes are not forwarded for this property; OpenAsync raises its change notice
    /// itself.
    /// </summary>
    public string DeviceName => _state.SelectedDevice?.DisplayName ?? Loc.Label("No device selected");

    [ObservableProperty] private bool _isIndexing;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCheckedCommand)), NotifyCanExecuteChangedFor(nameof(CopySelectedCommand))] private bool _isSaving;
    [ObservableProperty] private double _saveProgress;
    [ObservableProperty] private string _saveProgressText = "";

    /// <summary>Opens a session on the selected device, lists its storage roots and starts reading the whole tree.</summary>
    [RelayCommand]
    private async Task OpenAsync()
    {
        var device = _state.SelectedDevice;
        // Raised on every open, so the header follows whatever device is selected now.
        OnPropertyChanged(nameof(DeviceName));
        if (device is null) { Status = Loc.T("Select a device on the Devices screen first."); return; }
        IsBusy = true;
        try
        {
            // Closing first clears the previous tree, maps and session before any new root is
            // added.
            await CloseAsync();
            var created = await _factory.CreateAsync(device, CancellationToken.None);
            // Nothing needs disposing here because no session was created.
            if (created.IsFailure) { Status = UserText.Plain(created.Error, null); return; }
            var init = await created.Value.InitializeAsync(CancellationToken.None);
            if (init.IsFailure)
            {
                Status = Loc.F("Could not open the device: {0}", UserText.Reason(init.Error));
                // The session failed to initialise and never became _session, so it has to be
                // disposed here.
                await created.Value.DisposeAsync();
                return;
            }
            _session = created.Value;
            var platform = _session.Device.Platform;
            IReadOnlyList<string> paths;
            // Sessions that can report their storage roots supply them; any other session gets the
            // single root "/sdcard".
            if (_session is IBulkFileListing bulk) paths = await bulk.StorageRootsAsync(CancellationToken.None);
            else paths = ["/sdcard"];
            _roots = NameRoots(platform, paths);
            // Not awaited. BuildIndexAsync sets IsIndexing and then yields, so the first level of
            // each root below loads while the full index is read in the background.
            _ = BuildIndexAsync(_roots.Select(r => r.Path).ToList());

            var readable = 0;
            foreach (var (path, name) in _roots)
            {
                var root = new FsNode(new FileSystemNode { Name = name, FullPath = path, IsDirectory = true }, this, 0);
                Roots.Add(root);
                await root.LoadChildrenAsync();
                // Counts roots that returned at least one entry. If every root came back empty,
                // the status reports the storage as empty or unreadable.
                if (root.Children.Count > 0) readable++;
                // Only the first root is expanded; with a single root that root is the first.
                root.IsExpanded = _roots.Count == 1 || path == _roots[0].Path;
            }
            IsOpen = true;
            var names = string.Join(", ", _roots.Select(r => r.Name));
            Status = readable == 0 ? Loc.F("{0} is empty or cannot be read with the current access.", names) : names;
        }
        finally { IsBusy = false; }
    }

    /// <summary>The first root is the device's main storage; any further ones are memory cards.</summary>
    internal static List<(string Path, string Name)> NameRoots(MobilePlatform platform, IReadOnlyList<string> paths)
    {
        var named = new List<(string Path, string Name)>();
        // No paths gives no named roots, and OpenAsync then adds no tree nodes.
        if (paths.Count == 0) return named;
        var first = platform switch
        {
            MobilePlatform.Storage => Loc.Label("Memory card or USB drive"),
            MobilePlatform.Ios or MobilePlatform.Camera => Loc.Label("Photos and videos"),
            MobilePlatform.Mtp => Loc.Label("Files"),
            _ => Loc.Label("Internal storage")
        };
        // The first path gets a label chosen by platform. Every later path is treated as a memory
        // card.
        named.Add((paths[0], first));
        var cards = paths.Skip(1).ToList();
        foreach (var card in cards)
        {
            var last = card.TrimEnd('/');
            // Keeps the last path segment: "/storage/card1/" trims to "/storage/card1" and becomes
            // "card1". A path with no slash is kept whole, because LastIndexOf returns -1 and the
            // slice starts at 0.
            last = last[(last.LastIndexOf('/') + 1)..];
            // A single card is just "Memory card". With two or more cards, each label carries its
            // last segment so the cards can be told apart.
            named.Add((card, cards.Count == 1 ? Loc.Label("Memory card") : Loc.F("Memory card ({0})", last)));
        }
        return named;
    }

    /// <summary>Reads every folder under the roots once, in the background, for the folder sizes,
    /// the search and the overview.</summary>
    private async Task BuildIndexAsync(IReadOnlyList<string> roots)
    {
        // Cancels any earlier run so that only the newest one publishes its maps.
        _indexCts?.Cancel();
        // Captured locally; the finally block compares it with _indexCts to see whether a newer
        // run has started.
        var cts = _indexCts = new CancellationTokenSource();
        // Captured so the run can tell when the session has been closed or replaced underneath it.
        var session = _session;
        if (session is null) return;
        IsIndexing = true;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Returns control to OpenAsync straight away, before any listing starts, so the roots can
        // load while indexing continues.
        await Task.Yield();
        try
        {
            var totals = new Dictionary<string, (long Bytes, int Items)>(StringComparer.Ordinal);
            var byFolder = new Dictionary<string, List<FileSystemNode>>(StringComparer.Ordinal);
            var children = new Dictionary<string, List<FileSystemNode>>(StringComparer.Ordinal);
            var known = new HashSet<string>(StringComparer.Ordinal);
            foreach (var root in roots)
            {
                // Listing runs on the thread pool. A bulk tree listing is tried first; if the
                // session has none, or the bulk listing fails, WalkAsync reads the tree folder by
                // folder.
                var nodes = await Task.Run(async () =>
                {
                    if (session is IBulkFileListing bulk)
                    {
                        var listed = await bulk.ListTreeAsync(root, cts.Token);
                        if (listed.IsSuccess) return listed.Value.ToList();
                    }
                    return await WalkAsync(root, cts.Token);
                }, cts.Token);
                // A cancelled run, or one whose session has changed, returns without publishing
                // anything, including the maps already built for earlier roots.
                if (cts.IsCancellationRequested || session != _session) return;

                var top = root.TrimEnd('/');
                // The root itself is marked known, so ListAsync can answer for it from memory.
                known.Add(top);
                foreach (var node in nodes)
                {
                    // Every node is filed under its parent. Folders are marked known so that an
                    // empty folder later lists as empty without a device call.
                    var parent = Parent(node.FullPath);
                    if (!children.TryGetValue(parent, out var list)) children[parent] = list = new List<FileSystemNode>();
                    list.Add(node);
                    if (node.IsDirectory) known.Add(node.FullPath.TrimEnd('/'));
                }
                foreach (var file in nodes.Where(n => !n.IsDirectory))
                {
                    var folder = Parent(file.FullPath);
                    if (!byFolder.TryGetValue(folder, out var files)) byFolder[folder] = files = new List<FileSystemNode>();
                    files.Add(file);
                    // Every folder up to the root counts the file towards its total.
                    for (var up = folder; up.Length >= top.Length; up = Parent(up))
                    {
                        var (bytes, items) = totals.GetValueOrDefault(up);
                        // A negative size adds 0 bytes, but the file still counts as one item.
                        totals[up] = (bytes + Math.Max(0, file.SizeBytes), items + 1);
                        if (up == top || up.Length <= 1) break;
                    }
                }
            }

            // The maps are assigned only after every root has been read, so readers see either
            // nothing or a complete index.
            _folderTotals = totals;
            _filesByFolder = byFolder;
            _childrenByFolder = children;
            _knownFolders = known;
            foreach (var r in Roots)
            {
                // Tree nodes pick up their new sizes. If size order is on, they are also resorted,
                // because sizes that were unknown before now change the order.
                r.RefreshSizes();
                if (SortBySize) r.Resort();
            }
            // The checked summary can now give real totals for checked folders instead of
            // "calculating".
            OnChecksChanged();
            BuildOverview();
            // The status total adds each root's own totals, which already include everything below
            // that root.
            var totalBytes = roots.Sum(r => totals.GetValueOrDefault(r.TrimEnd('/')).Bytes);
            var totalItems = roots.Sum(r => totals.GetValueOrDefault(r.TrimEnd('/')).Items);
            Status = Loc.F("{0} · {1} in {2:N0} files · read in {3:0.0} s",
                string.Join(", ", _roots.Select(x => x.Name)), BytesToTextConverter.Format(totalBytes), totalItems, clock.Elapsed.TotalSeconds);
            // A search typed while indexing got the "wait" message, so it runs again now that the
            // index exists.
            if (!string.IsNullOrWhiteSpace(SearchText)) RunSearch();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Only a run that is still the latest clears the flag; a newer run owns it otherwise.
            // CloseAsync cancels without replacing _indexCts, so a run cancelled that way still
            // clears it.
            if (cts == _indexCts) IsIndexing = false;
        }
    }

    /// <summary>Lists a folder and everything below it, one folder at a time.</summary>
    private async Task<List<FileSystemNode>> WalkAsync(string root, CancellationToken ct)
    {
        var files = new List<FileSystemNode>();
        // Depth-first walk using a stack. Every file and folder found is returned, and each folder
        // is also pushed to be listed in turn.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            // Cancellation is checked once per folder.
            ct.ThrowIfCancellationRequested();
            // Listings here are quiet: a folder that fails to list adds nothing and leaves the
            // status alone, and the walk carries on. Each listing waits on _io separately.
            foreach (var node in await ListAsync(pending.Pop(), ct, quiet: true))
            {
                files.Add(node);
                if (node.IsDirectory) pending.Push(node.FullPath);
            }
        }
        return files;
    }

    private static string Parent(string path)
    {
        var trimmed = path.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        // "/sdcard/DCIM/" gives "/sdcard", and "/sdcard" gives "/". A path with no slash also
        // gives "/".
        return slash > 0 ? trimmed[..slash] : "/";
    }

    /// <summary>A folder's size and file count as shown beside it in the tree.</summary>
    internal string FolderText(string path)
    {
        // Once the index exists, a folder with no entry holds no files, so it shows "Empty".
        if (_folderTotals is not null)
            return _folderTotals.TryGetValue(path.TrimEnd('/'), out var t)
                ? Loc.F("{0} · {1:N0} files", BytesToTextConverter.Format(t.Bytes), t.Items)
                : Loc.T("Empty");
        // Before the index exists the text is blank, or "Calculating…" while a run is active.
        return IsIndexing ? Loc.T("Calculating…") : "";
    }

    /// <summary>A folder's totals, or null while the index is not built yet.</summary>
    internal (long Bytes, int Items)? Totals(string path)
    {
        if (_folderTotals is null) return null;
        // Null means the index is not built yet. (0, 0) means the index is built but the folder
        // holds no files.
        return _folderTotals.TryGetValue(path.TrimEnd('/'), out var t) ? t : (0L, 0);
    }

    /// <summary>Sort each folder's contents by size. The folders are always listed first, and they
    /// now carry their sizes too, which makes the mode worth switching to.</summary>
    [ObservableProperty] private bool _sortBySize;
    partial void OnSortBySizeChanged(bool value)
    {
        // Changing the mode resorts the whole tree from every root.
        foreach (var r in Roots) r.Resort();
    }
    [RelayCommand] private void SortByName() => SortBySize = false;
    [RelayCommand] private void SortBySizeFirst() => SortBySize = true;

    /// <summary>Folders first, ordered by size or by name; files get the same choice.</summary>
    internal IEnumerable<FsNode> Order(IEnumerable<FsNode> nodes)
        => SortBySize
            ? nodes.OrderByDescending(n => n.IsDirectory).ThenByDescending(n => n.Bytes).ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
            : nodes.OrderByDescending(n => n.IsDirectory).ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each change schedules a search through OnSearchTextChanged.
    /// </summary>
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _searchSummary = string.Empty;
    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);
    public ObservableCollection<FsNode> SearchResults { get; } = new();
    private CancellationTokenSource? _searchCts;
    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsSearching));
        _searchCts?.Cancel();
        // Every keystroke cancels the previous wait, so only a 250 ms pause in typing lets
        // RunSearch run. The continuation runs on the synchronization context captured here, so it
        // updates the collections on that context.
        var cts = _searchCts = new CancellationTokenSource();
        // Wait for the pause in typing, then search. Cancelling the wait keeps the search responsive.
        System.Threading.Tasks.Task.Delay(250, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) RunSearch();
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }
    [RelayCommand] private void ClearSearch() => SearchText = string.Empty;

    private void RunSearch()
    {
        SearchResults.Clear();
        var q = SearchText.Trim();
        if (q.Length == 0) { SearchSummary = ""; return; }
        // Search works only on the index; before it exists, the summary asks the user to wait.
        // BuildIndexAsync reruns the search when the index is ready.
        if (_filesByFolder is null) { SearchSummary = Loc.T("Search works once the folder sizes are calculated…"); return; }
        // A case-insensitive substring match against the names of indexed files only; folders are
        // never hits.
        var hits = _filesByFolder.Values.SelectMany(l => l)
            .Where(f => f.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // Only the 500 largest hits are shown. Each one's check mark is restored from
        // _foundChecked by full path, so checks survive a new search.
        foreach (var f in hits.OrderByDescending(f => f.SizeBytes).Take(500))
            SearchResults.Add(new FsNode(f, this, -1) { IsChecked = _foundChecked.ContainsKey(f.FullPath) });
        // Above 500 hits the summary says only the largest are shown. Otherwise it also totals the
        // size of all the hits.
        SearchSummary = hits.Count == 0 ? Loc.F("No file name holds “{0}”.", q)
            : hits.Count > 500 ? Loc.F("{0:N0} files match · the 500 largest are shown", hits.Count)
            : Loc.F("{0:N0} files match · {1}", hits.Count, BytesToTextConverter.Format(hits.Sum(h => Math.Max(0, h.SizeBytes))));
    }

    /// <summary>A folder or file's place, e.g. “Inbox on phone › WhatsApp › Media”.</summary>
    internal string Location(string devicePath)
    {
        // A node's place is the chain of folders above it, not including the node itself.
        var parent = Parent(devicePath);
        foreach (var (path, name) in _roots)
        {
            var r = path.TrimEnd('/');
            if (parent == r) return name;
            // The "/" suffix stops "/sdcard2" from matching the root "/sdcard". For
            // "/sdcard/WhatsApp/Media/a.jpg" under "Internal storage" this gives "Internal storage
            // › WhatsApp › Media".
            if (parent.StartsWith(r + "/", StringComparison.Ordinal))
                return name + " › " + string.Join(" › ", parent[(r.Length + 1)..].Split('/', StringSplitOptions.RemoveEmptyEntries));
        }
        // A path under no root falls back to its raw parent path.
        return parent;
    }

    // What a fresh size opens into, and the picture of the whole phone.
    [ObservableProperty] private bool _hasOverview;
    public sealed record OverviewRow(string Glyph, string Label, string Size, double Share, string Detail);
    public ObservableCollection<OverviewRow> TypeRows { get; } = new();
    public ObservableCollection<OverviewRow> LargestFolders { get; } = new();
    [ObservableProperty] private string _overviewTotal = "";

    /// <summary>Totals by kind of file and the largest folders, once the index is built.</summary>
    private void BuildOverview()
    {
        TypeRows.Clear(); LargestFolders.Clear();
        // Without a built index the overview stays hidden and empty.
        if (_filesByFolder is null || _folderTotals is null)
        {
            HasOverview = false;
            return;
        }

        var files = _filesByFolder.Values.SelectMany(l => l).ToList();
        var total = files.Sum(f => Math.Max(0, f.SizeBytes));
        // Each classification maps to one of six fixed keys. The key is the group name, is passed
        // to Loc.Label for display, and looks up the glyph below, so every key here needs a glyph
        // entry.
        string Kind(FileSystemNode f) => FileTypes.Classify(f.Name) switch
        {
            ArtifactType.Photo => "Photos",
            ArtifactType.Video => "Videos",
            ArtifactType.Audio => "Audio",
            ArtifactType.Document => "Documents",
            ArtifactType.Archive => "Apps and archives",
            _ => "Other files"
        };
        OverviewTotal = Loc.F("{0} in {1:N0} files", BytesToTextConverter.Format(total), files.Count);
        var glyphs = new Dictionary<string, string>
        {
            ["Photos"] = "\uE91B", ["Videos"] = "\uE714", ["Audio"] = "\uE8D6",
            ["Documents"] = "\uE8A5", ["Apps and archives"] = "\uE7B8", ["Other files"] = "\uE7C3"
        };
        // Groups are listed largest first. Share is the group's fraction of all bytes, or 0 when
        // nothing has any size.
        foreach (var g in files.GroupBy(Kind).Select(g => new { Key = g.Key, Bytes = g.Sum(f => Math.Max(0, f.SizeBytes)), Count = g.Count() })
                                .OrderByDescending(g => g.Bytes))
            TypeRows.Add(new OverviewRow(glyphs[g.Key], Loc.Label(g.Key), BytesToTextConverter.Format(g.Bytes), total > 0 ? (double)g.Bytes / total : 0,
                Loc.F("{0:N0} files", g.Count)));

        // The folders holding the most data: folders one or two levels below each storage root,
        // largest first. A folder that a single subfolder almost entirely fills gives way to that
        // subfolder, so the same data is not listed twice.
        var candidates = new List<(string Path, long Bytes, int Items)>();
        // The candidates are folders one or two levels below a root: the part after "root/" may
        // hold at most one slash. "/sdcard/DCIM" and "/sdcard/DCIM/Camera" qualify, but
        // "/sdcard/DCIM/Camera/x" does not.
        foreach (var (path, _) in _roots)
        {
            var root = path.TrimEnd('/');
            foreach (var (folder, t) in _folderTotals)
                if (folder.StartsWith(root + "/", StringComparison.Ordinal)
                    && folder[(root.Length + 1)..].Count(ch => ch == '/') <= 1)
                    candidates.Add((folder, t.Bytes, t.Items));
        }
        // A candidate is dropped when some candidate below it holds more than 95% of its bytes.
        // With DCIM at 10 GB and DCIM/Camera at 9.8 GB, the difference of 0.2 GB is under 0.5 GB,
        // so only Camera is listed. At most six rows are kept.
        foreach (var c in candidates.OrderByDescending(c => c.Bytes)
                                    .Where(c => !candidates.Any(k => k.Path.StartsWith(c.Path + "/", StringComparison.Ordinal)
                                                                     && c.Bytes - k.Bytes < c.Bytes * 0.05)).Take(6))
            LargestFolders.Add(new OverviewRow("\uE8B7", Location(c.Path + "/x").Split(" › ").Last(),
                                              BytesToTextConverter.Format(c.Bytes), total > 0 ? (double)c.Bytes / total : 0, Location(c.Path + "/x")));
        HasOverview = true;
    }

    [RelayCommand] private void ShowOverview()
    {
        // Clears the selection both on the node and in the view model.
        if (Selected is not null) Selected.IsSelected = false;
        Selected = null;
    }

    /// <summary>
    /// Only a single file can be copied, and only while a session is open and no other work is
    /// running.
    /// </summary>
    private bool CanCopy => Selected is { IsDirectory: false } && _session is not null && !IsBusy && !IsSaving;

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task CopySelectedAsync()
    {
        // Checked again because the command can be run without going through CanCopy.
        if (Selected is null || _session is null || Selected.Model.IsDirectory) return;
        // The licence is checked before the folder picker appears.
        if (!await EnsureCanSaveAsync()) return;
        var destination = Shell.PickFolder(Loc.F("Choose where to save {0}", Selected.Model.Name), DefaultSaveRoot());
        if (destination is null) return;
        // The name is passed through SafeName and numbered if a file of that name already exists,
        // so an earlier copy is never overwritten.
        var file = UniqueFile(Path.Combine(destination, ScanViewModel.SafeName(Selected.Model.Name)));
        IsBusy = true;
        try
        {
            // Waits for any listing to finish so the pull does not overlap it on the session.
            await _io.WaitAsync();
            try
            {
                var result = await _session.PullFileAsync(Selected.Model.FullPath, file);
                if (result.IsSuccess) { LastCopiedPath = file; Status = Loc.F("Saved to {0}", file); }
                else Status = Loc.F("Could not save the file: {0}", UserText.Reason(result.Error));
            }
            finally { _io.Release(); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become a status message; any other exception propagates.
            Status = Loc.F("Could not save the file: {0}", UserText.Reason(ex.Message));
        }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void RevealCopied()
    {
        // LastCopiedPath is a folder after a checked save and a file after a single copy. The code
        // first tries opening it as a folder and reveals it as a file when that returns false.
        if (!Shell.OpenFolder(LastCopiedPath)) Shell.RevealFile(LastCopiedPath);
    }

    [RelayCommand] private void CheckAll()
    {
        // While a search is shown, only its results are checked; otherwise each root is checked.
        if (IsSearching)
            foreach (var n in SearchResults) n.IsChecked = true;
        else
            foreach (var n in Roots) n.IsChecked = true;
    }

    [RelayCommand] private void ClearChecks()
    {
        // Clears marks in the tree, in the results and in the found-file map, then recalculates
        // the summary explicitly.
        foreach (var n in Roots) n.IsChecked = false;
        foreach (var n in SearchResults) n.IsChecked = false;
        _foundChecked.Clear();
        OnChecksChanged();
    }
    /// <summary>
    /// Files checked in search results, keyed by full path. Entries stay across searches until
    /// unchecked or cleared, and CheckedTops adds them to what gets saved.
    /// </summary>
    private readonly Dictionary<string, FileSystemNode> _foundChecked = new(StringComparer.Ordinal);

    internal void FoundChecked(FsNode n, bool on)
    {
        if (on) _foundChecked[n.Model.FullPath] = n.Model;
        else _foundChecked.Remove(n.Model.FullPath);
    }

    /// <summary>Checked folders swallow their own contents; a checked folder inside one is not counted twice.</summary>
    private List<FsNode> CheckedTops()
    {
        var picked = new List<FsNode>();
        void Walk(FsNode n)
        {
            // Uncheckable nodes are skipped along with everything below them.
            if (!n.IsCheckable) return;
            // A fully checked node is taken whole, without descending. Only a partly checked node
            // (null) is searched below, and an unchecked one is skipped.
            if (n.IsChecked == true) { picked.Add(n); return; }
            if (n.IsChecked is null) foreach (var c in n.Children) Walk(c);
        }
        // Each root is walked in turn.
        foreach (var r in Roots) Walk(r);
        // Files turned up by a search live outside the tree until its folder is opened.
        foreach (var f in _foundChecked.Values)
            if (!picked.Any(p => p.Model.FullPath == f.FullPath
                                 || (p.IsDirectory && f.FullPath.StartsWith(p.Model.FullPath.TrimEnd('/') + "/", StringComparison.Ordinal))))
                picked.Add(new FsNode(f, this, -1));
        // The list holds tree tops plus any searched files not already covered by a picked file or
        // by a picked folder above them. The "/" suffix keeps "/sdcard/DCIM2/a.jpg" from matching
        // a checked "/sdcard/DCIM".
        return picked;
    }

    internal void OnChecksChanged()
    {
        var tops = CheckedTops();
        if (tops.Count == 0) { CheckedText = Loc.Label("Nothing checked"); }
        else
        {
            // Folders show their whole-folder size rather than dragging the view down to 0 B.
            var folderCount = tops.Count(t => t.IsDirectory);
            long bytes = 0; int files = 0; bool known = true;
            // Single files add their own size. Checked folders add their index totals, and an
            // indexed folder with no entry adds nothing because it holds no files. With no index
            // yet, folder totals are unknown and the summary switches to "calculating".
            foreach (var t in tops)
                if (!t.IsDirectory) { files++; bytes += Math.Max(0, t.Model.SizeBytes); }
                else if (_folderTotals is not null && _folderTotals.TryGetValue(t.Model.FullPath.TrimEnd('/'), out var folderTotal)) { files += folderTotal.Items; bytes += folderTotal.Bytes; }
                else if (_folderTotals is null) known = false;
            CheckedText = known
                ? Loc.F("{0:N0} files · {1} ({2:N0} folders, {3:N0} single files checked)", files, BytesToTextConverter.Format(bytes), folderCount, tops.Count - folderCount)
                : Loc.F("{0:N0} folders and {1:N0} files checked · calculating the total size…", folderCount, tops.Count - folderCount);
        }
        // CanSaveChecked depends on the check state, so the Save command is re-evaluated here.
        SaveCheckedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Saving is possible when some root is not fully unchecked (checked or partly checked), or
    /// when a searched file is checked.
    /// </summary>
    private bool CanSaveChecked => _session is not null && !IsBusy && !IsSaving
        && (Roots.Any(r => r.IsChecked != false) || _foundChecked.Count > 0);

    [RelayCommand(CanExecute = nameof(CanSaveChecked))]
    private async Task SaveCheckedAsync()
    {
        if (_session is null) return;
        // The licence is checked before any planning or folder picking.
        if (!await EnsureCanSaveAsync()) return;
        // Captured so the whole save uses one session. CloseAsync cancels the save through
        // _saveCts rather than swapping the session under it.
        var session = _session;
        IsBusy = true;
        List<FileSystemNode> plan;
        try
        {
            Status = Loc.T("Preparing the list of files…");
            // IsBusy covers only the planning step; IsSaving covers the copy.
            plan = await PlanAsync(CheckedTops());
        }
        finally { IsBusy = false; }
        // Returns before the folder picker when nothing to copy was found.
        if (plan.Count == 0) { Status = Loc.T("The checked folders hold no files."); return; }

        var total = plan.Sum(f => Math.Max(0, f.SizeBytes));
        var chosen = Shell.PickFolder(Loc.F("Choose where to save {0:N0} files ({1})", plan.Count, BytesToTextConverter.Format(total)), DefaultSaveRoot());
        if (chosen is null) return;
        // Each save goes into a new subfolder named from the device name and the local time to the
        // second, so repeated saves do not mix.
        var dest = Path.Combine(chosen, ScanViewModel.SafeName(session.Device.DisplayName) + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", System.Globalization.CultureInfo.InvariantCulture));
        // Check the room up front; a full disk halfway through a two-hour copy is no way to find out.
        try
        {
            // Needs the files' total plus a 64 MiB margin: 10 GiB of files need 10 GiB + 64 MiB
            // free. If the drive information cannot be read (IO, argument or access error), the
            // check is skipped and the save goes ahead.
            var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(chosen))!).AvailableFreeSpace;
            if (free < total + 64L * 1024 * 1024)
            {
                await _dialogs.AlertAsync("Not enough free space",
                    Loc.F("The files need {0}, but only {1} is free on {2}. Choose another drive or free up space.",
                          BytesToTextConverter.Format(total), BytesToTextConverter.Format(free), Path.GetPathRoot(chosen)), isError: true);
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }

        // StopSaving cancels this source; it is disposed in the finally block.
        _saveCts = new CancellationTokenSource();
        var ct = _saveCts.Token;
        IsSaving = true;
        int ok = 0, failed = 0;
        long done = 0;
        try
        {
            Directory.CreateDirectory(dest);
            foreach (var node in plan)
            {
                // Cancellation is checked between files. A file already being pulled receives the
                // same token.
                ct.ThrowIfCancellationRequested();
                var local = Path.Combine(dest, LocalRelative(node.FullPath));
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                // Shows the number of the file about to start, so the first one reads "1 of N".
                SaveProgressText = Loc.F("{0:N0} of {1:N0} files · {2} of {3}", ok + failed + 1, plan.Count,
                    BytesToTextConverter.Format(done), BytesToTextConverter.Format(total));
                await _io.WaitAsync(ct);
                try
                {
                    var result = await session.PullFileAsync(node.FullPath, local, bytes: null, ct: ct);
                    // A file counts as saved only if the pull succeeded and the local file exists.
                    // Anything else counts as failed and the loop goes on.
                    if (result.IsSuccess && File.Exists(local)) ok++; else failed++;
                }
                finally { _io.Release(); }
                // Sizes are added whether the file saved or not, so progress still reaches the end
                // when some files fail.
                done += Math.Max(0, node.SizeBytes);
                // Progress is measured by bytes. When the total is 0 it falls back to the share of
                // files done.
                SaveProgress = total > 0 ? done * 100.0 / total : (ok + failed) * 100.0 / plan.Count;
            }
            LastCopiedPath = dest;
            Status = failed == 0
                ? Loc.F("Saved {0:N0} files to {1}", ok, dest)
                : Loc.F("Saved {0:N0} files to {1}; {2:N0} could not be read", ok, dest, failed);
        }
        catch (OperationCanceledException)
        {
            // Files saved before cancelling remain, so the folder is still offered for revealing.
            LastCopiedPath = dest;
            Status = Loc.F("Stopped. {0:N0} of {1:N0} files were saved to {2}.", ok, plan.Count, dest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An IO or access error here ends the whole save; LastCopiedPath is not updated in
            // this case.
            Status = Loc.F("Saving stopped after {0:N0} files: {1}", ok, UserText.Reason(ex.Message));
        }
        finally
        {
            IsSaving = false;
            SaveProgress = 0;
            SaveProgressText = string.Empty;
            _saveCts.Dispose();
            _saveCts = null;
        }
    }

    /// <summary>Saving needs an active licence; scanning and previewing stay free. On the trial this
    /// asks whether to activate and can take the user to the licence screen rather than failing silently.</summary>
    private async Task<bool> EnsureCanSaveAsync()
    {
        // Returns true only with a licence. Otherwise it returns false even when the user picks
        // Activate, which just opens the licence page.
        if (_license.CanSave) return true;
        if (await _dialogs.ConfirmAsync(Loc.Label("Activate to save"),
                Loc.T("The free trial scans and previews everything on the phone, but saving files needs an active license. Activate GalteNia Pro to save your files."),
                Loc.Label("Activate"), Loc.Label("Not Now")))
            _state.Navigate(Page.License);
        return false;
    }

    /// <summary>
    /// Does nothing when no save is running.
    /// </summary>
    [RelayCommand] private void StopSaving() => _saveCts?.Cancel();

    /// <summary>Turns the checked tops into the files themselves. Folders are expanded from the index
    /// once it is built; until then each folder is listed on the spot.</summary>
    private async Task<List<FileSystemNode>> PlanAsync(List<FsNode> tops)
    {
        var plan = new List<FileSystemNode>();
        foreach (var top in tops)
        {
            // Single files go into the plan as they are.
            if (!top.IsDirectory) { plan.Add(top.Model); continue; }
            var root = top.Model.FullPath.TrimEnd('/');
            // With an index, every files-by-folder entry at or below the folder is added; the "/"
            // suffix again keeps sibling folders with the same prefix out. Without an index, the
            // folder is walked on the device, uncancellably, and only its files are kept.
            if (_filesByFolder is { } byFolder)
            {
                foreach (var (folder, files) in byFolder)
                    if (folder == root || folder.StartsWith(root + "/", StringComparison.Ordinal))
                        plan.AddRange(files);
            }
            else // the index is not built yet
                plan.AddRange((await WalkAsync(top.Model.FullPath, CancellationToken.None)).Where(n => !n.IsDirectory));
        }
        // A file reached through more than one top appears only once.
        return plan.DistinctBy(f => f.FullPath, StringComparer.Ordinal).ToList();
    }

    private string DefaultSaveRoot() => Path.Combine(_settings.OutputDirectory, "Copied");

    /// <summary>Adds a number to the name when a file of that name is already there.</summary>
    private static string UniqueFile(string path)
    {
        var candidate = path;
        var n = 2;
        while (File.Exists(candidate))
        {
            // The number is always added to the original name: "photo.jpg" becomes "photo
            // (2).jpg", then "photo (3).jpg".
            candidate = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");
            n++;
        }
        return candidate;
    }

    /// <summary>Keeps the device layout, prefixed by which the storage it belongs to so the two
    /// storages do not mix: "DCIM/x.jpg" and "Folders/PhoneViewer/x.jpg" would otherwise sit side by
    /// side as if they belonged together.</summary>
    private string LocalRelative(string devicePath)
    {
        var segments = new List<string>();
        var rest = devicePath.TrimStart('/');
        // Only the first root the path falls under is used. A path under no root keeps the whole
        // path minus its leading slash.
        foreach (var (root, name) in _roots)
        {
            var r = root.TrimEnd('/');
            if (!devicePath.StartsWith(r + "/", StringComparison.Ordinal)) continue;
            rest = devicePath[(r.Length + 1)..];
            // The root's name becomes the first folder only when there is more than one root. With
            // a single root, the device layout starts directly in the save folder.
            if (_roots.Count > 1) segments.Add(ScanViewModel.SafeName(name));
            break;
        }
        // Each segment goes through SafeName, and "." or ".." becomes "_", so no segment can lead
        // outside the save folder.
        segments.AddRange(rest.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(seg => seg is "." or ".." ? "_" : ScanViewModel.SafeName(seg)));
        return Path.Combine(segments.ToArray());
    }

    private async Task CloseAsync()
    {
        _indexCts?.Cancel(); // never leave two indexes racing each other over the same phone
        // A running save is stopped as well as the index.
        _saveCts?.Cancel();
        // With the maps cleared, FolderText, Totals, ListAsync, search and planning fall back to
        // their unindexed behaviour.
        _folderTotals = null;
        _filesByFolder = null;
        _childrenByFolder = null;
        _knownFolders = null;
        SearchResults.Clear(); _foundChecked.Clear();
        TypeRows.Clear(); LargestFolders.Clear(); HasOverview = false;
        Selected = null;
        Roots.Clear();
        _roots = new List<(string, string)>();
        IsOpen = false;
        CheckedText = Loc.Label("Nothing checked");
        // The session is disposed last and then cleared. Any background run still holding the old
        // session then sees that it no longer matches.
        if (_session is not null) { await _session.DisposeAsync(); _session = null; }
    }

    internal Task<IReadOnlyList<FileSystemNode>> ListAsync(string path)
    {
        // Instant once the phone has been indexed; falls back to the device only while it is still being read.
        var key = path.TrimEnd('/');
        // A known folder with no children entry gets an empty list straight away. An unknown
        // folder is listed from the device, with failures shown in the status.
        return _knownFolders?.Contains(key) == true
            ? Task.FromResult<IReadOnlyList<FileSystemNode>>(_childrenByFolder!.TryGetValue(key, out var c) ? c : new List<FileSystemNode>())
            : ListAsync(path, CancellationToken.None, quiet: false);
    }
    private async Task<IReadOnlyList<FileSystemNode>> ListAsync(string path, CancellationToken ct, bool quiet)
    {
        var session = _session;
        // With no session, the result is an empty list and the device is never called.
        if (session is null) return Array.Empty<FileSystemNode>();
        // Waits its turn on _io; the wait ends early if the token is cancelled.
        await _io.WaitAsync(ct);
        try
        {
            var result = await session.ListDirectoryAsync(path, ct);
            // A failed listing shows its reason only when not quiet, and then returns an empty
            // list.
            if (result.IsFailure && !quiet) Status = Loc.F("Could not open this folder: {0}", UserText.Reason(result.Error));
            return result.IsSuccess ? result.Value : Array.Empty<FileSystemNode>();
        }
        finally { _io.Release(); }
    }
}
