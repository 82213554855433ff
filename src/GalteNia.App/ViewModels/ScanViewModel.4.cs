/*
 * Turns a finished recovery result into category rows, a size ranking and a storage bar, runs one
 * scan across every ready device at once, and holds the navigation commands and summary texts
 * around a scan. The multi-device scan builds one request per ready device and feeds each progress
 * report into per-phone panels and the linked screen. It then merges each successful result into
 * one combined result, tagging its artifacts with their source device, before handing it to
 * FinishAsync. Stage timings from completed scans are blended into settings and saved. Many
 * properties here are computed, so they only refresh when their names are raised, as
 * BuildResultRows and RefreshModeSummary do.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using System.IO;
using System.Linq;
using System.Windows.Threading;

namespace GalteNia.App.ViewModels;

public sealed partial class ScanViewModel : ObservableObject, IPageBack
{
    /// <summary>
    /// Rebuilds every row from scratch. Negative sizes are clamped to zero so they never lower a
    /// total. For example, categories of 300 and 100 bytes give a total of 400 and shares of 75 and
    /// 25; a zero total gives every share 0 rather than dividing by zero.
    /// </summary>
    internal void BuildResultRows(RecoveryResult r)
    {
        ResultRows.Clear();
        SizeRows.Clear();
        var total = r.Artifacts.Sum(a => Math.Max(0, a.SizeBytes));
        // Rows follow the fixed category order from ResultCategories.Order, not size.
        foreach (var g in r.ByCategory().OrderBy(g => ResultCategories.Order(g.Key)))
        {
            var bytes = g.Sum(a => Math.Max(0, a.SizeBytes));
            ResultRows.Add(new CategoryCount
            {
                Type = g.Key,
                Count = g.Count(),
                Bytes = bytes,
                Reconstructed = g.Count(a => a.Quality() == ArtifactQuality.Reconstructed),
                Share = total > 0 ? bytes * 100.0 / total : 0,
            });
        }
        // The size list reuses the same CategoryCount objects, so selection state is shared with
        // ResultRows; zero-byte categories are left out and the largest comes first.
        SizeRows.Clear();
        foreach (var row in ResultRows.Where(x => x.Bytes > 0).OrderByDescending(x => x.Bytes))
            SizeRows.Add(row);
        // Segments keep category order and skip zero-byte rows, so the bar never draws an empty
        // segment.
        StorageSegments = ResultRows.Where(x => x.Bytes > 0)
            .Select(x => new Controls.BarSegment(x.Bytes, (System.Windows.Media.Brush)ArtifactTypeToBrushConverter.For(x.Type, false)))
            .ToList();
        // These texts are computed from Result and WasStopped, so bindings only re-read them when
        // their names are raised here.
        OnPropertyChanged(nameof(ResultTotalSize));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(ResultSubtitle));
        OnPropertyChanged(nameof(ResultDuration));
    }

    public string ResultTotalSize =>
        Result is null ? "—" : BytesToTextConverter.Format(Result.Artifacts.Sum(a => Math.Max(0, a.SizeBytes)));
    /// <summary>
    /// Adds only the part of _elapsedBeforeRun that exceeds Result.Duration, so the larger of the
    /// two is shown: a 2-minute result with 5 minutes elapsed before shows 5 minutes.
    /// </summary>
    public string ResultDuration =>
        Result is null ? "—" : Format(Result.Duration + (_elapsedBeforeRun > Result.Duration ? _elapsedBeforeRun - Result.Duration : TimeSpan.Zero));
    /// <summary>
    /// A stopped scan wins over the found count, and a null Result counts as zero found.
    /// </summary>
    public string ResultTitle =>
        WasStopped ? Loc.Label("Scan Stopped")
        : (Result?.TotalCount ?? 0) > 0 ? Loc.Label("Scan Completed Successfully")
        : Loc.Label("Scan Completed");
    public string ResultSubtitle =>
        WasStopped ? Loc.T("Partial results are shown below. Preview them now, or resume the saved scan later from Home.")
        : (Result?.TotalCount ?? 0) > 0 ? Loc.T("Preview the found data and choose what to recover.")
        : Loc.T("Nothing recoverable was found with the current access level. See the notes below for what would help.");

    // --- showing every device at once ---

    [RelayCommand]
    private async Task ScanAllAsync()
    {
        // Only ready devices are scanned; with none, the alert returns before any case or folder
        // is created.
        var ready = Store.Devices.Where(d => d.IsReady).ToList();
        if (ready.Count == 0)
        {
            await _dialogs.AlertAsync("No ready devices", Loc.T("Connect at least one authorized device to scan."), false);
            return;
        }
        var requests = new List<ScanRequest>();
        // All requests share one case, while each device gets a fresh scan folder of its own.
        var caseId = await EnsureCaseAsync();
        foreach (var d in ready)
            requests.Add(BuildRequest(d.DeviceId, caseId, NewScanFolder(d.DeviceId)));

        ResetTelemetry();
        // A multi-device run never resumes, so no earlier elapsed time carries over.
        _elapsedBeforeRun = TimeSpan.Zero;

        Step = ScanStep.Running;
        IsRunning = true;
        IsMulti = true;
        IsPaused = false;
        // This token is read again after the run to decide whether the combined result counts as
        // completed or cancelled.
        _cts = new CancellationTokenSource();
        _runStarted = DateTime.Now;
        _timer.Start();
        AddLog($"Scanning {requests.Count} device(s) simultaneously", LogKind.Info);

        // Maps device ids to display names with ordinal comparison; it overrides names in progress
        // reports and labels artifacts afterwards.
        var names = ready.ToDictionary(d => d.DeviceId, d => d.DisplayName, StringComparer.Ordinal);

        // Each phone gets its own progress panel while they all scan together.
        MultiPhones.Clear();
        var phoneById = new Dictionary<string, MultiPhoneVm>(StringComparer.Ordinal);
        foreach (var d in ready)
        {
            var p = new MultiPhoneVm { DeviceId = d.DeviceId, Name = d.DisplayName, Art = d.Art, Facts = KeyFacts(d) };
            foreach (var g in NewLiveGroups()) p.FoundGroups.Add(g);
            MultiPhones.Add(p);
            phoneById[d.DeviceId] = p;
        }
        // Up to 4 devices get one column each, 5 or 6 get 3 columns, and more get 4; for example,
        // 5 phones lay out as 3 columns over two rows.
        MultiColumns = ready.Count <= 4 ? Math.Max(1, ready.Count) : ready.Count <= 6 ? 3 : 4;

        // Progress<T> runs this handler on the synchronization context captured when it is
        // constructed here, not on the scanning thread.
        var progress = new Progress<MultiScanProgress>(mp =>
        {
            MultiProgress.Clear();
            // For each device: take its display name, update its panel, and report to the link: a
            // completed device reads "done", or "ready" if it failed, at 100 percent, while others
            // read "scanning" with their percent and the mode title.
            foreach (var d in mp.Devices)
            {
                if (names.TryGetValue(d.DeviceId, out var n)) d.DeviceName = n;
                MultiProgress.Add(d);
                // Panels are updated in place, so their own found groups and bindings survive each
                // report.
                if (phoneById.TryGetValue(d.DeviceId, out var p))
                {
                    p.Percent = d.Percent;
                    p.Found = d.ArtifactsFound;
                    p.Stage = FriendlyStage(d.Stage);
                    p.IsComplete = d.IsComplete;
                    p.Failed = d.Failed;
                    p.UpdateCounts(d.CountsByType);
                }
                // The connected screen shows what the desktop is doing, stage by stage.
                _link.Report(d.DeviceId, d.IsComplete ? (d.Failed ? "ready" : "done") : "scanning",
                    d.IsComplete ? 100 : d.Percent,
                    d.IsComplete ? Loc.F("{0:N0} items found", d.ArtifactsFound)
                                 : ModeTitle + " · " + Loc.F("{0:N0} items found", d.ArtifactsFound));
            }
            // Math.Max keeps the overall bar from moving backwards: at 42 percent, a report of
            // 0.40 leaves it at 42.
            Progress = Math.Max(Progress, mp.OverallFraction * 100);
            Found = mp.TotalArtifacts;
            // Failed devices count as finished here, since they report IsComplete.
            StageText = Loc.F("{0} of {1} devices finished", mp.Devices.Count(x => x.IsComplete), mp.Devices.Count);
        });

        try
        {
            // The engine runs off the UI thread, and MaxConcurrentScans caps how many devices scan
            // at the same time.
            var results = await Task.Run(() => _scanManager.ScanAllAsync(requests, progress, _settings.MaxConcurrentScans, _cts!.Token));

            var combined = new RecoveryResult
            {
                DeviceId = "multiple",
                Mode = SelectedMode,
                StartedUtc = _runStarted.ToUniversalTime(),
                DeviceName = Loc.F("{0} phones", ready.Count),
            };
            foreach (var r in results)
            {
                if (r.IsSuccess)
                {
                    // Each finding says which phone it came from.
                    var who = r.Value.DeviceId;
                    // The name falls back from the display name, to the result's own non-blank
                    // DeviceName, to the raw device id.
                    var model = names.GetValueOrDefault(who, string.IsNullOrWhiteSpace(r.Value.DeviceName) ? who : r.Value.DeviceName!);
                    foreach (var a in r.Value.Artifacts)
                    {
                        // "Source device" is always overwritten, while TryAdd keeps any "Listed on
                        // device" value the engine already set.
                        a.Metadata["Source device"] = model;
                        a.Metadata.TryAdd("Listed on device", who);
                    }
                    combined.Artifacts.AddRange(r.Value.Artifacts);
                    // Only complete, uncancelled runs teach stage timings, so partial runs don't
                    // drag the averages down.
                    if (r.Value.Completed && !r.Value.Cancelled) LearnStageTimes(r.Value);
                    combined.Warnings.AddRange(r.Value.Warnings);
                    // A failed save of one device's result becomes a warning and the other results
                    // still merge; other exception types are not caught here.
                    try { await _cases.SaveResultAsync(caseId, r.Value); }
                    catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
                    { combined.Warnings.Add(Loc.F("The result could not be saved: {0}", UserText.Reason(ex.Message))); }
                }
                else combined.Warnings.Add(UserText.Plain(r.Error, r.Error is null ? Loc.T("A device scan failed.") : null));
            }
            combined.CompletedUtc = DateTimeOffset.UtcNow;
            // Completed and Cancelled are always opposites, set from the shared token at the end
            // rather than per device.
            combined.Completed = !_cts.IsCancellationRequested;
            combined.Cancelled = _cts.IsCancellationRequested;
            // UserText.Detail may yield null for a warning; OfType<string> drops those.
            foreach (var w in combined.Warnings.Select(UserText.Detail).OfType<string>()) Warnings.Add(w);
            _timer.Stop();
            IsRunning = false;
            await FinishAsync(combined, combined.Cancelled);
        }
        catch (OperationCanceledException)
        {
            // Cancellation that escapes as an exception skips FinishAsync entirely, so any partial
            // results are not shown.
            _timer.Stop();
            IsRunning = false;
            ErrorMessage = Loc.T("The multi-device scan was cancelled.");
            Step = ScanStep.Failed;
        }
    }

    [RelayCommand]
    private void NewScan()
    {
        // Clearing Result and telemetry makes the next run start clean; without a device the page
        // shows the no-device step.
        Result = null;
        ResetTelemetry();
        Step = Device is null ? ScanStep.NoDevice : ScanStep.Source;
    }

    [RelayCommand]
    private void TryAgain()
    {
        // Without a device there is nothing to prepare, so the page falls back to the no-device
        // step.
        if (Device is null) { Step = ScanStep.NoDevice; return; }
        GoPrepareAsync();
    }

    /// <summary>
    /// A null row passes a null category through to OpenResults.
    /// </summary>
    [RelayCommand] private void ViewCategory(CategoryCount row) => _state.OpenResults(row?.Type);

    /// <summary>
    /// Passes the types of every ticked row; if none are ticked the list is empty.
    /// </summary>
    [RelayCommand]
    private void RecoverSelected() =>
        _state.OpenResults(null, ResultRows.Where(r => r.IsSelected).Select(r => r.Type).ToList());

    [RelayCommand] private void OpenReports() => _state.Navigate(Page.Reports);
    [RelayCommand] private void BackToDevices() => _state.Navigate(Page.Devices);
    [RelayCommand] private void OpenHelp() => _state.Navigate(Page.Setup);

    [RelayCommand]
    private void OpenTools() => _state.OpenTool(ToolKind.Hub);

    /// <summary>
    /// Ignored while busy. The checkpoint's device must still be in the store, and _resumeFrom and
    /// the mode are set before GoPrepareAsync so preparation picks them up.
    /// </summary>
    private void PrepareResume(ScanCheckpoint cp)
    {
        if (IsBusy) return;
        var device = Store.Find(cp.DeviceId);
        if (device is null)
        {
            ErrorMessage = Loc.T("Connect the device this scan belongs to, then resume it again from Home. ") + Loc.T("Resuming needs the same device.");
            Step = ScanStep.Failed;
            return;
        }
        _state.SelectedDevice = device.Model;
        Device = device;
        _resumeFrom = cp;
        SelectedMode = cp.Mode;
        OnPropertyChanged(nameof(IsResuming));
        OnPropertyChanged(nameof(ResumeText));
        GoPrepareAsync();
    }

    [RelayCommand] private void GoSource() => Step = Device is null ? ScanStep.NoDevice : ScanStep.Source;
    /// <summary>
    /// The is pattern binds before &amp;&amp;, so this is true on Mode, WhosePhone or WhatKind, and
    /// only while not busy.
    /// </summary>
    public bool CanStepBack => Step is ScanStep.Mode or ScanStep.WhosePhone or ScanStep.WhatKind && !IsBusy;
    public void StepBack()
    {
        // Both question steps return to Mode, Mode returns to the source choice, and any other
        // step stays where it is.
        if (Step is ScanStep.WhosePhone or ScanStep.WhatKind) Step = ScanStep.Mode;
        else if (Step == ScanStep.Mode) GoSource();
    }
    [RelayCommand]
    private void PickPhone()
    {
        // A phone is any device that is neither storage nor an imported file.
        var havePhone = Store.Devices.Any(d => !d.IsStorage && !d.IsImported);
        _state.Navigate(havePhone ? Page.Scan : Page.Devices);
    }
    [RelayCommand]
    private void PickCard()
    {
        // Prefers the current device when it is storage, otherwise the first storage device in the
        // store.
        var card = Device is { IsStorage: true } ? Device : Store.Devices.FirstOrDefault(d => d.IsStorage);
        if (card is null)
        {
            _state.Navigate(Page.Devices);
            return;
        }
        _state.SelectedDevice = card.Model;
        // When the chosen card isn't already the current device, only the selection changes;
        // otherwise the card jumps straight to Deep mode.
        if (Device?.DeviceId != card.DeviceId) return;
        SelectedMode = ScanMode.Deep;
        Step = ScanStep.Mode;
    }
    public bool HasPhone => Store.Devices.Any(d => !d.IsStorage && !d.IsImported);
    public string OutputDriveText
    {
        get
        {
            // Gives the drive root without its trailing backslash: an output of D:\Recovered shows
            // "D:". An unusable path shows an empty string.
            try { return Path.GetPathRoot(Path.GetFullPath(_settings.OutputDirectory))?.TrimEnd('\\') ?? ""; }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { return ""; }
        }
    }
    public string OutputDriveFreeText
    {
        get
        {
            try
            {
                // A path with no root, or a drive that can't be read, shows a dash instead of a
                // size.
                return Path.GetPathRoot(Path.GetFullPath(_settings.OutputDirectory)) is { } root
                    ? BytesToTextConverter.Format(new DriveInfo(root).AvailableFreeSpace) : "—";
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
            {
                return "—";
            }
        }
    }
    public string RecoveryRootText => _settings.OutputDirectory;
    public string SelectedCountText
    {
        get
        {
            // "All n" appears only when the selected count equals the offered count and is above
            // zero: 5 offered and 5 selected reads "All 5", while 3 selected reads "3".
            var n = Categories.Count(c => c.IsSelected);
            var all = Categories.Count(c => c.IsOffered);
            return n == all && n > 0 ? Loc.F("All {0}", n) : n.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Where the chosen mode looks, in the order it looks there — shown before
    /// the scan starts so nobody has to guess why it takes as long as it does.</summary>
    public IReadOnlyList<LookPlace> LookPlaces
    {
        get
        {
            var list = new List<LookPlace>();
            // Skips a name already listed, so a place reachable two ways appears once, with the
            // icon it was first added with.
            void add(string icon, string name) { if (!list.Any(p => p.Name == name)) list.Add(new LookPlace { Icon = icon, Name = name }); }

            var d = Device;
            // With no device there is nowhere to look, so the list stays empty.
            if (d is null) return list;
            bool deep = SelectedMode == ScanMode.Deep, thorough = SelectedMode == ScanMode.Thorough;

            // Exactly one of imported, storage, Apple, deep or default is taken, in that order, so
            // an Apple device never gets the deep list.
            if (d.IsImported) add("\uE8E5", Loc.Label("Opened File"));
            else if (d.IsStorage)
            {
                add("\uE7F1", Loc.Label("Card Files"));
                if (deep || UseRawImage) add("\uEDA2", Loc.Label("Card Image"));
            }
            else if (d.IsApple)
            {
                add("\uEB9F", Loc.Label("Camera Roll"));
                add("\uE896", Loc.Label("Computer Backup"));
                // Thorough opens the app databases too.
                if (thorough) add("\uE8F1", Loc.Label("App Databases"));
            }
            else if (deep)
            {
                add("\uE721", Loc.Label("Inside Every File"));
                if (UseRawImage) add("\uEDA2", Loc.Label("Card Image"));
                if (ImageInternalStorage) add("\uEDA2", Loc.Label("Internal Storage"));
            }
            else
            {
                add("\uE8B7", Loc.Label("Shared Storage"));
                if (thorough)
                {
                    add("\uE74D", Loc.Label("Recycle Bin"));
                    add("\uEB9F", Loc.Label("Gallery Previews"));
                    add("\uE91B", Loc.Label("Thumbnails"));
                    add("\uE8F1", Loc.Label("App Databases"));
                    add("\uE7F4", Loc.Label("Device Records"));
                }
            }

            // Backups are listed for any mode but deep, and never for an imported file.
            if (IncludeBackups && !d.IsImported && !deep) add("\uE896", Loc.Label("Backups"));
            // The companion entry needs all three flags, and deep mode never lists it.
            if (UseCompanionApp && CanUseCompanion && !DirectRecords && !deep) add("\uE8EA", Loc.Label("MRP-Agent"));
            return list;
        }
    }

    /// <summary>
    /// Raises every computed summary that depends on the mode, category choices, settings or device
    /// store, since none of them notify on their own.
    /// </summary>
    private void RefreshModeSummary()
    {
        OnPropertyChanged(nameof(LookPlaces));
        OnPropertyChanged(nameof(SelectedCountText));
        OnPropertyChanged(nameof(OutputDriveText));
        OnPropertyChanged(nameof(OutputDriveFreeText));
        OnPropertyChanged(nameof(RecoveryRootText));
        OnPropertyChanged(nameof(HasPhone));
    }

    /// <summary>
    /// Without stage counts the elapsed time is shown instead.
    /// </summary>
    public string StepOfText => StageCount > 0 ? Loc.F("Step {0} of {1}", StageIndex, StageCount) : ElapsedText;

    public string TimeLeftText
    {
        get
        {
            // Shows the placeholder when no estimate makes sense: not running, paused, or already
            // at 100.
            if (!IsRunning || IsPaused || Progress >= 100) return Loc.Label("Scanning…");

            // The engine's own estimate of what is left comes first.
            if (_engineTimeLeft is { } engine && engine > TimeSpan.Zero)
                return Loc.F("About {0} left", Remaining(engine));

            // Otherwise: ignore the first half minute — too little has been measured to
            // extrapolate from, and a number that tumbles as it forms is worse than none.
            if (_progressSamples.Count < 2) return Loc.Label("Scanning…");
            // Peek returns the oldest sample, so the rate is measured over the longest window
            // kept. For example, 40 percent 60 seconds ago and 55 now gives 45 × 60 / 15 = 180
            // seconds left.
            var (since, start) = _progressSamples.Peek();
            var seconds = (DateTime.Now - since).TotalSeconds;
            var moved = Progress - start;
            // The minimum movement of 0.05 keeps a nearly stalled bar from producing a huge
            // estimate.
            if (seconds < 30 || moved <= 0.05) return Loc.Label("Scanning…");

            return Loc.F("About {0} left", Remaining(TimeSpan.FromSeconds((100 - Progress) * seconds / moved)));
        }
    }

    /// <summary>Seconds per stage for this device and mode, learned from the scans before
    /// it. Null means nothing measured yet.</summary>
    private IReadOnlyDictionary<string, double>? ExpectedStageSeconds(string deviceId, ScanMode mode) =>
        _settings.StageSeconds.GetValueOrDefault($"{deviceId}|{mode}")
        ?? _settings.StageSeconds.GetValueOrDefault($"*|{mode}");

    /// <summary>
    /// Blends 40 percent of the old time with 60 percent of the new one, rounded to a tenth: an old
    /// 100 s and a new 50 s give 70 s. A stage seen for the first time is stored as measured.
    /// </summary>
    private void LearnStageTimes(RecoveryResult r)
    {
        if (r.StageSeconds.Count == 0) return;
        // The timings are kept per device and per mode, so a device never seen still gets one.
        foreach (var key in new[] { $"{r.DeviceId}|{r.Mode}", $"*|{r.Mode}" })
        {
            if (!_settings.StageSeconds.TryGetValue(key, out var t)) _settings.StageSeconds[key] = t = new Dictionary<string, double>();
            foreach (var (stage, sec) in r.StageSeconds)
                t[stage] = t.TryGetValue(stage, out var old) ? Math.Round(old * 0.4 + sec * 0.6, 1) : sec;
        }
        // Caps the table at 60 keys by removing device-specific keys first in enumeration order;
        // this loop never removes the shared "*" keys.
        while (_settings.StageSeconds.Count > 60)
            _settings.StageSeconds.Remove(_settings.StageSeconds.Keys.First(k => !k.StartsWith('*')));
        // Persists the learned timings so later scans can use them.
        _settings.Save();
    }
    /// <summary>
    /// Replaces the contents of LiveGroups in place rather than assigning a new collection.
    /// </summary>
    internal void BuildLiveGroups()
    {
        LiveGroups.Clear();
        foreach (var g in NewLiveGroups()) LiveGroups.Add(g);
    }

    /// <summary>
    /// Builds one new group per known category on each call, so each phone panel gets its own
    /// objects. A group is picked when the mode shows it and some selected category maps to it.
    /// </summary>
    internal IEnumerable<LiveGroup> NewLiveGroups() =>
        ResultCategories.All.Select(t => new LiveGroup
        {
            Type = t,
            IsPicked = ResultCategories.ShownIn(SelectedMode, t) && Categories.Any(c => c.IsSelected && ResultCategories.Of(c.Type) == t)
        });
}
