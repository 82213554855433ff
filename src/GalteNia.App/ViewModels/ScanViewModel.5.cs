/*
 * Turns scan engine progress into the bindable state the scan page shows, and runs the phone-side
 * agent step that can come before a scan. TrackStage keeps StageTrack and NowReading in step with
 * each ScanProgress, and the static helpers turn work counts and durations into display text.
 * RunCompanionAsync deploys the agent, races the export wait against the user's skip dialog, and
 * stores any collected bundle in _agentBundle. BuildRequest later passes that bundle to the
 * engine, so the agent step has to finish before the request is built. ResetTelemetry clears the
 * per-run values, but it does not clear _agentBundle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Hosting;
using GalteNia.App.Abstractions;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Preview;
using GalteNia.Core.Recovery;
using Serilog;

namespace GalteNia.App.ViewModels;

public sealed partial class ScanViewModel : ObservableObject, IPageBack
{
    /// <summary>
    /// Uses one progress report to grow the stage list, name the current stage, mark each stage as
    /// done, current or pending, and rebuild the short NowReading window.
    /// </summary>
    private void TrackStage(ScanProgress p)
    {
        // Reports with no stage count or index, and the final Completed report, change nothing, so
        // the track keeps its last real state.
        if (p.StageCount <= 0 || p.StageIndex <= 0 || p.Stage == "Completed")
        {
            return;
        }

        // Stages are only ever added here, so the track grows to the largest StageCount seen; new
        // entries get placeholder titles until they become current.
        while (StageTrack.Count < p.StageCount)
        {
            StageTrack.Add(new StageItem { Index = StageTrack.Count + 1, Title = Loc.F("Stage {0}", StageTrack.Count + 1) });
        }

        foreach (var s in StageTrack)
        {
            // Recomputed on every call because the count may have grown since the last report.
            s.IsLast = s.Index == StageTrack.Count;
        }

        // Math.Min keeps the index inside the list: with StageIndex 7 and only 5 entries, entry 5
        // is renamed.
        StageTrack[Math.Min(p.StageIndex, StageTrack.Count) - 1].Title = FriendlyStage(p.Stage);
        foreach (var s in StageTrack)
        {
            var state = s.Index < p.StageIndex ? StageState.Done : s.Index == p.StageIndex ? StageState.Current : StageState.Pending;
            // The found count is stored only when a stage first turns Done, so it stays fixed; a
            // stage that finishes at 140 artifacts keeps showing 140.
            if (state == StageState.Done && s.State != StageState.Done)
            {
                _stageFound[s.Index] = p.ArtifactsFound;
            }

            s.State = state;
            s.Detail = state switch
            {
                StageState.Current => Loc.Label("Reading…"),
                StageState.Done => _stageFound.TryGetValue(s.Index, out var n) ? Loc.F("{0:N0} found so far", n) : "",
                _ => Loc.Label("Next")
            };
        }

        // Takes two stages before the current one and one after it; at StageIndex 4 that is stages
        // 2 to 5.
        var now = StageTrack.Where(s => s.Index >= p.StageIndex - 2 && s.Index <= p.StageIndex + 1).ToList();
        // The list is rebuilt only when its contents differ, which limits churn in the bound view.
        if (!now.SequenceEqual(NowReading))
        {
            NowReading.Clear();
            // Puts the current stage first, then finished stages newest first, then pending ones;
            // at stage 4 the order is 4, 3, 2, 5.
            foreach (var s in now.OrderBy(s => s.State == StageState.Current ? 0 : s.State == StageState.Done ? 1 : 2).ThenByDescending(s => s.Index))
            {
                NowReading.Add(s);
            }
        }
    }

    /// <summary>
    /// Byte progress needs a known byte total, and item progress needs a known item total. Item
    /// progress adds byte figures when a byte total exists. A bare item count is the fallback, and
    /// the text is empty when nothing is known.
    /// </summary>
    internal static string WorkText(WorkSnapshot w) => w.Unit switch
    {
        WorkUnit.Bytes when w.BytesTotal > 0 => Loc.F("{0} of {1} searched", BytesToTextConverter.Format(w.BytesDone), BytesToTextConverter.Format(w.BytesTotal)),
        WorkUnit.Items when w.ItemsTotal > 0 => w.BytesTotal > 0
            ? Loc.F("{0:N0} of {1:N0} files examined · {2} of {3}", w.ItemsDone, w.ItemsTotal, BytesToTextConverter.Format(w.BytesDone), BytesToTextConverter.Format(w.BytesTotal))
            : Loc.F("{0:N0} of {1:N0} items examined", w.ItemsDone, w.ItemsTotal),
        _ when w.ItemsDone > 0 => Loc.F("{0:N0} files examined so far", w.ItemsDone),
        _ => ""
    };

    /// <summary>
    /// Under a minute, the value is rounded up to at least 1, so 0.2 s reads "1 s". Under 90
    /// minutes, it is rounded up, so 61 s reads "2 min". Above that, 125 min reads "2 h 5 min".
    /// </summary>
    private static string Remaining(TimeSpan t) => t.TotalSeconds < 60
        ? Loc.F("{0} s", Math.Max(1, (int)Math.Ceiling(t.TotalSeconds)))
        : t.TotalMinutes < 90
            ? Loc.F("{0} min", (int)Math.Ceiling(t.TotalMinutes))
            : Loc.F("{0} h {1} min", (int)t.TotalHours, t.Minutes);

    /// <summary>
    /// Run before each scan so that no counter, series, log or stage entry from an earlier run
    /// carries over.
    /// </summary>
    private void ResetTelemetry()
    {
        Progress = 0;
        Found = 0;
        StageIndex = 0;
        StageCount = 0;
        Validated = 0;
        Recoverable = 0;
        StageMeasured = false;
        StageProgress = 0;
        StageWorkText = "";
        StageTimeLeftText = "";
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
        MultiPhones.Clear();
        StageTrack.Clear();
        NowReading.Clear();
        _stageFound.Clear();
        // Rebuilt after FoundByType is cleared so the live groups start from empty counts.
        BuildLiveGroups();
        _partial = null;
        _resumeCheckpointId = null;
    }

    /// <summary>
    /// Inserting at index 0 keeps the newest entry at the top of the log.
    /// </summary>
    private void AddLog(string text, LogKind kind, string? detail = null)
        => Log.Insert(0, new LogEntry(DateTime.Now, UserText.Plain(text), kind, UserText.Detail(detail)));

    private async Task RunCompanionAsync(DeviceItem device, IReadOnlyList<string> categories)
    {
        AddLog("Opening MRP-Agent on the phone", LogKind.Running, device.DisplayName + " · " + string.Join(", ", categories));
        // A failed deployment only logs a warning; the scan still goes ahead without agent data.
        var deployed = await _companion.DeployAsync(device.DeviceId, _settings.EffectiveCompanionApk, default, categories);
        if (deployed.IsFailure)
        {
            AddLog("MRP-Agent could not be opened; continuing with direct recovery", LogKind.Warning, deployed.Error);
            return;
        }

        var prompt = new AgentWaitViewModel(_dialogs, device.DisplayName, categories);
        // The dialog task is not awaited here; its completion serves as the skip signal raced
        // against the export wait.
        var skipped = _dialogs.ShowAsync(prompt);
        AddLog(Loc.T("Waiting for Allow on the phone"), LogKind.Running, device.DisplayName);
        // Linked to the scan token so that stopping the scan also ends the wait, and a skip can
        // cancel it alone.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? CancellationToken.None);
        var progress = new Progress<AgentStatus>(prompt.Update);
        var waiting = _companion.WaitForExportAsync(device.DeviceId, deployed.Value, progress, wait.Token);
        if (await Task.WhenAny(skipped, waiting) == skipped)
        {
            await wait.CancelAsync();
            AddLog("MRP-Agent step skipped", LogKind.Warning);
            return;
        }

        Result<AgentStatus> status;
        // A cancelled wait means the scan was stopped, so the prompt is closed with false if it is
        // still on screen.
        try { status = await waiting; } catch (OperationCanceledException)
        {
            if (_dialogs.Current == prompt) _dialogs.Close(false);
            AddLog("MRP-Agent step stopped", LogKind.Warning);
            return;
        }

        if (status.IsSuccess)
        {
            prompt.Update(status.Value);
        }

        // The short pause keeps the final agent status visible; cancellation is swallowed so the
        // dialog still closes.
        try { await Task.Delay(1200, _cts?.Token ?? CancellationToken.None); } catch (OperationCanceledException) { }
        if (_dialogs.Current == prompt) _dialogs.Close(true);

        if (status.IsFailure)
        {
            AddLog("MRP-Agent export unavailable", LogKind.Warning, status.Error);
            return;
        }

        // A declined export skips bundle collection, and the scan proceeds without the agent's
        // categories.
        if (status.Value.State == "declined")
        {
            AddLog(Loc.T("Not allowed on the phone; scanning without these items"), LogKind.Warning, string.Join(", ", categories));
            return;
        }

        AddLog("MRP-Agent export " + status.Value.State, status.Value.State == "complete" ? LogKind.Success : LogKind.Warning,
            AgentSummary(status.Value, finished: true));
        // A fresh temporary directory is used per collection, and _agentBundle is set only when
        // collection succeeds.
        var dir = SecureTemp.NewDirectory("agent-");
        var collected = await _companion.CollectBundleAsync(device.DeviceId, dir);
        if (collected.IsSuccess)
        {
            _agentBundle = dir;
            AddLog("MRP-Agent export collected", LogKind.Success);
        }
        else
        {
            AddLog("MRP-Agent export not collected; continuing with direct recovery", LogKind.Warning, collected.Error);
            return;
        }
        // Removal happens only when the setting is on and the owner has not pinned the agent on
        // this device.
        if (_settings.RemoveAgentAfterCollect && !_agentPrep.IsPinnedByOwner(device.DeviceId))
        {
            var removed = await _companion.RemoveAsync(device.DeviceId, default);
            AddLog(removed.IsSuccess ? Loc.F("{0} removed from the phone", "MRP-Agent") : Loc.F("{0} could not be removed", "MRP-Agent"),
                removed.IsSuccess ? LogKind.Info : LogKind.Warning, removed.Error);
        }
    }

    private async Task RemoveAgentWhenDoneAsync(Core.Devices.MobileDevice device)
    {
        // Only Android devices reached without an "mtp:" id are handled here, and only when
        // removal after collection is enabled.
        if (!_settings.RemoveAgentAfterCollect || device.Platform != MobilePlatform.Android || device.DeviceId.StartsWith("mtp:", StringComparison.Ordinal))
        {
            return;
        }
        if (_agentPrep.IsPinnedByOwner(device.DeviceId))
        {
            return;
        }

        try
        {
            // After the 5-second wait, the method checks again: a scan that has started or an
            // agent that is already gone cancels removal.
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (IsRunning || !await _companion.IsInstalledAsync(device.DeviceId))
            {
                return;
            }
            var removed = await _companion.RemoveAsync(device.DeviceId, default);
            AddLog(removed.IsSuccess ? Loc.F("{0} removed from the phone", "MRP-Agent") : Loc.F("{0} could not be removed", "MRP-Agent"),
                removed.IsSuccess ? LogKind.Info : LogKind.Warning, removed.Error);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failures are only logged; out-of-memory exceptions are the one case that escapes.
            Serilog.Log.Information("MRP-Agent not removed: {Error}", ex.Message);
        }
    }

    internal static string AgentSummary(AgentStatus s, bool finished)
    {
        // Categories with an unknown status are dropped, and a finished category with no count
        // shows 0.
        var parts = s.Categories
            .Select(c => c.Value.Status switch
            {
                "done" => $"{WhatSayCategory(c.Key)} {c.Value.Count ?? 0:N0}",
                "running" => Loc.F("{0}: exporting…", WhatSayCategory(c.Key)),
                "skipped" => Loc.F("{0}: not allowed", WhatSayCategory(c.Key)),
                "failed" => Loc.F("{0}: could not be read", WhatSayCategory(c.Key)),
                _ => null
            })
            .Where(p => p is not null);
        var text = string.Join(" · ", parts);
        // When nothing can be listed, the text depends on whether the export has ended or is still
        // waiting for the user.
        return text.Length > 0 ? text : finished ? Loc.T("Nothing was exported.") : Loc.T("Waiting for Allow on the phone…");
    }

    private async Task<string> EnsureCaseAsync()
    {
        // Reuses the open case; otherwise it creates one named after the device, or "Scan", plus
        // the local time, and remembers its id.
        var id = _state.CurrentCaseId
            ?? await _cases.CreateCaseAsync($"{Device?.DisplayName ?? "Scan"} · {DateTime.Now:yyyy-MM-dd HH:mm}", Environment.UserName);
        _state.CurrentCaseId = id;
        return id;
    }

    private ScanRequest BuildRequest(string deviceId, string caseId, string outputDir, string? resumeId)
    {
        // Device imaging is requested only in Deep mode with imaging both chosen and possible; an
        // empty backup password is sent as null.
        var request = new ScanRequest
        {
            DeviceId = deviceId, Mode = SelectedMode, OutputDirectory = outputDir,
            IncludeLocalBackups = IncludeBackups, IncludeSdCard = UseRawImage,
            RawImagePath = UseRawImage ? RawImagePath : null,
            AcquireDeviceImage = SelectedMode == ScanMode.Deep && ImageInternalStorage && CanImageDevice,
            HashArtifacts = HashArtifacts,
            BackupPassword = string.IsNullOrEmpty(BackupPassword) ? null : BackupPassword,
            CaseId = caseId, ResumeCheckpointId = resumeId, CompanionBundleDirectory = _agentBundle,
            BackupFolders = { DeviceBackupFolder(deviceId) },
            ExpectedStageSeconds = ExpectedStageSeconds(deviceId, SelectedMode)
        };
        // A typed key and a key file can both be supplied; each non-blank one is added.
        if (!string.IsNullOrWhiteSpace(WhatsAppKey))
        {
            request.WhatsAppKeys.Add(WhatsAppKey);
        }

        if (!string.IsNullOrWhiteSpace(WhatsAppKeyFile))
        {
            request.WhatsAppKeys.Add(WhatsAppKeyFile);
        }

        // "All" leaves Categories empty (engine scans everything); otherwise send the chosen subset.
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
            // If reading fails, the previous checkpoint list stays in place.
            _state.PendingCheckpoints = await _checkpoints.ListAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
        }
    }
    /// <summary>
    /// Under one hour, the text gets a literal "00" hour field. "hh" is the hours component only,
    /// so whole days are not shown.
    /// </summary>
    internal static string Format(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
        : t.ToString(@"\0\0\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);

    internal static string SafeName(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name on the current platform becomes an
        // underscore; on Windows, "a/b:c" becomes "a_b_c".
        return new string(s.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
