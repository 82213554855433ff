/*
 * Drives the results screen of the recovery flow. It filters the item view by category tab, tree
 * folder, state or quality filter, search text and the duplicate flag. It builds a folder tree
 * from "category/kind" group keys and works out tri-state check marks for tabs, folders, date
 * groups and conversation threads. Navigation runs through SelectNode, which calls MarkCurrent,
 * then RefreshView, then RebuildGrid; RebuildGrid lays out tiles, date-grouped grid rows or
 * conversation threads for the current layout. Every bulk selection change sets
 * _suppressSelectionUpdates around its loop and then calls UpdateSelection once, while single
 * IsSelected changes reach UpdateSelection through OnItemPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Dialogs;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.App.Services;

namespace GalteNia.App.ViewModels;

public sealed partial class RecoverViewModel : ObservableObject
{
    void OnResultsRequested(ResultsRequest req)
    {
        // Requests are ignored while recovery runs, so the step cannot change under an active
        // copy.
        if (Step == RecoverStep.Recovering) return;
        // Only the Destination and Completed steps are redirected: to Results when there are
        // items, otherwise back to source selection.
        if (Step == RecoverStep.Destination || Step == RecoverStep.Completed)
            Step = _all.Count > 0 ? RecoverStep.Results : RecoverStep.SelectSources;
        // Focuses the root whose category matches the request, falling back to the first root,
        // which after BuildTree is the "All items" node.
        SelectNode(FolderRoots.FirstOrDefault(n => n.Category == req.Focus) ?? FolderRoots.FirstOrDefault()!);
        if (req.Preselect is { } set)
        {
            // Raising UpdateSelection for each item would repeat the work; it runs once after the
            // loop instead.
            _suppressSelectionUpdates = true;
            foreach (var item in _all)
                item.IsSelected = set.Contains(item.Category);
            _suppressSelectionUpdates = false;
            UpdateSelection();
        }
    }

    /// <summary>
    /// Predicate for ItemsView: an item is shown only if it passes the tab, folder, state, search
    /// and duplicate checks in that order.
    /// </summary>
    bool Filter(object o)
    {
        if (o is not ArtifactItem a) return false;
        if (SelectedTab?.Type is { } tabType && a.Category != tabType) return false;
        // Only kind-level folders, whose keys contain '/', narrow the list here, because category
        // roots are already covered by the tab check. Key "Photos/JPEG" keeps "Photos/JPEG" and
        // "Photos/JPEG/x" but not "Photos/JPEGX". Items with no cached group key pass.
        if (SelectedFolder is { } folder && folder.Key.Contains('/', StringComparison.Ordinal)
            && _groupKey.TryGetValue(a, out var key)
            && key != folder.Key && !key.StartsWith(folder.Key + "/", StringComparison.Ordinal))
            return false;
        switch (StateFilter)
        {
            case StateFilter.DeletedOnly: if (!a.Model.WasDeleted) return false; break;
            case StateFilter.ExistingOnly: if (a.Model.WasDeleted) return false; break;
            default:
                // The remaining filters compare quality; any filter value without a mapping is
                // compared against Unknown.
                if (StateFilter != StateFilter.All &&
                    a.Quality != StateFilter switch
                    {
                        StateFilter.Verified => ArtifactQuality.Verified,
                        StateFilter.Reconstructed => ArtifactQuality.Reconstructed,
                        StateFilter.Partial => ArtifactQuality.Partial,
                        StateFilter.Damaged => ArtifactQuality.Damaged,
                        _ => ArtifactQuality.Unknown
                    }) return false;
                break;
        }
        if (SearchText.Length > 0 && !a.Matches(SearchText)) return false;
        if (HideDuplicates && a.IsDuplicate) return false;
        return true;
    }

    public void SelectNode(FolderNode? node)
    {
        // Writes the field and raises the change by hand, then drives the tab, markers and view
        // from the new node.
        _selectedFolder = node;
        OnPropertyChanged(nameof(SelectedFolder));
        // The tab must be set before MarkCurrent, because CurrentCategoryNode reads SelectedTab. A
        // null node or the All node (Category null) picks a tab whose Type is null, otherwise the
        // first tab.
        SelectedTab = CategoryTabs.FirstOrDefault(t => t.Type == node?.Category) ?? CategoryTabs[0];
        MarkCurrent();
        RefreshView();
    }

    [RelayCommand]
    void ShowNode(FolderNode node) => SelectNode(node);

    /// <summary>
    /// A tab without a type resolves to the first root rather than to a category node.
    /// </summary>
    public FolderNode? CurrentCategoryNode =>
        SelectedTab?.Type is { } type
            ? FolderRoots.FirstOrDefault(n => n.IsCategory && n.Category == type)
            : FolderRoots.FirstOrDefault();

    public IReadOnlyList<FolderNode> CurrentKinds =>
        CurrentCategoryNode is { IsCategory: true } node ? node.Children.ToList() : new List<FolderNode>();

    public string KindsTitle =>
        (IsRecordCategory ? Loc.Label("Apps") : Loc.Label("File Types")).ToUpper(CultureInfo.CurrentCulture);

    public string ResultsHeading =>
        (ResultDeviceName.Length > 0 ? Loc.F("Results · {0}", ResultDeviceName) : Loc.Label("Results"))
            .ToUpper(CultureInfo.CurrentCulture);

    /// <summary>
    /// Marks the root that matches the current category, and the child that is the selected folder,
    /// by reference. It looks only one level below the roots. It then notifies the properties
    /// derived from the tab.
    /// </summary>
    void MarkCurrent()
    {
        var category = CurrentCategoryNode;
        foreach (var root in FolderRoots)
        {
            root.IsCurrent = ReferenceEquals(root, category);
            foreach (var kind in root.Children)
                kind.IsCurrent = ReferenceEquals(kind, SelectedFolder);
        }
        OnPropertyChanged(nameof(CurrentCategoryNode));
        OnPropertyChanged(nameof(CurrentKinds));
        OnPropertyChanged(nameof(KindsTitle));
    }

    public string ResultDeviceName => _state.LastResult?.DeviceName ?? "";

    public string ResultSourceText
    {
        get
        {
            if (_state.LastResult is not { } result) return "";
            // Gives "Device · Mode", or only the mode name when the device name is blank.
            return !string.IsNullOrWhiteSpace(result.DeviceName)
                ? result.DeviceName + " · " + ScanViewModel.ModeName(result.Mode)
                : ScanViewModel.ModeName(result.Mode);
        }
    }

    [RelayCommand]
    void ClearFolder() => SelectNode(FolderRoots.FirstOrDefault());

    [RelayCommand]
    void ToggleTree() => ShowTree = !ShowTree;

    [RelayCommand]
    async Task OpenAttachmentAsync()
    {
        if (Selected is not { } item) return;
        // A pending attachment is first copied into the preview folder. Either a copy error or a
        // path that is still null after the copy stops with an alert, and the second alert prefers
        // the item's own "Attachment status" text.
        if (item.HasPendingAttachment)
        {
            var error = await CopyFromSourceAsync([item], PreviewFolder.Value, CancellationToken.None, false);
            if (error != null)
            {
                await _dialogs.AlertAsync("Could not open the attachment", error, true);
                return;
            }
            if (item.AttachmentPath == null)
            {
                await _dialogs.AlertAsync("Could not open the attachment",
                    item.Model.Metadata.GetValueOrDefault("Attachment status") ?? Loc.T("The attachment could not be copied."),
                    true);
                return;
            }
        }
        Shell.OpenFile(item.AttachmentPath);
    }

    /// <summary>
    /// Builds "category label/kind". Files use their type text; other records use the source app
    /// and fall back to the type text.
    /// </summary>
    internal static string GroupKey(ArtifactItem item)
    {
        var category = Clean(ArtifactTypeToLabelConverter.Label(item.Category));
        var kind = item.IsFile ? item.TypeText : item.Model.SourceApp ?? item.TypeText;
        return category + "/" + Clean(kind);
    }

    /// <summary>
    /// Swaps '/' for a look-alike division slash so a label cannot add a tree level. For example,
    /// "A/B" becomes one segment, "A∕B".
    /// </summary>
    static string Clean(string s) => s.Replace("/", "∕", StringComparison.Ordinal).Trim();

    void BuildTree()
    {
        FolderRoots.Clear();
        var allNode = new FolderNode { Name = Loc.Label("All items"), Key = AllKey, Category = null, Toggle = ToggleFolder };
        FolderRoots.Add(allNode);
        var nodes = new Dictionary<string, FolderNode>(StringComparer.Ordinal);
        // This order sets the order in which nodes are inserted: category order first, then type
        // text ignoring case.
        var ordered = _all
            .OrderBy(i => ResultCategories.Order(i.Category))
            .ThenBy(i => i.TypeText, StringComparer.OrdinalIgnoreCase);
        foreach (var item in ordered)
        {
            var parts = (_groupKey.GetValueOrDefault(item) ?? GroupKey(item)).Split('/');
            FolderNode? parent = null;
            for (var depth = 0; depth < parts.Length; depth++)
            {
                // Builds the key for this depth. For "Photos/JPEG", depth 0 gives "Photos" and
                // depth 1 gives "Photos/JPEG", so nodes are shared across items.
                var key = string.Join("/", parts.Take(depth + 1));
                if (!nodes.TryGetValue(key, out var node))
                {
                    node = new FolderNode
                    {
                        Name = parts[depth],
                        Key = key,
                        Category = item.Category,
                        IsCategory = depth == 0,
                        Toggle = ToggleFolder
                    };
                    nodes[key] = node;
                    (parent?.Children ?? FolderRoots).Add(node);
                }
                // Each ancestor counts the item. Non-file items add to UnknownSize because they
                // have no byte size.
                node.Count++;
                if (item.IsFile) node.Bytes += item.SizeBytes;
                else node.UnknownSize++;
                parent = node;
            }
        }
        // The All node takes its totals straight from _all, since it is never reached by the key
        // walk.
        allNode.Count = _all.Count;
        allNode.Bytes = _all.Where(i => i.IsFile).Sum(i => i.SizeBytes);
        foreach (var root in FolderRoots)
            root.IsExpanded = false;
        // Check states are recomputed after rebuilding, because the new nodes start without them.
        RefreshChecks();
    }

    void ToggleFolder(FolderNode node, bool on)
    {
        _suppressSelectionUpdates = true;
        foreach (var item in _all)
        {
            // The All node matches every item. Other nodes match their exact key or keys below it
            // with a '/' boundary. Items with no cached group key are touched only by All.
            if (node.Key == AllKey
                || _groupKey.TryGetValue(item, out var key)
                   && (key == node.Key || key.StartsWith(node.Key + "/", StringComparison.Ordinal)))
                item.IsSelected = on;
        }
        _suppressSelectionUpdates = false;
        UpdateSelection();
    }

    void ToggleCategory(CategoryTab tab, bool on)
    {
        _suppressSelectionUpdates = true;
        foreach (var item in _all)
        {
            // A tab with no type applies to every item.
            if (tab.Type is { } type && item.Category != type) continue;
            item.IsSelected = on;
        }
        _suppressSelectionUpdates = false;
        UpdateSelection();
    }

    void RefreshChecks()
    {
        // Builds per-key and per-category (selected, total) counts in one pass, then hands them to
        // the tabs and nodes.
        var byKey = new Dictionary<string, (int On, int Total)>(StringComparer.Ordinal);
        var byCategory = new Dictionary<ArtifactType, (int On, int Total)>();
        var allOn = 0;

        foreach (var item in _all)
        {
            var counts = byCategory.GetValueOrDefault(item.Category);
            byCategory[item.Category] = (counts.On + (item.IsSelected ? 1 : 0), counts.Total + 1);
            if (item.IsSelected) allOn++;

            var key = _groupKey.GetValueOrDefault(item) ?? GroupKey(item);
            var slash = key.IndexOf('/');
            // Counts every prefix of the key. For "Photos/JPEG", the slash at index 6 gives
            // "Photos", then no further slash gives the whole key, and the loop stops.
            while (true)
            {
                var prefix = slash < 0 ? key : key[..slash];
                var prefixCounts = byKey.GetValueOrDefault(prefix);
                byKey[prefix] = (prefixCounts.On + (item.IsSelected ? 1 : 0), prefixCounts.Total + 1);
                if (slash < 0) break;
                slash = key.IndexOf('/', slash + 1);
            }
        }

        foreach (var tab in CategoryTabs)
            tab.CheckState = tab.Type is { } type
                ? TriState(byCategory.GetValueOrDefault(type))
                : TriState((allOn, _all.Count));

        Walk(FolderRoots);
        // Date groups and threads recompute their own check state from their items.
        foreach (var group in _dateGroups)
            group.Refresh();
        foreach (var thread in Conversations)
            thread.Refresh();

        void Walk(IEnumerable<FolderNode> nodes)
        {
            foreach (var node in nodes)
            {
                // The All node uses the overall totals; every other node looks up its own key, and
                // a missing key gives (0, 0).
                node.CheckState = node.Key == AllKey
                    ? TriState((allOn, _all.Count))
                    : TriState(byKey.GetValueOrDefault(node.Key));
                Walk(node.Children);
            }
        }
    }

    public IReadOnlyList<CategorySupport> AgentRecoverable =>
        Unavailable.Where(c => c.Hint == RecoverHint.Agent).ToList();

    /// <summary>
    /// Needs a device to rescan, as well as at least one category hinted for the agent.
    /// </summary>
    public bool HasAgentRecoverable => _recoverDevice != null && AgentRecoverable.Count > 0;

    public string AgentRecoverableText =>
        Loc.F("{0}: via MRP-Agent", string.Join(", ", AgentRecoverable.Select(c => c.Title)));

    public bool ChatsNeedKey =>
        _recoverDevice != null && Unavailable.Any(c => c.Hint == RecoverHint.WhatsAppKey);

    public IReadOnlyList<CategorySupport> OnlyUnavailable =>
        Unavailable.Where(c => c.Hint == RecoverHint.None).ToList();

    [RelayCommand]
    void RecoverWithAgent()
    {
        if (_recoverDevice is { } device)
            _state.StartGuidedScan(device, AgentRecoverable.Select(c => c.Type).ToList(), true, false);
    }

    [RelayCommand]
    void RecoverChatsWithKey()
    {
        if (_recoverDevice is { } device)
            _state.StartGuidedScan(device, new[] { ArtifactType.WhatsApp }, false, true);
    }

    public bool CanThumbnails => !IsRecordCategory;

    public bool CanConversation => SelectedTab?.Type is ArtifactType.Messages or ArtifactType.WhatsApp;

    /// <summary>
    /// Grid excludes record-style types, and Conversation allows only Messages and WhatsApp. Every
    /// other layout accepts any type, including no type.
    /// </summary>
    static bool Allowed(ResultsLayout layout, ArtifactType? type) => layout switch
    {
        ResultsLayout.Grid => type is not (ArtifactType.Messages or ArtifactType.Contacts
            or ArtifactType.CallLogs or ArtifactType.WhatsApp),
        ResultsLayout.Conversation => type is ArtifactType.Messages or ArtifactType.WhatsApp,
        _ => true
    };

    [RelayCommand]
    void PreviewBubble(ConversationBubble? bubble)
    {
        if (bubble != null)
            Selected = bubble.Item;
    }

    static string ConversationKey(ArtifactItem a)
    {
        // Takes the first non-empty value of Conversation, From or To, then falls back to a
        // localized label.
        if (a.Model.Metadata.GetValueOrDefault("Conversation") is { Length: > 0 } conversation) return conversation;
        if (a.Model.Metadata.GetValueOrDefault("From") is { Length: > 0 } from) return from;
        if (a.Model.Metadata.GetValueOrDefault("To") is { Length: > 0 } to) return to;
        return Loc.Label("Unknown conversation");
    }

    void BuildConversations(IReadOnlyList<ArtifactItem> visible)
    {
        // Remembers the open thread by (App, Title) so it can be reselected after the threads are
        // rebuilt.
        var keep = SelectedConversation is { } current ? (current.App, current.Title) : default;
        Conversations.Clear();
        // Within a thread, untimestamped items sort last. Threads are ordered by their last item's
        // time, newest first, so a thread whose last item has no timestamp uses MinValue and goes
        // to the end.
        var threads = visible
            .GroupBy(i => (App: i.Model.SourceApp ?? Loc.Label("Messages"), Title: ConversationKey(i)))
            .Select(g => (g.Key, Items: g.OrderBy(i => i.Timestamp ?? DateTimeOffset.MaxValue).ToList()))
            .OrderByDescending(t => t.Items.LastOrDefault()?.Timestamp ?? DateTimeOffset.MinValue);
        foreach (var (key, items) in threads)
            Conversations.Add(new ConversationThread(key.App, key.Title, items) { Toggle = ToggleItems });
        SelectedConversation = Conversations.FirstOrDefault(c => c.App == keep.App && c.Title == keep.Title)
            ?? Conversations.FirstOrDefault();
    }

    void RefreshView()
    {
        // The count and the selection check need the refreshed view, so Refresh must come first.
        ItemsView.Refresh();
        VisibleCount = ItemsView.Cast<object>().Count();
        // A selection the filter would now hide is dropped, and the first visible item takes its
        // place.
        if (Selected != null && !Filter(Selected))
            Selected = null;
        Selected ??= ItemsView.Cast<ArtifactItem>().FirstOrDefault();
        RebuildGrid();
    }

    void RebuildGrid()
    {
        // Both collections are cleared before branching so no layout keeps rows or groups from the
        // previous one.
        GridRows.Clear();
        _dateGroups.Clear();
        if (Layout == ResultsLayout.Conversation)
        {
            BuildConversations(ItemsView.Cast<ArtifactItem>().ToList());
            return;
        }
        if (Layout == ResultsLayout.Tiles)
        {
            // Splits items into rows of at least one column; for example, 7 items at 3 columns
            // give rows of 3, 3 and 1.
            foreach (var chunk in ItemsView.Cast<ArtifactItem>().Chunk(Math.Max(1, TileColumns)))
                GridRows.Add(new ArtifactTileRow(chunk.ToList()));
            return;
        }
        // Layouts other than Conversation, Tiles and Grid get no rows.
        if (Layout != ResultsLayout.Grid) return;

        var columns = Math.Max(1, GridColumns);
        // Groups by local calendar day in view order. All untimestamped items share one "No Date"
        // group, and each day heads its own chunked rows.
        foreach (var day in ItemsView.Cast<ArtifactItem>().ToList().GroupBy(i => i.Timestamp?.LocalDateTime.Date))
        {
            var items = day.ToList();
            var title = day.Key is { } date
                ? date.ToString("dddd, d MMMM yyyy", CultureInfo.CurrentCulture)
                : Loc.Label("No Date");
            var group = new ArtifactDateGroup(title, items) { Toggle = ToggleItems };
            _dateGroups.Add(group);
            GridRows.Add(group);
            foreach (var chunk in items.Chunk(columns))
                GridRows.Add(new ArtifactRow(chunk.ToList()));
        }
    }

    void ToggleItems(IReadOnlyList<ArtifactItem> items, bool on)
    {
        _suppressSelectionUpdates = true;
        foreach (var item in items)
            item.IsSelected = on;
        _suppressSelectionUpdates = false;
        UpdateSelection();
    }

    void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes outside a bulk loop trigger UpdateSelection here.
        if (e.PropertyName == nameof(ArtifactItem.IsSelected) && !_suppressSelectionUpdates)
            UpdateSelection();
    }
}
