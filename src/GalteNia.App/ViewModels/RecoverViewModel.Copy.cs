/*
 * Copies chosen items from the phone or a backup into a staging folder, and turns a finished run
 * into the results screen. The copy is retried as a whole once, and then only the items that
 * failed, after asking for any backup passwords it needs. After a run, Complete fixes statuses and
 * points items at their files through manifest.csv. It then repoints anything still aimed at
 * staging and deletes that folder. A separate loop fetches tile pictures six at a time, newest
 * request first. The stored scan result in _state.LastResult is kept in step with each item's
 * model through UpdateModel.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Common;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using Serilog;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>Runs the selected-items recovery and reports its outcome.</summary>
public sealed partial class RecoverViewModel : ObservableObject, IPageBack
{
    /// <summary>
    /// Copies only the selected item through the preview path with force set. IsCopyingSelected
    /// stays true for the whole call and is cleared in finally, even if the preview throws.
    /// </summary>
    [RelayCommand]
    private async Task CopySelectedAsync()
    {
        ArtifactItem? it = Selected;
        // Does nothing when nothing is selected or the selected item has already been copied.
        if (it == null || !it.IsNotCopied) return;
        IsCopyingSelected = true;
        try { await ShowPreviewAsync(it, force: true); }
        finally { IsCopyingSelected = false; }
    }

    /// <summary>Copies the items that still need fetching from the phone or backup into the staging
    /// folder. Returns null when done, otherwise the reason it stopped.</summary>
    private async Task<string?> CopyFromSourceAsync(IReadOnlyList<ArtifactItem> items, string staging,
        CancellationToken ct, bool quiet = false)
    {
        // The device id comes from the last scan result. With no result, or nothing needing a
        // fetch, it returns null, which callers read as done.
        RecoveryResult? result = _state.LastResult;
        List<ArtifactItem> need = items.Where(i => i.Model.NeedsFetch).ToList();
        if (result == null || need.Count == 0) return null;
        // Passwords are collected before any fetch so both fetch calls can pass them. The dialogs
        // can take a while, so cancellation is checked right after.
        await AskBackupPasswordsAsync(need);
        if (ct.IsCancellationRequested) return "cancelled";
        if (!quiet) AddLog(Loc.F("Copying {0:N0} item(s) from the phone or backup", need.Count), LogKind.Running);

        // Quiet runs get no progress at all. Otherwise every 50th item and the last one are
        // logged; for 120 items that is 50, 100 and 120.
        IProgress<int>? progress = quiet ? null : new Progress<int>(n =>
        {
            if (n % 50 == 0 || n == need.Count)
                AddLog(Loc.F("Copied {0:N0} of {1:N0}", n, need.Count), LogKind.Info);
        });
        // Polls once a second while the scan holds this device. A null IsDeviceBusy delegate
        // counts as not busy, because null is not equal to true.
        if (_store.IsDeviceBusy?.Invoke(result.DeviceId) == true)
        {
            if (!quiet) AddLog(Loc.T("Waiting for the scan on this phone to finish"), LogKind.Running);
            while (_store.IsDeviceBusy?.Invoke(result.DeviceId) == true)
            { try { await Task.Delay(1_000, ct); } catch (OperationCanceledException) { return "cancelled"; } }
        }
        // Starts as a failure so r is definitely assigned. The loop always overwrites it or
        // returns.
        Result<IReadOnlyList<RecoveredArtifact>> r = Result.Fail<IReadOnlyList<RecoveredArtifact>>("not started");
        // Makes at most two attempts, with a 3 s pause only after the first failure.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                // The fetch runs on the thread pool. The Progress instance was created on the
                // calling thread, so its log callback is posted back to that thread's context.
                r = await Task.Run(
                    () => _fetcher.FetchAsync(result.DeviceId, need.Select(i => i.Model).ToList(), staging, progress, ct,
                                             computeHash: _settings.HashArtifacts, backupPasswords: _backupPasswords));
            }
            catch (OperationCanceledException) { return "cancelled"; }
            if (r.IsSuccess) break;
            Serilog.Log.Warning("Copy from {Device} failed (attempt {Attempt}): {Error}", result.DeviceId, attempt, r.Error);
            if (attempt == 1) { try { await Task.Delay(3_000, ct); } catch (OperationCanceledException) { return "cancelled"; } }
        }
        // If both attempts fail, the error is logged on screen and returned as the reason the copy
        // stopped.
        if (r.IsFailure) { AddLog(r.Error!, LogKind.Error); return r.Error; }
        // Pairs results with requests by index, so the fetcher's list is used in the same order as
        // need.
        for (int i = 0; i < need.Count; i++) UpdateModel(need[i], r.Value![i]);

        // Some copies can fail while the phone hands several thousand pieces over. Try those once
        // more, two seconds later, so a busy moment does not cost a photo.
        List<ArtifactItem> again = need.Where(i => i.Model.IsPendingCopy).ToList();
        // The second pass reports no progress. If the retry call itself fails, its result is not
        // applied and those items keep their first-pass models.
        if (again.Count > 0)
        {
            foreach (ArtifactItem f in again)
                Serilog.Log.Warning("Copy of {Item} failed: {Reason}", f.Name, f.Model.Metadata.GetValueOrDefault("Copy failed") ?? "unknown");
            try { await Task.Delay(2_000, ct); } catch (OperationCanceledException) { return "cancelled"; }
            Result<IReadOnlyList<RecoveredArtifact>> retried;
            try { retried = await Task.Run(() => _fetcher.FetchAsync(result.DeviceId, again.Select(i => i.Model).ToList(), staging, null, ct, computeHash: _settings.HashArtifacts, backupPasswords: _backupPasswords)); }
            catch (OperationCanceledException) { return "cancelled"; }
            if (retried.IsSuccess) for (int i = 0; i < again.Count; i++) UpdateModel(again[i], retried.Value![i]);
            if (!quiet) AddLog(Loc.F("Tried {0:N0} item(s) again", again.Count), LogKind.Info);
        }

        // A wrong backup password should not be remembered against that backup.
        foreach (RecoveredArtifact a in r.Value!)
        {
            // Checks each first-pass result whose "Copy failed" text contains "password"
            // (case-sensitive). It drops the stored password for that backup path so the next copy
            // asks again.
            if (a.Metadata.GetValueOrDefault("Copy failed")?.Contains("password", StringComparison.Ordinal) != true) continue;
            ContentLocator? l = a.Locator;
            if (l?.Kind == ContentLocatorKind.BackupEntry) _backupPasswords.Remove(l.Path);
        }
        return null;
    }

    /// <summary>Asks once for each password-protected backup among the items' sources.</summary>
    private async Task AskBackupPasswordsAsync(IReadOnlyList<ArtifactItem> items)
    {
        // Looks at both the main and the attachment locator of each item. It keeps only encrypted
        // backup entries that carry no key of their own, removes duplicate paths regardless of
        // case, and skips backups whose password is already known.
        List<string> backups = items.SelectMany(i => new[] { i.Model.Locator, i.Model.AttachmentLocator })
            .Where(l => l?.Kind == ContentLocatorKind.BackupEntry && l.EntryEncrypted && l.EntryKey == null)
            .Select(l => l!.Path).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(b => !_backupPasswords.ContainsKey(b)).ToList();
        foreach (string backup in backups)
        {
            // The prompt shows just the last path segment. Trailing separators are trimmed first
            // so a folder path ending in a slash still yields its name.
            ConfirmDialogViewModel ask = new(_dialogs)
            {
                Title = Loc.Label("Backup password"),
                Message = Loc.F("The backup \"{0}\" is protected with a password. Enter it to save these items. It is not saved anywhere.",
                    Path.GetFileName(backup.TrimEnd(Path.DirectorySeparatorChar, '/'))),
                PrimaryText = Loc.Label("Continue"),
                AsksPassword = true,
            };
            // A password is kept only if the dialog is confirmed and the entry is not empty.
            // Otherwise that backup's items go to the fetcher without one.
            if (await _dialogs.ShowAsync(ask) && ask.Password.Length > 0) _backupPasswords[backup] = ask.Password;
        }
    }

    /// <summary>Writes an item's updated model back into the stored scan result, matching by id.</summary>
    private void UpdateModel(ArtifactItem item, RecoveredArtifact model)
    {
        // Keeps the shared scan result in step, matching by Id. If no artifact matches, only the
        // on-screen item is updated.
        RecoveryResult? r = _state.LastResult;
        if (r != null)
        {
            int i = r.Artifacts.FindIndex(a => a.Id == model.Id);
            if (i >= 0) r.Artifacts[i] = model;
        }
        item.Replace(model);
    }

    /// <summary>Repoints every copied file from the staging folder to its final home in the
    /// destination folder. The copy is renamed into place afterwards, so anything still aimed at
    /// staging after a recovery would fail to open. Files that could not be copied are not kept
    /// under a name that was never written.</summary>
    private void SettleStaged()
    {
        string? staging = _staging;
        if (staging == null) return;
        // Adds a trailing separator so a path under "C:\stage2" is not mistaken for one under
        // "C:\stage".
        string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(staging)) + Path.DirectorySeparatorChar;
        // Both sides are full paths, compared without regard to case.
        bool Under(string? p) => p != null && Path.GetFullPath(p).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        foreach (ArtifactItem it in _queue)
        {
            // r starts as the same instance as m. Each change makes a new record with `with`, so a
            // reference change means something needs writing back.
            RecoveredArtifact m = it.Model, r = m;
            if (Under(m.OutputPath))
            {
                string? moved = it.RecoveredPath;
                // Points the item at its moved copy in the destination when that file exists, and
                // clears the path otherwise.
                r = r with { OutputPath = moved != null && File.Exists(moved) ? moved : null };
            }
            // An attachment path still under staging is removed from a copy of the metadata rather
            // than left pointing at a deleted file.
            if (Under(m.Metadata.GetValueOrDefault("Attachment file")))
            {
                Dictionary<string, string> meta = new(m.Metadata);
                meta.Remove("Attachment file");
                r = r with { Metadata = meta };
            }
            if (!ReferenceEquals(r, m)) UpdateModel(it, r);
        }
        // Delete errors are ignored. _staging is cleared so a second call returns early.
        try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        _staging = null;
    }

    /// <summary>Asks for a tile's downscaled copy. The newest request goes first; beyond the limit
    /// the oldest requests are dropped and marked failed, so the backlog stays bounded.</summary>
    private void QueueThumb(ArtifactItem item)
    {
        // New requests go to the front. Once the list passes ThumbQueueMax, the oldest are marked
        // failed and removed.
        _thumbWanted.AddFirst(item);
        while (_thumbWanted.Count > ThumbQueueMax) { _thumbWanted.Last!.Value.ThumbFailed(); _thumbWanted.RemoveLast(); }
        // The loop is started without awaiting it. _thumbRunning stops a second loop from starting
        // while one is active.
        if (!_thumbRunning) RunThumbsAsync(_thumbCts.Token);
    }

    /// <summary>
    /// Cancels the running loop's token and gives later loops a fresh one. Queued items are dropped
    /// without being marked failed.
    /// </summary>
    private void ResetThumbs()
    {
        _thumbCts.Cancel();
        _thumbCts = new CancellationTokenSource();
        _thumbWanted.Clear();
    }

    private async Task RunThumbsAsync(CancellationToken ct)
    {
        // Set before the first await, so a QueueThumb call that follows at once sees the loop as
        // running.
        _thumbRunning = true;
        try
        {
            // The short wait lets a burst of requests gather, so the first batch takes the newest
            // tiles.
            await Task.Delay(300, ct);
            while (_thumbWanted.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                RecoveryResult? result = _state.LastResult;
                if (result == null) break;
                // Waits, checking once a second, while a recovery runs or the device is busy with
                // a scan.
                if (Step == RecoverStep.Recovering || _store.IsDeviceBusy?.Invoke(result.DeviceId) == true)
                { await Task.Delay(1_000, ct); continue; }
                List<ArtifactItem> batch = new();
                // Takes up to six requests. It skips items that no longer want a tile or already
                // have one; if all were skipped, the loop goes round again.
                while (batch.Count < 6 && _thumbWanted.First is { } n)
                {
                    _thumbWanted.RemoveFirst();
                    if (!n.Value.WantsThumb || n.Value.FetchedThumb != null) continue;
                    batch.Add(n.Value);
                }
                if (batch.Count == 0) continue;
                List<RecoveredArtifact> src = batch.Select(i => i.Model).ToList();
                // Fetches into the thumbnail folder without hashing and without backup passwords.
                var r = await Task.Run(() => _fetcher.FetchAsync(result.DeviceId, src, ThumbFolder.Value, null, ct, computeHash: false, backupPasswords: null), ct);
                // One failed fetch marks this batch and every pending request as failed and ends
                // the loop. finally resets the flag, so the next request starts a new loop.
                if (r.IsFailure)
                {
                    Serilog.Log.Information("Tile pictures paused: {Error}", r.Error);
                    foreach (ArtifactItem it in batch.Concat(_thumbWanted)) it.ThumbFailed();
                    _thumbWanted.Clear();
                    return;
                }
                // Shrinking runs off the calling thread. An artifact with no output path gives
                // null, and each result is paired with the batch by index.
                List<string?> small = await Task.Run(() => r.Value!.Select(a => a.OutputPath == null ? null : MakeTilePicture(a.OutputPath)).ToList(), ct);
                for (int i = 0; i < batch.Count; i++)
                    if (small[i] != null) batch[i].FetchedThumb = small[i]; else batch[i].ThumbFailed();
            }
        }
        catch (OperationCanceledException) { }
        finally { _thumbRunning = false; }
    }

    /// <summary>
    /// Decodes a recovered picture at tile size, writes it next to the original as a JPEG and
    /// deletes the full-size file. Returns null if there is no usable picture.
    /// </summary>
    internal static string? MakeTilePicture(string full)
    {
        try
        {
            // In every path, including a missing file or a failed decode, finally deletes the
            // full-size file.
            if (!File.Exists(full)) return null;
            // Asks for a picture at most 320 wide; null means it could not be decoded.
            BitmapSource? src = DecodeImage(full, maxWidth: 320);
            if (src == null) return null;
            JpegBitmapEncoder enc = new() { QualityLevel = 85 };
            enc.Frames.Add(BitmapFrame.Create(src));
            // The tile sits next to the original, so "a.heic" becomes "a.heic.tile.jpg".
            string small = full + ".tile.jpg";
            using (FileStream s = File.Create(small)) enc.Save(s);
            return small;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        { return null; }
        finally { try { File.Delete(full); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    /// <summary>Records one finished item on screen.</summary>
    private void OnItemDone(int done)
    {
        // done can jump by several at once. From DoneCount 3 to done 6, items 3, 4 and 5 are
        // completed. Only the first 30 and every 50th are logged.
        for (int i = DoneCount; i < done && i < _queue.Count; i++)
        {
            ArtifactItem it = _queue[i];
            it.Status = RecoverStatus.Completed;
            _bytesDone += it.SizeBytes;
            CategoryCount? cat = Breakdown.FirstOrDefault(b => b.Type == it.Category);
            if (cat != null) cat.Done++;
            if (i < 30 || i % 50 == 0) AddLog("Recovered " + it.Name, LogKind.Success);
        }
        // Clamped so a count beyond the queue cannot overrun it. An empty queue shows 100 percent.
        DoneCount = Math.Min(done, _queue.Count);
        RecoverProgress = _queue.Count == 0 ? 100 : DoneCount * 100.0 / _queue.Count;
        if (DoneCount < _queue.Count)
        {
            // Marks the next waiting item as the one being recovered.
            Current = _queue[DoneCount];
            Current.Status = RecoverStatus.Recovering;
        }
    }

    private void OnTick()
    {
        TimeSpan t = DateTime.Now - _started;
        ElapsedText = ScanViewModel.Format(t);
        // Speed is the average over the whole run: 52,428,800 bytes in 10 s shows 5.0 MB/s. The
        // series instead takes each tick's delta and keeps the last 90 points.
        double mbs = t.TotalSeconds > 0 ? _bytesDone / t.TotalSeconds / 1_048_576.0 : 0;
        SpeedText = _bytesDone > 0 ? Loc.F("{0:F1} MB/s", mbs) : "—";
        SpeedSeries.Add(Math.Max(0, (_bytesDone - _lastBytes) / 1_048_576.0));
        while (SpeedSeries.Count > 90) SpeedSeries.RemoveAt(0);
        _lastBytes = _bytesDone;
    }

    [RelayCommand]
    private async Task StopRecoveryAsync()
    {
        // Cancels only after the user confirms. A null _cts is skipped.
        if (await _dialogs.ConfirmAsync("Stop recovery?",
                Loc.T("Files already copied stay in the destination folder. The remaining items will not be recovered."),
                Loc.Label("Stop recovery"), Loc.Label("Continue"), destructive: true))
        { _cts?.Cancel(); }
    }

    /// <summary>Finishes the run and works out which screen to show.</summary>
    private void Complete(Result<string> outcome, string dest)
    {
        // A stop takes precedence over any outcome. Items caught mid-copy go back to Waiting if
        // stopped, and become Failed otherwise.
        bool cancelled = _cts?.IsCancellationRequested == true;
        // Statuses are settled first because MapRecoveredPaths only maps Completed items.
        foreach (ArtifactItem it in _queue.Where(q => q.Status == RecoverStatus.Recovering))
            it.Status = cancelled ? RecoverStatus.Waiting : RecoverStatus.Failed;
        // Must run before SettleStaged, which uses the RecoveredPath set here to repoint staged
        // files.
        MapRecoveredPaths(dest);
        SettleStaged();
        string reportPdf = Path.Combine(dest, "report.pdf");
        ReportPath = File.Exists(reportPdf) ? reportPdf : null;
        TimeSpan dur = DateTime.Now - _started;
        DurationText = dur < TimeSpan.FromSeconds(1) ? Loc.T("Under 1 s") : ScanViewModel.Format(dur);
        try
        {
            // Free-space text is blank when no root is found or the drive cannot be read.
            string? root = SafeRoot(dest);
            DestinationFreeText = root != null ? Loc.F("{0} free", BytesToTextConverter.Format(new DriveInfo(root).AvailableFreeSpace)) : "";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { DestinationFreeText = ""; }

        // Failure with every item done means only the report went wrong. For example, 10 of 10
        // done with a failed outcome becomes CompletedWithWarnings.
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
            Serilog.Log.Warning("Recovery failed: {Reason}", outcome.Error ?? "unknown");
            string noneCopied = Loc.T("None of the selected items could be copied.");
            // The specific message is kept only when the error equals the localized "none copied"
            // text.
            OutcomeMessage = outcome.Error == noneCopied
                ? noneCopied
                : Loc.T("Some items could not be recovered. Keep the phone connected and try again.");
            Problems.Add(OutcomeMessage);
        }
        else if (outcome.IsFailure)
        {
            Outcome = RecoverOutcome.CompletedWithWarnings;
            OutcomeTitle = Loc.Label("Recovery Completed with Warnings");
            OutcomeMessage = Loc.T("All selected items were recovered, but part of the report could not be written.");
            Serilog.Log.Warning("Report not written: {Reason}", outcome.Error ?? "unknown");
        }
        else
        {
            Outcome = RecoverOutcome.Success;
            OutcomeTitle = Loc.Label("Recovery Completed");
            OutcomeMessage = Loc.T("The selected items were recovered to the destination folder.");
        }
        AddLog(OutcomeTitle!, Outcome == RecoverOutcome.Success ? LogKind.Success : LogKind.Warning, OutcomeMessage);
        BuildSummary(dest);
        Step = RecoverStep.Completed;
        // The folder opens only for Success or CompletedWithWarnings, and only when that setting
        // is on.
        if ((Outcome is RecoverOutcome.Success or RecoverOutcome.CompletedWithWarnings) && OpenFolderWhenDone)
            Services.Shell.OpenFolder(dest);
    }

    /// <summary>Reads manifest.csv to find where each file was actually written and points the
    /// item at the copy in the destination folder.</summary>
    private void MapRecoveredPaths(string dest)
    {
        string manifest = Path.Combine(dest, "manifest.csv");
        // Matches the nth completed file item to the nth data row after the header. The ninth cell
        // holds the path relative to dest.
        List<ArtifactItem> files = _queue.Where(q => q.HasFile && q.Status == RecoverStatus.Completed).ToList();
        if (File.Exists(manifest))
        {
            try
            {
                // Rows with fewer than nine cells are dropped before pairing.
                List<List<string>> rows = File.ReadAllLines(manifest).Skip(1).Select(ParseCsv).Where(r => r.Count >= 9).ToList();
                for (int i = 0; i < files.Count && i < rows.Count; i++)
                {
                    files[i].RecoveredPath = Path.Combine(dest, rows[i][8]);
                    files[i].RecoveredDisplay = rows[i][8];
                }
            }
            catch (IOException) { }
        }
        // Items with no file are rows in a per-type CSV; a Type of "Contact" maps to
        // "Contacts.csv".
        foreach (ArtifactItem it in _queue.Where(q => !q.HasFile && q.Status == RecoverStatus.Completed))
        {
            it.RecoveredPath = Path.Combine(dest, it.Type + "s.csv");
            it.RecoveredDisplay = it.Type + "s.csv (row)";
        }
    }

    /// <summary>
    /// Splits on commas outside quotes and reads a doubled quote inside quotes as one quote.
    /// a,"b,""c""",d gives a, b,"c" and d, and an empty line gives one empty cell.
    /// </summary>
    private static List<string> ParseCsv(string line)
    {
        List<string> cells = new();
        var sb = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else sb.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // Adds the last cell, which has no comma after it.
        cells.Add(sb.ToString());
        return cells;
    }

    /// <summary>Number of category columns on the results screen, at least four.</summary>
    public int SavedGroupColumns => Math.Max(4, SavedGroups.Count);
}
