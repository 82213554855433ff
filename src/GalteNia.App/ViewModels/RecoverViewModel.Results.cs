using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Extraction.Archive;
using GalteNia.Licensing;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// The Recover step.
/// After a scan this page is both where the result is examined and where the
/// recovery is carried out.
///
/// Belongings are shown by KIND — photos, contacts, call history — not by
/// the store they were stored in, because nobody recovers databases and
/// dictionaries; people recover those things. Every entry still remembers
/// the store it came from, which is what makes it possible to put it back
/// faithfully.
/// Applications sit alongside: `WhatsApp/Messages/msgstore.db` is listed
/// under Applications → WhatsApp, out of the way of the belongings people
/// actually look for. For a full-system recovery the application stores are
/// where most of the valuable data is, so they shape the view; they do not
/// drive it.
/// The whole list can be handed to Windows for its exact count and picture
/// preview.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject, IPageBack
{
    /// <summary>
    /// A value converter's message is two or three short phrases; wrapping cannot
    /// break a phrase up if its own break is removed. NBSP is the usual answer
    /// everywhere, but the failure mode here is a silent one — the attachment
    /// message had every space as a hard stop, so the column was as wide as the
    /// whole error. This cannot regress on a future retranslation: a replacement
    /// space in another language still holds.
    /// </summary>
    internal static string KeepPartsTogether(string text) =>
        string.Join(" · ", text.Split(" · ").Select(part => part.Replace(' ', '\u00A0')));

    public string ResultTitle => _state.LastResult is { Cancelled: true }
        ? Loc.Label("Scan Stopped — Partial Results")
        : Loc.Label("Scan Completed");

    /// <summary>
    /// This counts everything loaded, not what the filters currently show.
    /// </summary>
    public int TotalCount => _all.Count;

    public string DestinationRoot => SafeRoot(DestinationPath) ?? "—";

    /// <summary>
    /// SizeBytes is a long, so the sum of a large queue cannot wrap around.
    /// </summary>
    public string TotalSizeText => BytesToTextConverter.Format(
        _queue.Sum(q => q.SizeBytes));

    public void Load()
    {
        _backupPasswords.Clear();
        // The previous result's preview, thumbnails and backup passwords are dropped before the
        // new list is built.
        CancelPreview();
        ResetThumbs();
        var r = _state.LastResult;
        Selected = null;
        Items.Clear();

        // Numbering starts at 1; with no result the list is empty.
        _all = r?.Artifacts.Select((a, i) => new ArtifactItem(a, i + 1)).ToList() ?? [];
        foreach (var item in _all)
        {
            item.PropertyChanged += OnItemPropertyChanged;
            Items.Add(item);
        }

        DeviceChips.Clear();
        _deviceFilter = null;
        // Entries with no device feed "All phones" but no chip of their own. With 3 from one
        // phone, 2 from another and 1 unknown, the chips read 6, 3 and 2.
        var byDevice = _all.Where(i => !string.IsNullOrEmpty(i.SourceDevice))
                           .GroupBy(i => i.SourceDevice!).ToList();
        // A single phone gets no chips at all.
        if (byDevice.Count > 1)
        {
            DeviceChips.Add(new DeviceChip
            {
                Device = null, Name = Loc.Label("All phones"),
                Count = _all.Count, IsSelected = true
            });
            foreach (var g in byDevice.OrderByDescending(g => g.Count())
                                      .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                DeviceChips.Add(new DeviceChip { Device = g.Key, Name = g.Key, Count = g.Count() });
        }
        OnPropertyChanged(nameof(HasMultipleDevices));
        OnPropertyChanged(nameof(ViewingDeviceText));

        // Keys are worked out once per load; Filter, BuildTree and ToggleFolder read these maps.
        // Entries that are not application data have no entry in _appKey.
        _groupKey.Clear();
        foreach (var i in _all) _groupKey[i] = GroupKey(i);
        _appKey.Clear();
        foreach (var i in _all)
        {
            var k = AppKey(i);
            if (k != null) _appKey[i] = k;
        }
        RebuildCategoriesAndTree();
        // The tree has to exist before the first root can be selected and marked current.
        _selectedFolder = FolderRoots.FirstOrDefault(); OnPropertyChanged(nameof(SelectedFolder));
        SelectedTab = CategoryTabs[0];
        MarkCurrent();
        OnPropertyChanged(nameof(ResultDeviceName));
        OnPropertyChanged(nameof(ResultsHeading));
        OnPropertyChanged(nameof(ResultSourceText));

        // The live record of the phone behind this result, so the capability
        // matrix can say why a category has nothing. It is the SAME device the
        // scan actually ran against — taken from the result, not guessed from
        // the last one connected.
        var from = r?.DeviceId == null ? null : _store.Find(r.DeviceId)?.Model;
        _recoverDevice = from;
        // Note this is level:Unavailable only — a REAL extractor that found one entry and
        // rejected the rest (HeicUnsupported: 10 000 candidates, one usable) must NOT
        // offer "Recover these as well" for them, because the whole point of the
        // diagnostic is that those ten thousand are NOT recoverable.
        Unavailable = from is null ? [] : CapabilityMatrix.For(from)
            .Where(c => ResultCategories.ShownIn(r!.Mode, c.Type)
                        && c.Level == SupportLevel.Unavailable
                        && !_all.Any(a => a.Category == c.Type))
            // What the whole-device agent unlocked cannot be recovered again — asking
            // is circular: tapping Recover opens the same "Backup Needed" screen
            // that already collected it.
            .Where(c => !(r!.AgentCollected && c.Hint == RecoverHint.Agent))
            // Only when this ISN'T WhatsApp at all. A non-WhatsApp iOS/Android backup does
            // not contain WhatsApp data, so offering a sudden WhatsApp-key recovery is
            // nonsense; within a real WhatsApp backup (the key is present) a missing chat
            // store is a genuine scan failure the original backup may still hold, so the
            // recovery stays on offer.
            .Where(c => c.Hint != RecoverHint.WhatsAppKey
                        || _all.Any(a => MentionsWhatsApp(a.Model.Title) || MentionsWhatsApp(a.Model.OriginalPath)))
            .ToList();
        // No result, or a result with nothing in it, sends the user back to Scan.
        Step = r is null || _all.Count == 0 ? RecoverStep.Empty : RecoverStep.Browse;
        RefreshView();
        UpdateSelection();
        OnPropertyChanged(nameof(HasResult));
        OnPropertyChanged(nameof(ResultSummary));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(TotalCount));
    }

    private void OnResultsRequested(ResultsRequest req)
    {
        // A recovery in progress keeps its step; the request is ignored entirely.
        if (Step == RecoverStep.Recovering) return;
        // Leaving Destination or Completed goes back to Review, or to Scan when there is nothing
        // to review.
        if (Step is RecoverStep.Destination or RecoverStep.Completed)
            Step = _all.Count > 0 ? RecoverStep.Browse : RecoverStep.Empty;
        SelectNode(FolderRoots.FirstOrDefault(n => n.Category == req.Focus)
            ?? FolderRoots.FirstOrDefault());
        // "Recover these as well" asks for one KIND regardless of where it was stored.
        if (req.Preselect is { } preselect)
        {
            // Every entry is set, so kinds outside the preselection end up unticked, not left as
            // they were.
            _suppressSelectionUpdates = true;
            foreach (var it in _all)
                it.IsSelected = preselect.Contains(it.Category);
            _suppressSelectionUpdates = false;
            UpdateSelection();
        }
    }

    private bool Filter(object o)
    {
        if (o is not ArtifactItem i) return false;
        if (DeviceFilter is not null && i.SourceDevice != DeviceFilter) return false;
        if (SelectedTab?.Type is { } t && i.Category != t) return false;
        // The tree narrows top to bottom — a kind may only be shown if it sits
        // under the selected branch; otherwise the headings and the number on
        // the Recover button lie to the user about what this particular action
        // will operate on. (Selection elsewhere is deliberately untouched: a
        // phone invents its paths, so the same artefact can appear under more
        // than one store.)
        if (SelectedFolder is { } sel && IsAppKey(sel.Key))
        {
            // Application branch: the app answers the question, the store tells
            // you what the data is.
            if (!_appKey.TryGetValue(i, out var ak)
                || (ak != sel.Key && !ak.StartsWith(sel.Key + "/", StringComparison.Ordinal)))
                return false;
        }
        else if (SelectedFolder is { } grp
                 && grp.Key.Contains('/', StringComparison.Ordinal)
                 && _groupKey.TryGetValue(i, out var g)
                 && g != grp.Key && !g.StartsWith(grp.Key + "/", StringComparison.Ordinal))
            return false;
        if (StateFilter == StateFilter.DeletedOnly)
        {
            // The device no longer holds it. The item was recovered from
            // somewhere else — unallocated space, or reconstructed from an
            // older revision — and putting it back is exactly what this is for.
            if (!i.Model.WasDeleted) return false;
        }
        else if (StateFilter == StateFilter.ExistingOnly)
        {
            if (i.Model.WasDeleted) return false;
        }
        // Quality: WHY each artefact is believed. Every point is an axis —
        // Verified is the integrity of the bytes, Reconstructed is where they
        // came from.
        else if (StateFilter != StateFilter.All)
        {
            // Any other state maps to Unknown, so it shows only artefacts of unknown quality.
            var want = StateFilter switch
            {
                StateFilter.Verified      => ArtifactQuality.Verified,
                StateFilter.Reconstructed => ArtifactQuality.Reconstructed,
                StateFilter.Partial       => ArtifactQuality.Partial,
                StateFilter.Damaged       => ArtifactQuality.Damaged,
                _                         => ArtifactQuality.Unverified,
            };
            if (i.Quality != want) return false;
        }
        // An empty search matches everything, so matching runs only once something is typed.
        if (SearchText.Length > 0 && !i.Matches(SearchText)) return false;
        // Hide duplicates only when there IS another copy — the same photo cached
        // in two app folders is what this hides. Every copy is a recovery point
        // (the Camera Roll original under AppDomainGroup-… AND the same bytes in
        // MediaDomain), so hiding the unique entry would make the filter remove the
        // one kind of artifact that cannot be recovered twice.
        if (HideDuplicates && i.IsDuplicate) return false;
        return true;
    }

    private static bool IsAppKey(string key) => key.StartsWith(AppsKey, StringComparison.Ordinal);

    public void SelectNode(FolderNode? node)
    {
        _selectedFolder = node;
        OnPropertyChanged(nameof(SelectedFolder));
        // Follow the folder — otherwise selecting WhatsApp leaves you on the
        // Photos tab looking at a folder that contains nothing you ever see.
        SelectedTab = CategoryTabs.FirstOrDefault(t => t.Type == node?.Category) ?? CategoryTabs[0];
        MarkCurrent();
        RefreshView();
        OnPropertyChanged(nameof(ShownTitle));
    }
    public string ShownTitle
    {
        get
        {
            if (SelectedFolder is not { } f || !IsAppKey(f.Key))
                return SelectedTab?.Label ?? "";
            if (f.Key == AppsKey) return f.Name;            // "Applications"
            // Keep the store path visible — the app alone says who, not where
            // from or what it is; WhatsApp has two unrelated stores.
            var parts = f.Key.Split('/').Skip(1).ToArray(); // app · [store…] · kind
            return string.Join(" · ", parts);
        }
    }

    [RelayCommand] private void ShowNode(FolderNode node) => SelectNode(node);
    public FolderNode? CurrentCategoryNode
    {
        get
        {
            // An application branch has no category node to highlight.
            if (SelectedFolder is { } f && IsAppKey(f.Key)) return null;
            // A tab without a type points at the first root, "All items".
            if (SelectedTab?.Type is not { } t) return FolderRoots.FirstOrDefault();
            return FolderRoots.FirstOrDefault(n => n.IsCategory && n.Category == t);
        }
    }
    public IReadOnlyList<FolderNode> CurrentKinds =>
        CurrentCategoryNode is { IsCategory: true } c ? c.Children.ToList() : [];
    /// <summary>
    /// Hand translators a title they can read: every heading is upper-cased once, here,
    /// rather than "WHATSAPP"/"FILE TYPES" being spelled upper
    /// case in every language file.
    /// </summary>
    public string KindsTitle => (IsRecordCategory ? Loc.Label("Apps") : Loc.Label("File Types"))
        .ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    public string ResultsHeading =>
        (ResultDeviceName.Length > 0 ? Loc.F("Results · {0}", ResultDeviceName) : Loc.Label("Results"))
        .ToUpper(System.Globalization.CultureInfo.CurrentCulture);

    private void MarkCurrent()
    {
        var cat = CurrentCategoryNode;
        void Walk(IEnumerable<FolderNode> nodes, bool root)
        {
            foreach (var n in nodes)
            {
                // Only top-level nodes can be current through the category; a nested node is
                // current only when it is itself the selected folder.
                n.IsCurrent = n == SelectedFolder || (root && n == cat);
                Walk(n.Children, false);
            }
        }
        Walk(FolderRoots, true);
        OnPropertyChanged(nameof(CurrentCategoryNode));
        OnPropertyChanged(nameof(CurrentKinds));
        OnPropertyChanged(nameof(KindsTitle));
    }

    /// <summary>
    /// A chosen phone's name takes precedence over the device the scan reports.
    /// </summary>
    public string ResultDeviceName => DeviceFilter ?? _state.LastResult?.DeviceName ?? "";

    /// <summary>"Apple iPhone · iOS backup" — reads as a single subtitle.</summary>
    public string ResultSourceText
    {
        get
        {
            var r = _state.LastResult;
            if (r is null) return "";
            return string.IsNullOrWhiteSpace(r.DeviceName)
                ? ScanViewModel.ModeName(r.Mode)
                : r.DeviceName + " · " + ScanViewModel.ModeName(r.Mode);
        }
    }

    [RelayCommand]
    private void ClearFolder() => SelectNode(FolderRoots.FirstOrDefault());
    [RelayCommand]
    private void ToggleTree() => ShowTree = !ShowTree;
    /// <summary>
    /// A thumbnail entry is a reference into an archive. What the user expects is
    /// the image, so materialise it first — and if it genuinely cannot be shown,
    /// say so instead of letting the OS raising an obscure "Parameter is incorrect."
    /// </summary>
    [RelayCommand]
    private async Task OpenAttachmentAsync()
    {
        if (Selected is not { } item) return;
        if (item.HasPendingAttachment)
        {
            // The original may be several backup levels down — the shallow copy
            // this reads first can ONLY fail here, which is what used to tell the
            // user the thumbnail could not be copied when it plainly could be.
            var failure = await CopyFromSourceAsync([item], PreviewFolder.Value, CancellationToken.None);
            if (failure != null) { await _dialogs.AlertAsync("Could not open the attachment", failure, true); return; }
            // The copy can report no failure and still produce no file; the entry's own attachment
            // status, if any, explains why.
            if (item.AttachmentPath is null)
            {
                await _dialogs.AlertAsync(
                    "Could not open the attachment",
                    item.Model.Metadata.GetValueOrDefault("Attachment status")
                        ?? Loc.T("The attachment could not be copied."),
                    true);
                return;
            }
        }
        Shell.OpenFile(item.AttachmentPath);
    }

    /// <summary>How an entry is grouped in the tree — its category, then what it is.</summary>
    internal static string GroupKey(ArtifactItem item) =>
        Clean(ArtifactTypeToLabelConverter.Label(item.Category)) + "/"
        + Clean(item.IsFile ? item.TypeText : (item.Model.SourceApp ?? item.TypeText));

    /// <summary>
    /// What an entry is CALLED in the tree — free text the device supplied.
    /// A "/" is an ordinary character there (a chat named "Work/Family" shipped in
    /// real Android data) and means nothing to a reader; worse, it merged two
    /// chats into one folder and blanked the chat name in result rows and export
    /// for everyone. Keys keep their own separator privately, so no lookup changes.
    /// </summary>
    private static string Clean(string s) =>
        s.Replace("/", "∕", StringComparison.Ordinal).Trim();

    /// <summary>
    /// Applications tab: the owning app, from where the entry came.
    /// Returns null for artefacts that are not an application's data.
    /// </summary>
    internal static string? AppKey(ArtifactItem item)
    {
        // AutoDetect entries never appear under Applications.
        if (item.Model.Type == ArtifactType.Unknown) return null;
        var app = item.Model.SourceApp;
        // A file an app author produced carries no app: WhatsApp's media sits at
        // AppDomain-group.net.whatsapp.WhatsApp/Message/Media/... and did not
        // turn up under Applications at all. Where it came from is still plain.
        if (string.IsNullOrWhiteSpace(app) && item.IsFile)
        {
            // The original path is preferred; the locator's path is used only when there is none.
            var path = item.Model.OriginalPath ?? item.Model.Locator?.Path;
            if (!string.IsNullOrEmpty(path))
                app = AppArchiveMap.Classify(path).App;
        }
        if (string.IsNullOrWhiteSpace(app)) return null;
        // A Unity project keeps package IDs; "com.netmarble.mherosgb" was showing
        // as the app name. The map knows the product name.
        if (app.Contains('.', StringComparison.Ordinal) && !app.Contains(' ', StringComparison.Ordinal))
            app = AppNames.Of(app) ?? app;
        // Three segments, AppsKey/app/kind. BuildTree groups by everything before the last "/",
        // and ShownTitle drops the first segment.
        return AppsKey + "/" + Clean(app) + "/" + Clean(ArtifactTypeToLabelConverter.Label(item.Category));
    }

    private void BuildTree(List<ArtifactItem> source)
    {
        FolderRoots.Clear();
        var all = new FolderNode { Name = Loc.Label("All items"), Key = AllKey, Category = null,
                                   Toggle = ToggleFolder };
        FolderRoots.Add(all);
        var nodes = new Dictionary<string, FolderNode>(StringComparer.Ordinal);
        // Nodes are appended in first-seen order, so this sort fixes the order of categories and
        // kinds in the tree.
        foreach (var item in source.OrderBy(i => ResultCategories.Order(i.Category))
                                   .ThenBy(i => i.TypeText, StringComparer.OrdinalIgnoreCase))
        {
            var key = _groupKey.GetValueOrDefault(item) ?? GroupKey(item);      // category, then kind
            var parts = key.Split('/');
            FolderNode? parent = null;
            // Every prefix of the key becomes a node and the item is added at each level, so a
            // category node counts everything in its kinds.
            for (var d = 0; d < parts.Length; d++)
            {
                var k = string.Join("/", parts.Take(d + 1));
                if (!nodes.TryGetValue(k, out var node))
                {
                    node = new FolderNode
                    {
                        Name = parts[d], Key = k, Category = item.Category,
                        IsCategory = d == 0,
                        Toggle = ToggleFolder
                    };
                    nodes[k] = node;
                    (parent?.Children ?? FolderRoots).Add(node);
                }
                node.Add(item);
                parent = node;
            }
        }
        // Bytes count files only; record entries add to Count and Deleted but not to size.
        all.Count = source.Count;
        all.Bytes = source.Where(i => i.IsFile).Sum(i => i.SizeBytes);
        foreach (var i in source)
            if (i.Model.WasDeleted) all.Deleted++;

        // Category roots start collapsed; the Applications root, added after this, is expanded on
        // purpose.
        foreach (var n in FolderRoots) n.IsExpanded = false;

        // A second way in: by application. Applications hold most of an iPhone's
        // recoverable databases, and they can live under several categories —
        // "Applications → Photos" was empty because Instagram's pictures are
        // categorised as Media. Archive replicas included.
        var inScope = new HashSet<ArtifactItem>(source);
        var appEntries = _appKey.Where(kv => inScope.Contains(kv.Key)).ToList();
        if (appEntries.Count > 0)
        {
            var appsRoot = new FolderNode
            {
                Name = Loc.Label("Applications"), Key = AppsKey, Category = null, Glyph = "\uE71D", IsSection = true,
                Toggle = ToggleFolder
            };
            // Dropping the last segment leaves AppsKey/app, so one node per app holds all its
            // kinds; apps are ordered by entry count, then by name.
            foreach (var appGroup in appEntries
                         .GroupBy(kv => kv.Value[..kv.Value.LastIndexOf('/')])
                         .OrderByDescending(g => g.Count())
                         .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var appNode = new FolderNode
                {
                    Name = appGroup.Key[(AppsKey.Length + 1)..], Key = appGroup.Key, Category = null, Glyph = "\uE74C",
                    Toggle = ToggleFolder
                };
                // Per KIND, within each app — without this every file an app ships
                // (fonts, bundled databases, plists) appeared loose directly under
                // it and Library lost its place. Kind, not store: this is about
                // what things are, and the store is recorded on each one.
                foreach (var k in appGroup.GroupBy(kv => kv.Key.Category)
                                          .OrderBy(c => ResultCategories.Order(c.Key)))
                {
                    var child = new FolderNode
                    {
                        Name = ArtifactTypeToLabelConverter.Label(k.Key),
                        Key = appGroup.Key + "/" + Clean(ArtifactTypeToLabelConverter.Label(k.Key)),
                        Category = k.Key,
                        IsAppPart = true,
                        Toggle = ToggleFolder
                    };
                    foreach (var kv in k) child.Add(kv.Key);
                    appNode.Children.Add(child);
                }
                // The app node and the Applications root take every entry of the group, so their
                // counts match the sum of their kinds.
                foreach (var kv in appGroup) appNode.Add(kv.Key);
                appsRoot.Children.Add(appNode);
                foreach (var kv in appGroup) appsRoot.Add(kv.Key);
            }
            appsRoot.IsExpanded = true;
            FolderRoots.Add(appsRoot);
        }
        // Check states are refreshed only once the whole tree, Applications included, is in place.
        RefreshChecks();
    }

    /// <summary>Selection always follows the TREE, whichever way it was changed.</summary>
    private void ToggleFolder(FolderNode node, bool on)
    {
        // Per-item selection updates are held back during the bulk change, and one UpdateSelection
        // runs afterwards.
        _suppressSelectionUpdates = true;
        foreach (var i in _all)
        {
            // "All items" toggles every entry. Otherwise an entry matches the node's own key or
            // any key beneath it, and entries with no app key are never reached from an
            // application branch.
            if (node.Key != AllKey)
            {
                var matches = IsAppKey(node.Key)
                    ? _appKey.TryGetValue(i, out var a) && (a == node.Key || a.StartsWith(node.Key + "/", StringComparison.Ordinal))
                    : _groupKey.TryGetValue(i, out var g) && (g == node.Key || g.StartsWith(node.Key + "/", StringComparison.Ordinal));
                if (!matches) continue;
            }
            // This reaches entries hidden by the device, tab, state or search filter as well as
            // the visible ones.
            i.IsSelected = on;
        }
        _suppressSelectionUpdates = false;
        UpdateSelection();
    }

    /// <summary>
    /// Ticking a category tab selects every entry in that category; each piece of
    /// data is routed at extraction time by what it is, not by which tab the user
    /// ticked.
    /// </summary>
    private void ToggleCategory(CategoryTab tab, bool on)
    {
        _suppressSelectionUpdates = true;
        foreach (var i in _all)
        {
            // A tab with no type selects every entry.
            if (tab.Type is { } t && i.Category != t) continue;
            i.IsSelected = on;
        }
        _suppressSelectionUpdates = false;
        UpdateSelection();
    }
}
