using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.App.ViewModels;

/// <summary>
/// The Recover screen. Recovery runs in two phases. First we copy the selected items out of
/// the backup or the phone into a hidden staging folder. Then the export service formats what
/// was recovered and writes it to the destination.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>Number of columns for the saved groups, at least six.</summary>
    public int SavedGroupColumns => Math.Max(6, SavedGroups.Count);

    [RelayCommand(CanExecute = nameof(HasEnoughSpace))]
    private async Task StartRecoveryAsync()
    {
        // The null-forgiving operator only silences the compiler. The null check on the next line
        // is still what guards against a missing result.
        var result = _state.LastResult!;
        if (result is null || _queue.Count == 0) return;

        // The preview is cancelled before the queue is reset, so it cannot touch rows that are
        // about to change status.
        CancelPreview();
        _settings.WriteHtmlReport = WriteHtml;
        _settings.WriteJsonReport = WriteJson;
        _settings.WritePdfReport = WritePdf;
        _settings.OpenFolderAfterRecovery = OpenFolderWhenDone;
        _settings.Save();

        Queue.Clear();
        var position = 0;
        foreach (var item in _queue)
        {
            item.Status = RecoverStatus.Waiting;
            item.RecoveredPath = null;
            item.RecoveredDisplay = null;
            item.QueuePosition = ++position;
            Queue.Add(item);
        }
        foreach (var row in Breakdown) row.Done = 0;
        Log.Clear(); SpeedSeries.Clear(); Problems.Clear();
        DoneCount = 0;
        RecoverProgress = 0;
        _bytesDone = 0;
        _lastBytes = 0;
        // The first row is shown as in progress straight away, because the export reports only
        // after an item has finished.
        Current = _queue[0];
        _queue[0].Status = RecoverStatus.Recovering;

        _started = DateTime.Now;
        _cts = new CancellationTokenSource();
        Step = RecoverStep.Recovering;
        _timer.Start();

        var dest = DestinationPath;
        AddLog("Recovery started", LogKind.Info, Loc.F("{0:N0} items → {1}", _queue.Count, dest));

        // Phase one. Rows that only had metadata now get their real bytes pulled from the
        // backup or the phone into a hidden staging folder. The export below then picks them
        // up and names them sensibly.
        _staging = Path.Combine(dest, ".galtenia-staging");
        if (_queue.Any(q => q.Model.NeedsFetch))
        {
            // This awaits the password prompts before any export starts. If the copy is cancelled
            // it returns "cancelled", which ends here as a failed Complete.
            var copyError = await CopyFromSourceAsync(_queue, _staging, _cts.Token);
            if (copyError is not null)
            {
                _timer.Stop();
                Complete(Result.Fail<string>(copyError), dest);
                return;
            }

            // Rows that never got bytes would otherwise show up empty in the report.
            foreach (var dropped in _queue.Where(q => q.IsNotCopied).ToList())
            {
                _queue.Remove(dropped);
                Queue.Remove(dropped);
                Problems.Add(Loc.F("{0}: not copied ({1})", dropped.Name,
                    dropped.Model.Metadata.GetValueOrDefault("Copy failed") ?? ""));
            }
            if (_queue.Count == 0)
            {
                _timer.Stop();
                Complete(Result.Fail<string>(Loc.T("None of the selected items could be copied.")), dest);
                return;
            }
            // Dropped rows may have included row 0, so the current row is picked again from the
            // shortened queue.
            Current = _queue[0];
            _queue[0].Status = RecoverStatus.Recovering;
        }

        // Only the queued rows go into this copy of the last result. Other artifacts from the scan
        // are never exported.
        var subset = new RecoveryResult
        {
            DeviceId = result.DeviceId,
            DeviceName = result.DeviceName,
            Mode = result.Mode,
            StartedUtc = result.StartedUtc,
            CompletedUtc = result.CompletedUtc,
            Completed = result.Completed,
            Cancelled = result.Cancelled,
        };
        subset.Artifacts.AddRange(_queue.Select(q => q.Model));
        subset.Warnings.AddRange(result.Warnings);

        var options = new ArtifactExportOptions
        {
            WriteManifest = true,
            WriteHtmlReport = WriteHtml,
            WriteJsonReport = WriteJson,
            WritePdfReport = WritePdf,
            PreserveFolderStructure = false,
            IncludeAttachments = true,
            DetailedReport = DetailedReport,
            SkipExisting = _resuming,
            MoveFromDirectory = _staging,
        };

        var progress = new Progress<int>(OnItemDone);
        Result<string> outcome;
        try
        {
            // Task.Run keeps the export off the UI thread. The Progress created above still raises
            // OnItemDone back on that thread.
            outcome = await Task.Run(
                () => _export.ExportAsync(subset, dest, options, progress, _cts.Token));
        }
        catch (OperationCanceledException)
        {
            outcome = Result.Fail<string>("cancelled");
        }

        _timer.Stop();
        // One last tick so the speed and elapsed time include the final items. The timer was
        // stopped just before this.
        OnTick();

        // Let the final repaint land before the big visual swap.
        await Task.Yield();
        // Yield to the dispatcher so the last progress repaint shows before Step switches to
        // Completed.
        Complete(outcome, dest);
    }

    /// <summary>
    /// Copies the missing bytes for <paramref name="items"/> out of the backup or the phone into
    /// <paramref name="staging"/> and points those rows at the copies. Shared by recovery and by
    /// the single-item Copy button. Returns an error message, or null on success.
    /// </summary>
    private async Task<string?> CopyFromSourceAsync(
        IReadOnlyList<ArtifactItem> items, string staging, CancellationToken ct, bool quiet = false)
    {
        var result = _state.LastResult;
        var need = items.Where(i => i.Model.NeedsFetch).ToList();
        if (result is null || need.Count == 0) return null;

        await AskBackupPasswordsAsync(need);
        if (ct.IsCancellationRequested) return "cancelled";

        if (!quiet) AddLog(Loc.F("Copying {0:N0} item(s) from the phone or backup", need.Count), LogKind.Running);
        var progress = quiet ? null : new Progress<int>(n =>
        {
            // Copy progress is logged every 50 items and on the last one.
            if (n % 50 == 0 || n == need.Count)
                AddLog(Loc.F("Copied {0:N0} of {1:N0}", n, need.Count), LogKind.Info);
        });

        Result<IReadOnlyList<RecoveredArtifact>> fetched;
        try
        {
            fetched = await Task.Run(
                () => _fetcher.FetchAsync(result.DeviceId, need.Select(i => i.Model).ToList(),
                    staging, progress, ct, _settings.HashArtifacts, _backupPasswords));
        }
        catch (OperationCanceledException) { return "cancelled"; }

        if (fetched.IsFailure)
        {
            AddLog(fetched.Error!, LogKind.Error);
            return fetched.Error;
        }
        // This assumes the fetcher returns one artifact per requested model, in the same order.
        // Each row is replaced by the entry at its own index.
        for (var k = 0; k < need.Count; k++)
            UpdateModel(need[k], fetched.Value[k]);

        // A password that did not unlock the backup is dropped from the session map so it
        // is not reused silently.
        foreach (var a in fetched.Value)
        {
            // A backup is recognised as having a wrong password only by the word "password"
            // appearing in the "Copy failed" text.
            if (a.Metadata.GetValueOrDefault("Copy failed")?.Contains("password", StringComparison.Ordinal) != true)
                continue;
            var loc = a.Locator;
            if (loc is not null && loc.Kind == ContentLocatorKind.FileBackup)
                _backupPasswords.Remove(loc.Path);
        }
        return null;
    }

    private async Task AskBackupPasswordsAsync(IReadOnlyList<ArtifactItem> items)
    {
        // Both an item and its attachment may sit inside a locked backup, so both need the prompt.
        var backups = items
            .SelectMany(i => new[] { i.Model.Locator, i.Model.AttachmentLocator })
            .Where(l => l is not null && l.Kind == ContentLocatorKind.FileBackup && l.EntryEncrypted && l.EntryKey is null)
            .Select(l => l!.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(b => !_backupPasswords.ContainsKey(b))
            .ToList();

        foreach (var backup in backups)
        {
            var ask = new ConfirmDialogViewModel(_dialogs)
            {
                Title = Loc.Label("Backup password"),
                Message = Loc.F("The backup \"{0}\" is protected with a password. Enter it to save these items. It is not saved anywhere.",
                    Path.GetFileName(backup.TrimEnd(Path.DirectorySeparatorChar, '/'))),
                PrimaryText = Loc.Label("Continue"),
                AsksPassword = true,
            };
            // Cancelling the dialog or leaving the password empty stores nothing. Those items then
            // go to the fetcher without a password.
            if (await _dialogs.ShowAsync(ask) && ask.Password.Length > 0)
                _backupPasswords[backup] = ask.Password;
        }
    }

    private void UpdateModel(ArtifactItem item, RecoveredArtifact model)
    {
        // Keep the result's copy in step so Back-to-preview shows the same destinations that
        // were actually written.
        var result = _state.LastResult;
        if (result is not null)
        {
            var found = result.Artifacts.FindIndex(a => a.Id == model.Id);
            if (found >= 0) result.Artifacts[found] = model;
        }
        item.Replace(model);
    }

    /// <summary>
    /// After the export has moved the staged bytes into place, point the rows back at the real
    /// destination paths and delete the staging folder.
    /// </summary>
    private void SettleStaged()
    {
        if (_staging is null) return;
        var staging = Path.GetFullPath(_staging);
        // The trailing separator stops a sibling folder that shares the name prefix from counting
        // as staged.
        var prefix = Path.TrimEndingDirectorySeparator(staging) + Path.DirectorySeparatorChar;
        bool Staged(string? p) => p is not null && Path.GetFullPath(p).StartsWith(prefix, StringComparison.Ordinal);

        foreach (var item in _queue)
        {
            var model = item.Model;
            var updated = model;
            if (Staged(model.OutputPath))
                updated = updated with { OutputPath = item.RecoveredPath is { } p && File.Exists(p) ? p : null };
            if (Staged(model.Metadata.GetValueOrDefault("Attachment file")))
            {
                // A copy is taken so the old model's metadata is never changed in place. The
                // record is replaced through UpdateModel instead.
                var m = new Dictionary<string, string>(model.Metadata);
                m.Remove("Attachment file");
                updated = updated with { Metadata = m };
            }
            if (!ReferenceEquals(updated, model))
                UpdateModel(item, updated);
        }

        try { if (Directory.Exists(_staging)) Directory.Delete(_staging, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Staged bytes have already been moved into place by the export, so a leftover staging
        // folder is only removed on a best-effort basis. A folder that is locked or denied is left
        // behind rather than failing the completion screen.
        _staging = null;
    }

    /// <summary>
    /// Copies the selected item out of its source without running the whole recovery.
    /// </summary>
    [RelayCommand]
    private async Task CopySelectedAsync()
    {
        var item = Selected;
        if (item is null || !item.IsNotCopied) return;
        IsCopyingSelected = true;
        try { await ShowPreviewAsync(item, recheckFile: true); }
        finally { IsCopyingSelected = false; }
    }

    private void OnItemDone(int done)
    {
        // Progress reports are cumulative counts and can arrive coalesced. For example, going from
        // DoneCount 3 to a report of 7 marks items 3 to 6 as completed in one call. The k <
        // _queue.Count guard covers counts higher than the queue.
        for (var k = DoneCount; k < done && k < _queue.Count; k++)
        {
            var item = _queue[k];
            item.Status = RecoverStatus.Completed;
            _bytesDone += item.SizeBytes;
            var cat = Breakdown.FirstOrDefault(b => b.Type == item.Category);
            if (cat is not null) cat.Done++;
            // Only the first 30 items and every 50th after that are logged. This stops a large
            // recovery from flooding the 500-entry log.
            if (k < 30 || k % 50 == 0)
                AddLog("Recovered " + item.Name, LogKind.Success);
        }
        // The count is clamped so that a report above the queue size cannot push progress past 100
        // %.
        DoneCount = Math.Min(done, _queue.Count);
        RecoverProgress = _queue.Count == 0 ? 100 : DoneCount * 100d / _queue.Count;
        if (DoneCount < _queue.Count)
        {
            Current = _queue[DoneCount];
            Current.Status = RecoverStatus.Recovering;
        }
    }

    private void OnTick()
    {
        var elapsed = DateTime.Now - _started;
        ElapsedText = ScanViewModel.Format(elapsed);
        var mbs = elapsed.TotalSeconds > 0 ? _bytesDone / elapsed.TotalSeconds / 1_048_576 : 0;
        SpeedText = _bytesDone > 0 ? Loc.F("{0:F1} MB/s", mbs) : "—";
        SpeedSeries.Add(Math.Max(0, (_bytesDone - _lastBytes) / 1_048_576.0));
        while (SpeedSeries.Count > 90) SpeedSeries.RemoveAt(0);
        _lastBytes = _bytesDone;
    }

    [RelayCommand]
    private async Task StopRecoveryAsync()
    {
        var stop = await _dialogs.ConfirmAsync(
            "Stop recovery?",
            Loc.T("Files already copied stay in the destination folder. The remaining items will not be recovered."),
            Loc.Label("Stop recovery"), Loc.Label("Continue"), destructive: true);
        if (stop) _cts?.Cancel();
    }

    private void Complete(Result<string> outcome, string dest)
    {
        // The token, not the outcome text, decides whether the run was cancelled. An export error
        // after Stop still reads as stopped.
        var cancelled = _cts?.IsCancellationRequested == true;
        foreach (var i in _queue.Where(q => q.Status == RecoverStatus.Recovering))
            i.Status = cancelled ? RecoverStatus.Waiting : outcome.IsFailure ? RecoverStatus.Failed : RecoverStatus.Completed;

        // Paths are mapped before SettleStaged, because settling uses RecoveredPath to replace
        // staged output paths.
        MapRecoveredPaths(dest);
        SettleStaged();

        // report.html is already on disk; the manifest tells us what went where.
        var report = Path.Combine(dest, "report.html");
        ReportPath = File.Exists(report) ? report : null;

        var elapsed = DateTime.Now - _started;
        DurationText = elapsed < TimeSpan.FromSeconds(1) ? Loc.T("Under 1 s") : ScanViewModel.Format(elapsed);
        try
        {
            var drive = SafeRoot(dest);
            DestinationFreeText = drive is null ? "" : Loc.F("{0} free", BytesToTextConverter.Format(new DriveInfo(drive).AvailableFreeSpace));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            DestinationFreeText = "";
        }

        if (cancelled)
        {
            Outcome = RecoverOutcome.Cancelled;
            OutcomeTitle = Loc.Label("Recovery Stopped");
            OutcomeMessage = Loc.F("{0:N0} of {1:N0} items were recovered before you stopped.", DoneCount, _queue.Count);
        }
        else if (outcome.IsFailure && DoneCount < _queue.Count)
        {
            Outcome = RecoverOutcome.Failed;
            OutcomeTitle = Loc.Label("Recovery Failed");
            OutcomeMessage = outcome.Error ?? Loc.T("The export did not complete.");
            Problems.Add(OutcomeMessage);
        }
        else if (outcome.IsFailure)
        {
            // Everything was recovered, but the manifest or the index page could not be written.
            Outcome = RecoverOutcome.CompletedWithWarnings;
            OutcomeTitle = Loc.Label("Recovery Completed with Warnings");
            OutcomeMessage = Loc.T("All selected items were recovered, but part of the report could not be written.");
            Problems.Add(outcome.Error ?? "");
        }
        else
        {
            Outcome = RecoverOutcome.Success;
            OutcomeTitle = Loc.Label("Recovery Completed");
            OutcomeMessage = Loc.T("The selected items were recovered to the destination folder.");
        }

        AddLog(OutcomeTitle, Outcome == RecoverOutcome.Success ? LogKind.Success : LogKind.Warning, OutcomeMessage);
        BuildSummary(dest);
        Step = RecoverStep.Completed;
        if (OpenFolderWhenDone && Outcome is RecoverOutcome.Success or RecoverOutcome.CompletedWithWarnings)
            Shell.OpenFolder(dest);
    }

    /// <summary>
    /// Link each queue item to its file on disk so the results are useful, not just a log.
    /// File items are matched in order to the manifest rows; record-only items point at
    /// the grouped CSV for their type.
    /// </summary>
    private void MapRecoveredPaths(string dest)
    {
        var manifest = Path.Combine(dest, "manifest.csv");
        var items = _queue.Where(q => q.HasFile && q.Status == RecoverStatus.Completed).ToList();
        if (File.Exists(manifest))
        {
            try
            {
                // Skip(1) drops the header line. ReadAllLines splits on line breaks, so a quoted
                // field containing a newline would split one record into two rows.
                var rows = File.ReadAllLines(manifest).Skip(1).Select(ParseCsv)
                    .Where(r => r.Count >= 9).ToList();
                // Matching is by position only. The k-th completed file item takes the k-th
                // manifest row, so this relies on the export writing rows in queue order. If there
                // are fewer rows than items, the remaining items keep a null path.
                for (var k = 0; k < items.Count && k < rows.Count; k++)
                {
                    // Column 9 (index 8) holds the path relative to dest. Rows with fewer than
                    // nine fields were filtered out above, so this index is always present.
                    items[k].RecoveredPath = Path.Combine(dest, rows[k][8]);
                    items[k].RecoveredDisplay = rows[k][8];
                }
            }
            catch (IOException) { }
        }

        // Record-only artifacts were written to a grouped CSV.
        foreach (var item in _queue.Where(q => !q.HasFile && q.Status == RecoverStatus.Completed))
        {
            item.RecoveredPath = Path.Combine(dest, $"{item.Type}s.csv");
            item.RecoveredDisplay = $"{item.Type}s.csv (row)";
        }
    }

    private static List<string> ParseCsv(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var k = 0; k < line.Length; k++)
        {
            var c = line[k];
            if (quoted)
            {
                if (c == '"' && k + 1 < line.Length && line[k + 1] == '"') { current.Append('"'); k++; }
                else if (c == '"') quoted = false;
                else current.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        fields.Add(current.ToString());
        return fields;
    }

    /// <summary>
    /// Builds the results shown on the Recovered screen: what kinds of files were written,
    /// how many of each, a few picture previews and the readable copies.
    /// </summary>
    internal void BuildSummary(string dest)
    {
        var recovered = _queue.Where(q => q.Status == RecoverStatus.Completed).ToList();

        SavedGroups.Clear();
        foreach (var g in recovered
            .GroupBy(q => q.Category)
            .OrderBy(g => ResultCategories.Order(g.Key)))
        {
            // Up to three sample pictures per kind.
            var samples = g.Select(q => q.RecoveredPath)
                .Where(p => p is not null && File.Exists(p) && IsPicture(p))
                .Take(3).ToList();
            SavedGroups.Add(new RecoveredGroup(g.Key, g.Count(),
                g.Count(q => q.Model.WasDeleted), samples));
        }
        OnPropertyChanged(nameof(SavedGroupColumns));

        HeroThumbs.Clear();
        foreach (var path in recovered.Select(q => q.RecoveredPath)
            .Where(p => p is not null && File.Exists(p) && IsPicture(p)).Take(3))
            HeroThumbs.Add(path!);

        // The fatal outcome message was added to Problems above and is shown in the header, so it
        // is subtracted here. The result is clamped at zero.
        FailedCount = _queue.Count(q => q.Status == RecoverStatus.Failed) + Problems.Count(p => p.Length > 0)
            - (Outcome == RecoverOutcome.Failed ? 1 : 0);   // the fatal message is shown above, not in the list
        if (FailedCount < 0) FailedCount = 0;

        ReadableCopies.Clear();
        try
        {
            var contactsVcf = Path.Combine(dest, "Contacts.vcf");
            if (File.Exists(contactsVcf))
                ReadableCopies.Add(new ReadableCopy("Contacts.vcf",
                    Loc.F("{0:N0} contacts", recovered.Count(q => q.Type == ArtifactType.Contact)),
                    ArtifactType.Contact, contactsVcf));

            var calendarIcs = Path.Combine(dest, "Calendar.ics");
            if (File.Exists(calendarIcs))
                ReadableCopies.Add(new ReadableCopy("Calendar.ics",
                    Loc.F("{0:N0} events", recovered.Count(q => q.Type == ArtifactType.CalendarEvent)),
                    ArtifactType.CalendarEvent, calendarIcs));

            // Conversations are written as chat pages.
            var convos = Path.Combine(dest, "Conversations");
            if (Directory.Exists(convos))
                ReadableCopies.Add(new ReadableCopy(Loc.Label("Conversations"),
                    Loc.F("{0:N0} chat pages", Directory.GetFiles(convos, "*.html", SearchOption.AllDirectories).Length),
                    ArtifactType.Folder, convos));

            var manifestCsv = Path.Combine(dest, "manifest.csv");
            if (File.Exists(manifestCsv))
                ReadableCopies.Add(new ReadableCopy("manifest.csv",
                    Loc.F("{0:N0} rows", Math.Max(0, File.ReadLines(manifestCsv).Count() - 1)),
                    ArtifactType.File, manifestCsv));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static bool IsPicture(string? path) => path is not null &&
        Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".png" or ".gif" or ".bmp" or ".tif" or ".jpeg" or ".webp" or ".heic" or ".tiff";

    [RelayCommand]
    private void OpenReadable(ReadableCopy? copy)
    {
        if (copy is null) return;
        if (Directory.Exists(copy.Path)) Shell.OpenFolder(copy.Path);
        else Shell.RevealFile(copy.Path);
    }

    [RelayCommand]
    private void GoHome() => _state.Navigate(Page.Home);

    [RelayCommand]
    private void GoTransfer() => _state.OpenTool(ToolKind.AppTransfer);

    [RelayCommand]
    private void OpenDestination() => Shell.OpenFolder(DestinationPath);

    [RelayCommand]
    private void OpenReport() => Shell.OpenFile(ReportPath);

    /// <summary>
    /// A stopped or failed recovery is worth continuing. The export skips bytes that
    /// already landed in the same destination, so "Resume" recovers what was missing rather
    /// than making a second copy of everything.
    /// </summary>
    private bool CanResume => Outcome is RecoverOutcome.Cancelled or RecoverOutcome.Failed
        && _queue.Count > 0;

    [RelayCommand(CanExecute = nameof(CanResume))]
    private async Task ResumeRecoveryAsync()
    {
        _resuming = true;
        // _resuming turns on SkipExisting for this run only. The finally block resets it even if
        // the start throws.
        try { await StartRecoveryAsync(); }
        finally { _resuming = false; }
    }

    [RelayCommand]
    private void RecoverMore()
    {
        // Back to the selection screen; the scan stays loaded.
        foreach (var item in _queue) item.Status = RecoverStatus.Waiting;
        DestinationPath = "";
        Step = _all.Count > 0 ? RecoverStep.Selecting : RecoverStep.Options;
    }

    private void AddLog(string text, LogKind kind, string? detail = null)
    {
        // Newest entries go first, and the log is capped at 500 by trimming the oldest from the
        // end.
        Log.Insert(0, new LogEntry(DateTime.Now, text, kind, detail));
        while (Log.Count > 500) Log.RemoveAt(Log.Count - 1);
    }
}
