using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.App.ViewModels;

/// <summary>Browse a connected device's file system, in the app.</summary>
public sealed partial class LiveTreeViewModel : ObservableObject
{
    private readonly IDeviceSessionFactory _factory;
    private readonly AppState _state;
    private readonly AppSettings _settings;
    private readonly DialogService _dialogs;
    // The open session's storage roots with their display names, in display order.
    private IReadOnlyList<(string Path, string Name)> _roots = [];
    private IDeviceSession? _session;
    private readonly SemaphoreSlim _io = new(1, 1);
    private CancellationTokenSource? _indexCts;
    private CancellationTokenSource? _saveCts;
    // Sizes come from walking the tree, which takes a few seconds for thousands of photos.
    // Everything below can run before that finishes.
    private Dictionary<string, (long Bytes, int Files)>? _folderTotals;
    // The walk already has every file name and size; remembering them lets Save find a folder's
    // contents without a second per-folder walk over a connection that serves MB/sec.
    private Dictionary<string, List<FileSystemNode>>? _filesByFolder;

    public ObservableCollection<FsNode> Roots { get; } = new();
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CopySelectedCommand))] private FsNode? _selected;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SaveCheckedCommand))][NotifyCanExecuteChangedFor(nameof(CopySelectedCommand))] private bool _isBusy;
    [ObservableProperty] private string _status = Localization.Loc.T("Open the selected device to browse its storage.");
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string? _lastCopiedPath;
    [ObservableProperty] private bool _isIndexing;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SaveCheckedCommand))][NotifyCanExecuteChangedFor(nameof(CopySelectedCommand))] private bool _isSaving;
    [ObservableProperty] private double _saveProgress;
    [ObservableProperty] private string _saveProgressText = "";
    [ObservableProperty] private string _checkedText = Localization.Loc.Label("Nothing checked");

    public LiveTreeViewModel(IDeviceSessionFactory factory, AppState state, AppSettings settings, DialogService dialogs)
    {
        _factory = factory;
        _state = state;
        _settings = settings;
        _dialogs = dialogs;
        state.PropertyChanged += async (_, e) =>
        {
            // Acts only when a session is open and belongs to another device. Re-selecting the
            // same device keeps the tree.
            if (e.PropertyName == nameof(AppState.SelectedDevice) && _session != null
                && _session.Device.DeviceId != _state.SelectedDevice?.DeviceId)
                await CloseAsync();          // the user picked a different device: release the old one
        };
    }

    public string DeviceName => _state.SelectedDevice?.DisplayName ?? Localization.Loc.Label("No device selected");

    [RelayCommand]
    private async Task OpenAsync()
    {
        var device = _state.SelectedDevice;
        OnPropertyChanged(nameof(DeviceName));
        if (device is null) { Status = Localization.Loc.T("Select a device on the Devices screen first."); return; }

        IsBusy = true;
        try
        {
            // Closing first cancels the index and save runs that belong to the old session before
            // a new one replaces it.
            await CloseAsync();          // drop any previously open device first
            var sessionResult = await _factory.CreateAsync(device);
            if (sessionResult.IsFailure) { Status = sessionResult.Error!; return; }
            var session = sessionResult.Value!;

            var initialize = await session.InitializeAsync();
            // A session that fails to initialise is disposed here because it is never stored in
            // _session, and CloseAsync would not see it.
            if (initialize.IsFailure) { Status = Localization.Loc.F("Could not open the device: {0}", initialize.Error!); await session.DisposeAsync(); return; }
            _session = session;

            // Storage roots are what the device reports.
            var platform = _session.Device.Platform;
            var bulk = _session as IBulkFileListing;
            IReadOnlyList<string> reported = bulk is not null
                ? await bulk.StorageRootsAsync()
                : ["/sdcard"];                       // the standard storage root

            // Each root is a distinct storage; the memory card is added alongside /sdcard
            // rather than hidden behind it.
            _roots = NameRoots(platform, reported);

            // Sizes and the save queue need every byte, and walking those is slow over a phone
            // connection. Start it now, in the background, rather than when "Copy checked" is
            // pressed: the listing below is enough to open the tree.
            _ = BuildIndexAsync(_roots.Select(r => r.Path).ToList());

            // Several storages can be readable at once (internal storage, a mounted SD card);
            // every root is shown, in order.
            int readable = 0;
            foreach (var (path, name) in _roots)
            {
                var node = new FsNode(new FileSystemNode { Name = name, FullPath = path, IsDirectory = true }, this);
                Roots.Add(node);
                await node.LoadChildrenAsync();
                // A root that lists nothing, whether unreadable or truly empty, does not count as
                // readable.
                if (node.Children.Count > 0) readable++;
                // Expands the first root. With a single root that root is also the first.
                node.IsExpanded = _roots.Count == 1 || path == _roots[0].Path;
            }
            IsOpen = true;
            var locations = string.Join(", ", _roots.Select(r => r.Name));
            Status = readable == 0
                ? Localization.Loc.F("{0} is empty or cannot be read with the current access.", locations)
                : Localization.Loc.F("Browsing {0} · {1}", device.DisplayName, locations);
        }
        finally { IsBusy = false; }
    }

    // Display names for the storage roots: the first is named after the platform, the rest are memory cards.
    internal static List<(string Path, string Name)> NameRoots(MobilePlatform platform, IReadOnlyList<string> paths)
    {
        var result = new List<(string, string)>();
        // No reported roots gives no roots, so OpenAsync shows an empty tree with the "empty or
        // cannot be read" message.
        if (paths.Count == 0) return result;

        result.Add((paths[0], platform == MobilePlatform.MassStorage ? Localization.Loc.Label("Memory card or USB drive")
            : platform is MobilePlatform.Ios or MobilePlatform.IosAfc ? Localization.Loc.Label("Photos and videos")
            : platform == MobilePlatform.WindowsPortable ? Localization.Loc.Label("Files")
            : Localization.Loc.Label("Internal storage")));
        // A single extra root is just "Memory card"; several are told apart by their folder name.
        var extras = paths.Skip(1).ToList();
        foreach (var path in extras)
        {
            var label = path.TrimEnd('/');
            // Keeps the last path segment. For example, "/storage/ABCD-1234/" gives "ABCD-1234".
            label = label[(label.LastIndexOf('/') + 1)..];
            result.Add((path, extras.Count == 1 ? Localization.Loc.Label("Memory card") : Localization.Loc.F("Memory card ({0})", label)));
        }
        return result;
    }

    /// <summary>
    /// Total size and file count of every folder, computed once after the tree opens. Walking
    /// a few thousand photos takes seconds; doing that while the first level is already
    /// interactive keeps the app usable, and a grey "calculating…" is honest about why the
    /// number is not there yet. Folders are totalled from their own subtrees, so opening one
    /// later is instant.
    /// </summary>
    private async Task BuildIndexAsync(IReadOnlyList<string> roots)
    {
        _indexCts?.Cancel();
        var cts = _indexCts = new CancellationTokenSource();
        var session = _session;
        if (session is null) return;
        IsIndexing = true;
        // Yields so that OpenAsync, which starts this without awaiting, goes on to build and show
        // the first tree level before any walking begins.
        await Task.Yield();
        try
        {
            var totals = new Dictionary<string, (long Bytes, int Files)>(StringComparer.Ordinal);
            var byFolder = new Dictionary<string, List<FileSystemNode>>(StringComparer.Ordinal);
            foreach (var root in roots)
            {
                var files = await Task.Run(async () =>
                {
                    // Sessions that can list a whole storage in one request do so; otherwise
                    // the tree is walked folder by folder.
                    if (session is IBulkFileListing bulk)
                    {
                        var listing = await bulk.ListTreeAsync(root, cts.Token);
                        if (listing.IsSuccess)
                            return listing.Value!.Where(n => !n.IsDirectory).ToList();
                    }
                    return await WalkAsync(root, cts.Token);
                }, cts.Token);

                // A newer index run, or CloseAsync, cancels this one. A different open session
                // means the totals would describe another device, so nothing is published.
                if (cts.IsCancellationRequested || session != _session) return;   // device changed meanwhile

                var root0 = root.TrimEnd('/');
                foreach (var file in files)
                {
                    var folder = Parent(file.FullPath);
                    (byFolder.TryGetValue(folder, out var list) ? list : byFolder[folder] = []).Add(file);
                    // Credit every ancestor up to the root, not just the closest folder.
                    for (var parent = folder; parent.Length >= root0.Length; parent = Parent(parent))
                    {
                        var (bytes, count) = totals.GetValueOrDefault(parent);
                        // Negative sizes count as zero, so a file of unknown size never shrinks a
                        // total.
                        totals[parent] = (bytes + Math.Max(0, file.SizeBytes), count + 1);
                        // Stops at the root, or at "/" when the root is "/" itself. Without this,
                        // Parent("/") returns "/" forever.
                        if (parent == root0 || parent.Length <= 1) break;
                    }
                }
            }

            // Assigned only after every root has been walked, so a reader never sees a total
            // without the folders beside it.
            _folderTotals = totals;
            _filesByFolder = byFolder;
            foreach (var folder in Roots) folder.RefreshSizes();
            OnChecksChanged();          // the label knows the totals once they are here
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Only the newest run clears the flag. An older, cancelled run finishing late would
            // otherwise hide "Calculating…" while the newer run is still going.
            if (cts == _indexCts) IsIndexing = false;
        }
    }

    // Depth-first walk, one folder listing at a time; listing errors stay quiet.
    private async Task<List<FileSystemNode>> WalkAsync(string root, CancellationToken ct)
    {
        var files = new List<FileSystemNode>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var node in await ListAsync(pending.Pop(), ct, quiet: true))
            {
                if (node.IsDirectory) pending.Push(node.FullPath);
                else files.Add(node);
            }
        }
        return files;
    }

    // "/storage/emulated/0/DCIM" -> "/storage/emulated/0"; "/storage/XXXX" -> "/storage".
    private static string Parent(string path)
    {
        var trimmed = path.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        // A slash at index 0 or no slash at all gives "/", so the top of any path is "/" and never
        // an empty string.
        return slash <= 0 ? "/" : trimmed[..slash];
    }

    internal string FolderText(string path)
    {
        if (_folderTotals is not null)
            return _folderTotals.TryGetValue(path.TrimEnd('/'), out var total)
                ? Localization.Loc.F("{0} · {1:N0} files", BytesToTextConverter.Format(total.Bytes), total.Files)
                : Localization.Loc.T("Empty");
        // Shows nothing once indexing has stopped without totals, for example after a cancel.
        return IsIndexing ? Localization.Loc.T("Calculating…") : "";
    }

    private bool CanCopy
    {
        get
        {
            var selected = Selected;
            return selected is not null && !selected.IsDirectory && _session is not null && !IsBusy && !IsSaving;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task CopySelectedAsync()
    {
        if (Selected is null || _session is null || Selected.Model.IsDirectory) return;

        var folder = Shell.PickFolder(Localization.Loc.F("Choose where to save {0}", Selected.Model.Name),
            DefaultSaveRoot());
        if (folder is null) return;

        // Never overwrite a file already saved under the same name.
        var dest = UniqueFile(Path.Combine(folder, ScanViewModel.SafeName(Selected.Model.Name)));
        IsBusy = true;
        try
        {
            await _io.WaitAsync();
            try
            {
                var pull = await _session.PullFileAsync(Selected.Model.FullPath, dest);
                if (pull.IsSuccess)
                {
                    LastCopiedPath = dest;
                    Status = Localization.Loc.F("Saved to {0}", dest);
                }
                else Status = Localization.Loc.F("Could not save the file: {0}", pull.Error!);
            }
            finally { _io.Release(); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = Localization.Loc.F("Could not save the file: {0}", ex.Message);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void RevealCopied()
    {
        if (!Shell.OpenFolder(LastCopiedPath)) Shell.RevealFile(LastCopiedPath);
    }

    [RelayCommand]
    private void CheckAll() { foreach (var r in Roots) r.IsChecked = true; }

    [RelayCommand]
    private void ClearChecks() { foreach (var r in Roots) r.IsChecked = false; }

    private List<FsNode> CheckedTops()
    {
        var list = new List<FsNode>();
        void Walk(FsNode n)
        {
            if (!n.IsCheckable) return;
            // A fully checked folder is taken whole, so its checked children are never counted or
            // saved twice.
            if (n.IsChecked == true) { list.Add(n); return; }          // whole folder: do not descend
            // A false check state stops the walk. Only a partially checked folder (null) is
            // searched for its checked pieces.
            if (n.IsChecked == null) foreach (var c in n.Children) Walk(c);   // partial: test each piece
        }
        foreach (var r in Roots) Walk(r);
        return list;
    }

    internal void OnChecksChanged()
    {
        var picked = CheckedTops();
        if (picked.Count == 0) { CheckedText = Localization.Loc.Label("Nothing checked"); SaveCheckedCommand.NotifyCanExecuteChanged(); return; }

        var folders = picked.Count(t => t.IsDirectory);
        var files = picked.Where(t => !t.IsDirectory).ToList();
        long bytes = 0; int count = 0; bool fullyKnown = true;
        foreach (var t in picked)
        {
            if (!t.IsDirectory) { count++; bytes += Math.Max(0, t.Model.SizeBytes); continue; }
            // Once totals exist, a folder missing from them holds no files and adds nothing. The
            // size counts as unknown only while no totals exist at all.
            if (_folderTotals?.TryGetValue(t.Model.FullPath.TrimEnd('/'), out var f) == true) { count += f.Files; bytes += f.Bytes; }
            else if (_folderTotals is null) fullyKnown = false;
        }
        if (!fullyKnown)
            CheckedText = Localization.Loc.F("{0:N0} folders and {1:N0} files checked · calculating the total size…", folders, files.Count);
        else
            CheckedText = Localization.Loc.F("{0:N0} files · {1} ({2:N0} folders, {3:N0} single files checked)",
                count, BytesToTextConverter.Format(bytes), folders, picked.Count - folders);
        SaveCheckedCommand.NotifyCanExecuteChanged();
    }

    private bool CanSaveChecked => _session is not null && !IsBusy && !IsSaving && Roots.Any(r => r.IsChecked != false);

    [RelayCommand(CanExecute = nameof(CanSaveChecked))]
    private async Task SaveCheckedAsync()
    {
        if (_session is null) return;
        // The session is captured so a close or device change during the save cannot swap the
        // object the loop pulls from. CloseAsync also cancels the save.
        var session = _session;              // saving works on this session's handles even if the tree closes
        IsBusy = true;
        List<FileSystemNode> plan;
        try
        {
            Status = Localization.Loc.T("Preparing the list of files…");
            plan = await PlanAsync(CheckedTops());
        }
        finally { IsBusy = false; }
        if (plan.Count == 0) { Status = Localization.Loc.T("The checked folders hold no files."); return; }

        long total = plan.Sum(f => Math.Max(0, f.SizeBytes));
        var destRoot = Shell.PickFolder(
            Localization.Loc.F("Choose where to save {0:N0} files ({1})", plan.Count, BytesToTextConverter.Format(total)), DefaultSaveRoot());
        if (destRoot is null) return;

        // Named after the device and the time, not just the folders, so two saves of the same
        // device never land in the same folder.
        var dest = Path.Combine(destRoot,
            $"{ScanViewModel.SafeName(session.Device.DisplayName)} {DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture)}");
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destRoot))!);
            // Keeps 64 MB free beyond the files themselves. For example, 2 GB of files needs at
            // least 2 GB plus 64 MB available.
            if (drive.AvailableFreeSpace < total + 64L * 1024 * 1024)
            {
                await _dialogs.AlertAsync("Not enough free space", Localization.Loc.F("The files need {0}, but only {1} is free on {2}. Choose another drive or free up space.", BytesToTextConverter.Format(total), BytesToTextConverter.Format(drive.AvailableFreeSpace), Path.GetPathRoot(destRoot)), true);
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { /* cannot check: download anyway */ }

        _saveCts = new CancellationTokenSource();
        var ct = _saveCts.Token;
        IsSaving = true;
        int ok = 0, failed = 0;
        long done = 0;
        try
        {
            Directory.CreateDirectory(dest);
            // One file at a time: the connection serves one transfer at a time.
            foreach (var node in plan)
            {
                ct.ThrowIfCancellationRequested();
                var local = Path.Combine(dest, LocalRelative(node.FullPath));
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                SaveProgressText = Localization.Loc.F("{0:N0} of {1:N0} files · {2} of {3}",
                    ok + failed + 1, plan.Count, BytesToTextConverter.Format(done), BytesToTextConverter.Format(total));
                // This semaphore is shared with tree listing and the index walk, so expanding a
                // folder during a save waits its turn on the connection.
                await _io.WaitAsync(ct);
                try
                {
                    var pull = await session.PullFileAsync(node.FullPath, local, ct: ct);
                    // A reported success still counts as failed unless the local file actually
                    // exists.
                    if (pull.IsSuccess && File.Exists(local)) ok++; else failed++;
                }
                finally { _io.Release(); }
                // Failed files still advance the byte count, so the bar reaches 100% at the end of
                // the plan.
                done += Math.Max(0, node.SizeBytes);
                // When every size is zero or unknown, progress is measured by file count instead,
                // which also avoids dividing by zero.
                SaveProgress = total > 0 ? done * 100d / total : (ok + failed) * 100d / plan.Count;
            }
            LastCopiedPath = dest;
            Status = failed == 0
                ? Localization.Loc.F("Saved {0:N0} files to {1}", ok, dest)
                : Localization.Loc.F("Saved {0:N0} files to {1}; {2:N0} could not be read", ok, dest, failed);
        }
        catch (OperationCanceledException)
        {
            LastCopiedPath = dest;   // the files already saved are usable
            Status = Localization.Loc.F("Stopped. {0:N0} of {1:N0} files were saved to {2}.", ok, plan.Count, dest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be written stops the batch.
            Status = Localization.Loc.F("Saving stopped after {0:N0} files: {1}", ok, ex.Message);
        }
        finally
        {
            IsSaving = false; SaveProgress = 0; SaveProgressText = "";
            // The save source is cleared after disposal, so a later StopSaving press does nothing.
            _saveCts.Dispose(); _saveCts = null;
        }
    }

    [RelayCommand]
    private void StopSaving() => _saveCts?.Cancel();

    /// <summary>Every file that would be saved, reusing what the one indexing walk found.</summary>
    private async Task<List<FileSystemNode>> PlanAsync(List<FsNode> tops)
    {
        var plan = new List<FileSystemNode>();
        foreach (var top in tops)
        {
            if (!top.IsDirectory) { plan.Add(top.Model); continue; }
            var folder = top.Model.FullPath.TrimEnd('/');
            if (_filesByFolder is not null)
            {
                // The folder itself plus every subfolder, exactly like a fresh per-folder walk.
                foreach (var (path, files) in _filesByFolder)
                    if (path == folder || path.StartsWith(folder + "/", StringComparison.Ordinal))
                        plan.AddRange(files);
            }
            else
                plan.AddRange(await WalkAsync(top.Model.FullPath, CancellationToken.None));   // not indexed yet
        }
        return plan;
    }

    private string DefaultSaveRoot() => Path.Combine(_settings.OutputDirectory, "Copied");

    // "photo (2).jpg" rather than silently overwriting the file already saved there.
    private static string UniqueFile(string path)
    {
        var candidate = path;
        // Counts up from 2. With a.jpg and "a (2).jpg" already present, the result is "a (3).jpg".
        for (var n = 2; File.Exists(candidate); n++)
            candidate = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");
        return candidate;
    }

    // "/storage/emulated/0/DCIM/Camera/a.jpg" -> "Internal storage/DCIM/Camera/a.jpg". With more
    // than one root the path is prefixed with its root's name, so roots that share file names (two
    // DCIM folders) never land in the same place.
    private string LocalRelative(string devicePath)
    {
        var prefix = new List<string>();
        var local = devicePath.TrimStart('/');
        foreach (var (path, name) in _roots)
        {
            var root = path.TrimEnd('/');
            // Uses root + "/" for the same reason as in PlanAsync. A path under no root keeps its
            // full path, minus the leading slash.
            if (!devicePath.StartsWith(root + "/", StringComparison.Ordinal)) continue;
            local = devicePath[(root.Length + 1)..];
            // The root's display name is added only when there are several roots. A single root
            // maps straight onto the destination folder.
            if (_roots.Count > 1) prefix.Add(ScanViewModel.SafeName(name));
            break;                               // the first matching root wins
        }
        prefix.AddRange(local.Split('/', StringSplitOptions.RemoveEmptyEntries)
                             .Select(seg => seg is "." or ".." ? "_" : ScanViewModel.SafeName(seg)));
        return Path.Combine(prefix.ToArray());
    }

    private async Task CloseAsync()
    {
        _indexCts?.Cancel();
        // A running save stops at the next file, or during the pull if the session honours the
        // token.
        _saveCts?.Cancel();          // a closed session cannot answer
        _folderTotals = null;
        _filesByFolder = null;
        Roots.Clear();
        _roots = [];                 // a new device has its own storage
        IsOpen = false;
        CheckedText = Localization.Loc.Label("Nothing checked");
        // The session is disposed last, after the tree and the indexes have been cleared.
        if (_session != null) { await _session.DisposeAsync(); _session = null; }
    }

    internal Task<IReadOnlyList<FileSystemNode>> ListAsync(string path) => ListAsync(path, CancellationToken.None, quiet: false);

    // Quiet errors for the scan: a folder an app owns shows up as a red message that looks like
    // a failure of this app. The ones the user is expanding still say why they are empty.
    private async Task<IReadOnlyList<FileSystemNode>> ListAsync(string path, CancellationToken ct, bool quiet)
    {
        var session = _session;
        if (session is null) return [];
        // The cancellation token lets a cancelled index walk stop waiting for a slot behind a long
        // pull.
        await _io.WaitAsync(ct);                 // one outstanding request per connection (MTP and AFC)
        try
        {
            var result = await session.ListDirectoryAsync(path, ct);
            // Only non-quiet listings report errors, so the status line names the folder the user
            // opened.
            if (result.IsFailure && !quiet) Status = path + ": " + result.Error;
            return result.IsSuccess ? result.Value! : Array.Empty<FileSystemNode>();
        }
        finally { _io.Release(); }
    }
}
