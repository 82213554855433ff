using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Core.Recovery;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

public sealed partial class RecoverViewModel : ObservableObject, IPageBack
{
    /// <summary>Family categories this device cannot recover online but MRP-Agent can.</summary>
    public IReadOnlyList<CategorySupport> AgentRecoverable =>
        Unavailable.Where(c => c.Hint is RecoverHint.Agent).ToList();

    /// <summary>True when Support should offer to run the MRP-Agent recovery instead.</summary>
    public bool HasAgentRecoverable => _recoverDevice is not null && AgentRecoverable.Count > 0;

    /// <summary>The MRP-Agent categories, for the Support wording.</summary>
    public string AgentRecoverableText =>
        Loc.F("{0}: via MRP-Agent", string.Join(", ", AgentRecoverable.Select(c => c.Title)));

    private static bool MentionsWhatsApp(string? s) =>
        s?.Contains("whatsapp", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>True when WhatsApp's own chat page points at a key this device or account can provide.</summary>
    public bool ChatsNeedKey => _recoverDevice is not null &&
        Unavailable.Any(c => c.Hint is RecoverHint.WhatsAppKey);

    /// <summary>Families this device cannot recover at all, for the tooltip.</summary>
    public IReadOnlyList<CategorySupport> OnlyUnavailable =>
        Unavailable.Where(c => c.Hint is RecoverHint.None).ToList();

    /// <summary>
    /// Runs the agent-backed search on the current device for whatever the family counts say the
    /// online path could not find.
    /// </summary>
    [RelayCommand]
    private void RecoverWithAgent()
    {
        // With no device there is nothing to scan. HasAgentRecoverable is already false in that
        // case.
        if (_recoverDevice is null) return;

        var kinds = AgentRecoverable.Select(c => c.Type).ToList();
        _state.StartGuidedScan(_recoverDevice, kinds, true, false);
    }

    /// <summary>Scans the current device again for its chats.</summary>
    [RelayCommand]
    private void RecoverChatsWithKey()
    {
        if (_recoverDevice is null) return;
        _state.StartGuidedScan(_recoverDevice, [ArtifactType.MessengerChat], false, true);
    }

    /// <summary>Thumbnails only make sense for files, not for records.</summary>
    public bool CanThumbnails => !IsRecordCategory;

    /// <summary>The conversation layout is offered for message categories only.</summary>
    public bool CanConversation => SelectedTab?.Type is ArtifactType.Message or ArtifactType.MessengerChat;

    /// <summary>Whether a layout can show the given category.</summary>
    private static bool Allowed(ResultsLayout layout, ArtifactType? type) => layout switch
    {
        ResultsLayout.Grid => type is not (ArtifactType.Message or ArtifactType.Contact or ArtifactType.CallLog or ArtifactType.MessengerChat),
        ResultsLayout.Conversation => type is ArtifactType.Message or ArtifactType.MessengerChat,
        _ => true,
    };

    /// <summary>Whether the preview can be opened in a larger window.</summary>
    public bool CanEnlarge => PreviewKind is PreviewKind.Image or PreviewKind.Text or PreviewKind.Document;

    private void CancelPreview()
    {
        _previewCts?.Cancel();
        _previewCts = null;
    }

    /// <summary>
    /// Shows the selected item in the preview panel. A file that is not copied yet is copied
    /// only after the panel has settled on it.
    /// </summary>
    private async Task ShowPreviewAsync(ArtifactItem? item, bool force)
    {
        CancelPreview();
        // The new source is stored before anything is awaited, so the next call's CancelPreview
        // cancels this run rather than an older one.
        var cts = _previewCts = new CancellationTokenSource();
        var ct = cts.Token;

        // Every preview field is cleared first so nothing from the previous item shows beside the
        // new one.
        PreviewImage = null;
        PreviewMedia = null;
        TextPreview = "";
        PreviewMessage = "";
        PreviewDocument = null;
        PreviewMediaInfo = "";
        PreviewNote = "";
        CanFetchPreview = false;
        HexDump = "";
        HexCaption = "";

        if (item is null)
        {
            PreviewKind = PreviewKind.None;
            return;
        }

        try
        {
            if (item.IsRecord)
            {
                // A row is text: its content, or its own metadata when it has no text.
                TextPreview = item.Model.TextContent ?? "";
                // A row with no text but with details still opens as text. Only a row with neither
                // gets the explanatory message.
                PreviewKind = TextPreview.Length > 0 || item.HasDetails ? PreviewKind.Text : PreviewKind.Message;
                if (PreviewKind is PreviewKind.Message)
                    PreviewMessage = Loc.T("This record has no text to show.");
            }
            else
            {
                if (item.IsNotCopied)
                {
                    // Force comes from the explicit Preview action and skips the blockers. Without
                    // it, a blocked file only shows the reason and a fetch button.
                    if (!force && PreviewBlocker(item) is { } blocker)
                    {
                        ShowPreviewMessage(blocker, fetch: true, item);
                        return;
                    }

                    // The copy out of the images is foreground work: announce it instead of looking dead.
                    PreviewKind = PreviewKind.Loading;
                    PreviewMessage = Loc.T("Opening the preview…");
                    // Click = now, no wait. Arrow navigation keeps the panel settle so
                    // skipping items does not copy each one that passes.
                    if (!force) await Task.Delay(PreviewSettle, ct);

                    // Foreground: the preview is max priority and waits ahead of background backup reads.
                    var outcome = await CopyFromSourceAsync([item], PreviewFolder.Value, ct, quiet: true);
                    // If the selection moved on during the copy, stop here so this item never
                    // overwrites the newer preview.
                    ct.ThrowIfCancellationRequested();
                    // A non-null outcome is a failure reason. A copy that returns nothing but
                    // still leaves no file counts as a failure too.
                    if (outcome is not null || !item.HasFile)
                    {
                        // No copy means these exact bytes could not be read: the panel
                        // says so instead of sitting on "Opening the preview" forever.
                        Serilog.Log.Warning("Preview copy of {Item} failed: {Reason}",
                            item.Name, outcome ?? item.Model.Metadata.GetValueOrDefault("Copy failed") ?? "no data came back");
                        ShowPreviewMessage(
                            Loc.T("This file could not be copied. Keep the phone connected and try again."),
                            fetch: true, item);
                        return;
                    }
                }

                await RenderFileAsync(item, ct);
            }
            // The hex dump is read only while tab 2 is showing, so other tabs do not pay for it.
            if (PreviewTab == 2) await LoadHexAsync(item, ct);
        }
        catch (OperationCanceledException)
        {
            // Selection moved on; the newer preview owns the panel.
        }
    }

    /// <summary>Why this file cannot be previewed yet; null = it can be tried.</summary>
    private string? PreviewBlocker(ArtifactItem item)
    {
        var m = item.Model;
        // Encrypted file: say so instead of offering a preview of bytes that will not decode.
        if (m.Metadata.TryGetValue("Encryption", out var enc))
            return Loc.F("Encrypted ({0}). No preview.", enc);

        if (m.Metadata.ContainsKey("Copy failed"))
            return Loc.T("This file could not be copied. Keep the phone connected and try again.");

        // Encrypted BACKUP archive: reading it needs the password - ask here, in the
        // panel, instead of silently showing nothing.
        if (m.Locator is { Kind: ContentLocatorKind.ArchiveEntry, EntryEncrypted: true } loc
            && loc.EntryKey is null && !_backupPasswords.ContainsKey(loc.Path))
            return Loc.T("Backup password needed to preview.");

        if (PreviewKinds.Of(item.Extension) is FileKind.Other)
            return Loc.F("No preview for {0} files.", item.TypeText);

        // Files over the auto-preview limit are copied only on an explicit click.
        if (item.SizeBytes > AutoPreviewMaxBytes)
            return Loc.F("This file is {0}. Click Preview to open it.", BytesToTextConverter.Format(item.SizeBytes));

        return null;
    }

    /// <summary>Shows an explanation instead of content, with an action when there is one.</summary>
    private void ShowPreviewMessage(string message, bool fetch, ArtifactItem item)
    {
        PreviewKind = PreviewKind.Message;
        PreviewMessage = message;
        // The fetch button is offered only while the file is still not copied. Once it is copied,
        // fetching again would change nothing.
        CanFetchPreview = fetch && item.IsNotCopied;
        FetchPreviewText = item.SizeBytes > 0
            ? Loc.F("Preview ({0})", BytesToTextConverter.Format(item.SizeBytes))
            : Loc.Label("Preview");
    }

    /// <summary>Renders an already-copied file. Decoding runs off the UI thread.</summary>
    private async Task RenderFileAsync(ArtifactItem item, CancellationToken ct)
    {
        // A repaired copy supersedes the raw file as the preview's content.
        var repairedPath = item.Model.Metadata.GetValueOrDefault("Repaired copy");
        // The repaired copy is used only while it still exists on disk. Otherwise the raw output
        // is shown.
        var path = repairedPath is not null && File.Exists(repairedPath) ? repairedPath : item.Model.OutputPath;
        switch (PreviewKinds.Of(item.Extension))
        {
            case FileKind.Image:
                PreviewKind = PreviewKind.Loading;
                PreviewMessage = Loc.T("Opening the image…");
                var image = await Task.Run(() => DecodeImage(path, 1600), ct);
                ct.ThrowIfCancellationRequested();
                if (image is not null) { PreviewImage = image; PreviewKind = PreviewKind.Image; }
                else ShowPreviewMessage(DamagedText(item, Loc.F("This {0} image cannot be opened.", item.TypeText)), fetch: false, item);
                break;

            case FileKind.Text:
                var text = await ReadTextAsync(path);
                ct.ThrowIfCancellationRequested();
                if (text is null) { ShowPreviewMessage(Loc.T("The file could not be read."), fetch: false, item); break; }
                // A NUL character is taken as a sign of binary content, which would show as
                // garbage as text.
                if (text.Contains('\0'))
                {
                    ShowPreviewMessage(Loc.T("This file holds binary data, not text. See Raw Data."), fetch: false, item);
                    break;
                }
                TextPreview = text.Length == 0 ? Loc.T("(empty file)") : text;
                PreviewKind = PreviewKind.Text;
                break;

            case FileKind.Video or FileKind.Audio:
                PreviewIsVideo = PreviewKinds.Of(item.Extension) is FileKind.Video;
                // The media facts are probed off the UI thread.
                var facts = await Task.Run(() => Engine.Preview.MediaProbe.Read(path), ct);
                ct.ThrowIfCancellationRequested();
                PreviewMediaInfo = facts?.Summary() ?? "";
                PreviewMedia = new Uri(path);
                PreviewKind = PreviewKind.Media;
                break;

            case FileKind.Document:
                // A document the shell can host in this window.
                if (Controls.ShellPreviewHost.HandlerFor(item.Extension) is not null)
                {
                    PreviewDocument = path;
                    PreviewKind = PreviewKind.Document;
                    return;
                }
                // No host for it: the panel still shows its text.
                await ShowDocumentTextAsync(item, path, ct);
                break;

            default:
                ShowPreviewMessage(Loc.F("No inline preview for {0} files.", item.TypeText), fetch: false, item);
                break;
        }
    }

    /// <summary>Shows a document's text; extraction runs off the UI thread.</summary>
    private async Task ShowDocumentTextAsync(ArtifactItem item, string path, CancellationToken ct)
    {
        if (!Engine.Preview.DocumentText.CanExtract(item.Extension))
        {
            ShowPreviewMessage(
                DamagedText(item, Loc.F(
                    "Windows has no viewer for {0} files on this PC. Save the file to open it in its program.",
                    item.TypeText)),
                fetch: false, item);
            return;
        }

        PreviewKind = PreviewKind.Loading;
        PreviewMessage = Loc.T("Reading the document…");
        var extracted = await Task.Run(() => Engine.Preview.DocumentText.Extract(path, 300000), ct);
        ct.ThrowIfCancellationRequested();
        if (extracted.IsFailure)
        {
            ShowPreviewMessage(DamagedText(item, Loc.T("This document cannot be read: its structure is damaged.")),
                fetch: false, item);
            return;
        }

        PreviewNote = Loc.T(
            "The document's text. Its layout, pictures and formatting are shown when it is opened after saving.");
        TextPreview = extracted.Value.Length == 0 ? Loc.T("(no text in this document)") : extracted.Value;
        PreviewKind = PreviewKind.Text;
    }

    /// <summary>The shell could not host the previewed document: show its text instead.</summary>
    public async void OnDocumentFailed(string? path)
    {
        // The failure is acted on only while the same path is still the previewed document. A late
        // report from an earlier file must not replace the current panel.
        if (Selected is not { } item || path is null || path != PreviewDocument)
            return; // Left the file, or the row was reused before the message arrived
        PreviewDocument = null;
        // Reuses the current preview's token, so a selection change that cancels the preview also
        // stops this text extraction. A fresh source is made only when none is current.
        var ct = (_previewCts ??= new CancellationTokenSource()).Token;
        try
        {
            await ShowDocumentTextAsync(item, path, ct);
        }
        catch (OperationCanceledException)
        {
            // Selection moved on; the newer preview owns the panel.
        }
    }

    /// <summary>
    /// A carved, truncated or fragmented file keeps its verdict in the row AND on the
    /// panel: its quality and reason replace the plain explanation.
    /// </summary>
    private static string DamagedText(ArtifactItem item, string fallback)
    {
        // Only damaged or unverified files replace the fallback text with their quality and
        // reason.
        if (item.Quality is not (ArtifactQuality.Damaged or ArtifactQuality.Unverified))
            return fallback;
        return Loc.F("This file is {0}: {1}", item.QualityText.ToLowerInvariant(),
            item.Model.Integrity.Reason ?? fallback);
    }

    /// <summary>
    /// The player could not decode this media - say so in the panel instead of
    /// leaving a black rectangle, with the reason the player reported.
    /// </summary>
    public void OnMediaFailed(Uri? source, string reason)
    {
        // A failure from media that is no longer the current source is ignored.
        if (Selected is not { } item || source != PreviewMedia) return;
        PreviewMedia = null; // The control unloads before the message is set
        ShowPreviewMessage(DamagedText(item, Loc.F("Cannot play here ({0}).", reason)),
            fetch: false, item);
    }

    private void BuildConversations(IReadOnlyList<ArtifactItem> visible)
    {
        // Thread objects are rebuilt on every pass, so the open thread is matched again by app and
        // title. Otherwise fall back to the first thread.
        var keep = (SelectedConversation?.App, SelectedConversation?.Title);
        Conversations.Clear();
        foreach (var g in visible
                     .GroupBy(i => (App: i.Model.SourceApp ?? Loc.Label("Messages"), Title: ConversationKey(i)))
                     .Select(g => (g.Key, Messages: g.OrderBy(i => i.Timestamp ?? DateTimeOffset.MaxValue).ToList()))
                     .OrderByDescending(g => g.Messages.LastOrDefault()?.Timestamp ?? DateTimeOffset.MinValue))
        {
            Conversations.Add(new ConversationThread(g.Key.App, g.Key.Title, g.Messages) { Toggle = ToggleItems });
        }
        SelectedConversation = Conversations.FirstOrDefault(c => c.App == keep.App && c.Title == keep.Title)
            ?? Conversations.FirstOrDefault();
    }

    [RelayCommand]
    private void PreviewBubble(ConversationBubble? bubble)
    {
        if (bubble is not null) Selected = bubble.Item;
    }

    private static string ConversationKey(ArtifactItem a)
    {
        // Precedence is Conversation, then From, then To. Empty values are skipped, and items with
        // none of them share one "unknown" thread.
        if (a.Model.Metadata.GetValueOrDefault("Conversation") is { Length: > 0 } conversation) return conversation;
        if (a.Model.Metadata.GetValueOrDefault("From") is { Length: > 0 } from) return from;
        if (a.Model.Metadata.GetValueOrDefault("To") is { Length: > 0 } to) return to;
        return Loc.Label("Unknown conversation");
    }

    private void RefreshView()
    {
        ItemsView.Refresh();
        // The count enumerates the filtered view, not the full list.
        VisibleCount = ItemsView.Cast<object>().Count();
        // A selection the current filter hides is dropped first, so the fallback below can land on
        // a visible item.
        if (Selected is not null && !Filter(Selected)) Selected = null;
        // Grouping or switching the category lost the selection: land on the first
        // visible record instead of parking the panel on "Nothing selected".
        Selected ??= ItemsView.Cast<ArtifactItem>().FirstOrDefault();
        RebuildGrid();
    }

    /// <summary>Only the visible view is grouped and laid out; the lists can be tens of thousands of items.</summary>
    private void RebuildGrid()
    {
        GridRows.Clear();
        _dateGroups.Clear();
        var visible = ItemsView.Cast<ArtifactItem>().ToList();
        if (Layout is ResultsLayout.Conversation)
        {
            BuildConversations(visible);
            return; // A thread renders its own messages, not grid rows
        }
        if (Layout is ResultsLayout.Tiles)
        {
            // One tile per cell, in order.
            foreach (var chunk in visible.Chunk(Math.Max(1, TileColumns)))
                GridRows.Add(new ArtifactTileRow([.. chunk]));
            return;
        }
        if (Layout is not ResultsLayout.Grid) return;
        var columns = Math.Max(1, GridColumns);
        // Groups follow local calendar days in view order. Items with no timestamp share one "No
        // Date" group.
        foreach (var group in visible.GroupBy(i => i.Timestamp?.LocalDateTime.Date))
        {
            var items = group.ToList();
            var heading = group.Key?.ToString("dddd, d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture)
                ?? Loc.Label("No Date");
            var dateGroup = new ArtifactDateGroup(heading, items) { Toggle = ToggleItems };
            _dateGroups.Add(dateGroup);
            GridRows.Add(dateGroup);
            foreach (var chunk in items.Chunk(columns))
                GridRows.Add(new ArtifactRow([.. chunk]));
        }
    }

    /// <summary>Checking a group checks every item exactly once, then notifies everything.</summary>
    private void ToggleItems(IReadOnlyList<ArtifactItem> items, bool on)
    {
        // Checking each item raises IsSelected. The flag stops that from recounting everything
        // once per item, so there is exactly one recount after the loop.
        _suppressSelectionUpdates = true;
        foreach (var item in items) item.IsSelected = on;
        _suppressSelectionUpdates = false;
        UpdateSelection();
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ArtifactItem.IsSelected) && !_suppressSelectionUpdates)
            UpdateSelection();
    }

    private void UpdateSelection()
    {
        SelectedCount = _all.Count(i => i.IsSelected);
        // Bytes are summed over checked files only. Checked records are counted on their own,
        // since they have no file size to add.
        SelectedBytes = _all.Where(i => i.IsSelected && i.IsFile).Sum(i => i.SizeBytes);
        SelectedRecords = _all.Count(i => i.IsSelected && !i.IsFile);
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(SelectedDetail));
        RefreshChecks();
    }

    /// <summary>
    /// Recomputes every checkbox from the flat lists: one pass for the counts, one
    /// walk over the tree. Categories sit under three or four group_by nodes, so
    /// checking them any other way was quadratic over thousands of artifacts, and
    /// it ran on every single check.
    /// </summary>
    private void RefreshChecks()
    {
        var sel = new Dictionary<string, (int On, int Total)>(StringComparer.Ordinal);
        var byType = new Dictionary<ArtifactType, (int On, int Total)>();
        var allOn = 0;

        void Count(string key, bool on)
        {
            // Walks every prefix of a slash-separated key, whole key included. For "a/b/c" the
            // nodes "a", "a/b" and "a/b/c" each gain one to Total, and one to On when checked, so
            // a parent's counts always cover its whole subtree.
            for (int i = key.IndexOf('/'); ; i = key.IndexOf('/', i + 1))
            {
                var node = i < 0 ? key : key[..i];
                var prev = sel.GetValueOrDefault(node);
                sel[node] = (prev.On + (on ? 1 : 0), prev.Total + 1);
                if (i < 0) break;
            }
        }

        foreach (var a in _all)
        {
            var t = byType.GetValueOrDefault(a.Category);
            byType[a.Category] = (t.On + (a.IsSelected ? 1 : 0), t.Total + 1);
            if (a.IsSelected) allOn++;
            // An item can be counted twice, once under its group path and once under its app path,
            // so both trees show its state. The group key is computed on the spot when it is not
            // cached.
            Count(_groupKey.GetValueOrDefault(a) ?? GroupKey(a), a.IsSelected);
            if (_appKey.TryGetValue(a, out var app)) Count(app, a.IsSelected);
        }

        // A tab with no type stands for all items and is checked against the overall count.
        foreach (var tab in CategoryTabs)
            tab.CheckState = tab.Type is { } t
                ? SelectionState(byType.GetValueOrDefault(t))
                : SelectionState((allOn, _all.Count));

        void Walk(IEnumerable<FolderNode> nodes)
        {
            foreach (var n in nodes)
            {
                // The "all" node is measured against every item, not against a group key.
                n.CheckState = n.Key == AllKey ? SelectionState((allOn, _all.Count)) : SelectionState(sel.GetValueOrDefault(n.Key));
                Walk(n.Children);
            }
        }
        Walk(FolderRoots);
        foreach (var g in _dateGroups) g.Refresh();
        foreach (var c in Conversations) c.Refresh();
    }
}
