/*
 * Runs the readiness checks for one device, gates and prepares its scan, and drives that scan
 * through start, pause, resume, stop and finish. RunChecksAsync fills Readiness and PrepTips and
 * sets CanStart, which enables StartScanAsync. That command passes the USB debugging gate, may
 * offer the agent app or a fresh iPhone backup, and then calls RunScanAsync. RunScanAsync runs the
 * recovery engine on a worker task under a cancellation source that Pause and StopAsync also
 * cancel, and _pauseRequested tells a pause from a stop when the result returns. A paused result
 * waits in _partial with its checkpoint id until ResumeAsync reruns it or StopAsync finishes it;
 * any other result goes to FinishAsync, which stores, saves and shows it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Devices;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Imported;
using GalteNia.Devices.Ios;
using GalteNia.Engine;
using GalteNia.Engine.Dfci;

namespace GalteNia.App.ViewModels;

public sealed partial class ScanViewModel : ObservableObject, IPageBack
{
    /// <summary>
    /// Rebuilds the checklist from scratch on each run. CanStart at the end is true only when no
    /// row failed, so a Warn row such as missing identity fields or low disk space still allows a
    /// start.
    /// </summary>
    [RelayCommand]
    private async Task RunChecksAsync()
    {
        IsChecking = true;
        Readiness.Clear();
        ReadinessItem link = new() { Title = Loc.Label("Device Connected") };
        ReadinessItem unlocked = new() { Title = Loc.Label("Allowed On The Device") };
        ReadinessItem identified = new() { Title = Loc.Label("Device Details Read") };
        ReadinessItem output = new() { Title = Loc.Label("Save Folder Ready") };
        ReadinessItem rawImage = new() { Title = Loc.Label("Card image available") };
        // The four fixed rows are added in this order. The card image row joins only when
        // UseRawImage is on, and a USB debugging row may be appended below, so the list holds four
        // to six rows.
        foreach (ReadinessItem i in new[] { link, unlocked, identified, output })
        {
            Readiness.Add(i);
        }
        if (UseRawImage)
        {
            Readiness.Add(rawImage);
        }

        // The device is looked up again in the store by its id, so a phone unplugged since it was
        // chosen fails the link row; the other device rows are then left as they were created.
        DeviceItem? current = Device is null ? null : Store.Find(Device.DeviceId);
        if (current is null)
        {
            link.State = CheckState.Fail;
            link.Detail = Loc.T("The device is no longer connected.");
        }
        else
        {
            link.State = CheckState.Pass;
            link.Detail = current.LinkText;
            // The row passes only when the device is ready. Its detail shows the access text on
            // success and the connection text otherwise.
            unlocked.State = current.IsReady ? CheckState.Pass : CheckState.Fail;
            unlocked.Detail = current.IsReady ? current.AccessText : current.ConnectionText;
            // Identity counts as known only when both the platform and the model line were
            // reported. Either one missing gives Warn rather than Fail, so it never blocks the
            // start.
            bool detailsKnown = current.Platform != MobilePlatform.Unknown && current.ModelLine != DeviceItem.NotReported;
            identified.State = detailsKnown ? CheckState.Pass : CheckState.Warn;
            identified.Detail = detailsKnown
                ? $"{current.ModelLine} · {current.OsText}"
                : Loc.T("Some identity fields were not reported; the scan can still run.");
            // A non-null answer for this model and mode adds a failing row, and that row alone
            // keeps CanStart false.
            if (RecoveryEngine.NeedsUsbDebugging(current.Model, SelectedMode) is not null)
            {
                Readiness.Add(new ReadinessItem
                {
                    Title = Loc.Label("USB Debugging"),
                    State = CheckState.Fail,
                    Detail = Loc.T("Needed for Deep and Raw. Turn it on, or choose Quick Scan."),
                });
            }
        }

        // Low disk space is a warning, not a reason to refuse the scan.
        string saveFolder = _settings.OutputDirectory;
        try
        {
            if (Directory.Exists(saveFolder))
            {
                // A file is written and deleted to prove the folder accepts writes, not just that
                // it exists; the random name avoids any existing file. When the folder does not
                // exist, the probe is skipped and only the free space on its drive root is
                // checked.
                string probe = Path.Combine(saveFolder, $".write-test-{Guid.NewGuid():N}");
                await File.WriteAllTextAsync(probe, "ok");
                File.Delete(probe);
            }
            string? root = Path.GetPathRoot(Path.GetFullPath(saveFolder));
            // A path with no root counts as 0 bytes free, which reports as low space.
            long free = root is null ? 0 : new DriveInfo(root).AvailableFreeSpace;
            OutputFreeText = Loc.F("{0} free on {1}", BytesToTextConverter.Format(free), root);
            // The threshold is 2 GiB (2 × 1024³ = 2,147,483,648 bytes). For example, 1.5 GiB free
            // gives Warn with a low-space detail, and 3 GiB gives Pass with the folder and its
            // free text.
            output.State = free < 2L * 1024 * 1024 * 1024 ? CheckState.Warn : CheckState.Pass;
            output.Detail = free < 2L * 1024 * 1024 * 1024
                ? Loc.F("Low disk space: {0}", OutputFreeText)
                : $"{saveFolder} · {OutputFreeText}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these four exception types mark the folder as failing; any other exception
            // leaves this method.
            output.State = CheckState.Fail;
            output.Detail = Loc.F("Cannot write to {0}: {1}", saveFolder, UserText.Reason(ex.Message));
        }

        if (UseRawImage)
        {
            // The image must be named and must exist on disk. When it does, the file name and size
            // are shown; a null path is already ruled out by that check.
            bool exists = !string.IsNullOrWhiteSpace(RawImagePath) && File.Exists(RawImagePath);
            rawImage.State = exists ? CheckState.Pass : CheckState.Fail;
            rawImage.Detail = exists
                ? Path.GetFileName(RawImagePath) + " · " + BytesToTextConverter.Format(new FileInfo(RawImagePath!).Length)
                : Loc.T("Choose the image file, or turn the card image option off.");
        }

        // Tips are built from the same re-read device, so a device that is gone leaves the tip
        // list empty.
        await BuildPrepTipsAsync(current);
        CanStart = Readiness.All(r => r.State != CheckState.Fail);
        IsChecking = false;
    }

    /// <summary>
    /// Fills PrepTips in display order. The list starts with a keep-connected line and ends with a
    /// do-not-use line, except for imported files, which get a single read-only tip instead.
    /// </summary>
    private async Task BuildPrepTipsAsync(DeviceItem? d)
    {
        PrepTips.Clear();
        if (d is null)
        {
            return;
        }
        if (d.IsImported)
        {
            PrepTips.Add("The file is only read. Keep it in place until you have saved.");
            return;
        }

        PrepTips.Add("Keep the phone connected and unlocked.");
        // Developer Options are probed only for a ready Android device without an MtpShellPath. A
        // failed probe adds no tip.
        if (d.IsAndroid && d.IsReady && d.Model.MtpShellPath is null)
        {
            Result<IReadOnlyList<DevSettingCheck>> probe =
                await DeveloperOptionsProbe.ReadAsync(_adb, d.DeviceId);
            // The tip appears only when Stay Awake is reported as explicitly Off; a missing or
            // unknown state adds nothing.
            if (probe.IsSuccess && probe.Value.Any(c => c is not null
                && c.Setting == DevSetting.StayAwake && c.State == DevSettingState.Off))
            {
                PrepTips.Add("Turn on Stay Awake in Developer Options so the screen stays on.");
            }
            // Matches RunScanAsync, where DirectRecords reads records without installing the
            // agent, so the agent tip shows only when DirectRecords is off.
            if (UseCompanionApp && CanUseCompanion && !DirectRecords)
            {
                PrepTips.Add("MRP-Agent opens on the phone. Tap Export My Data and allow each item.");
            }
        }
        if (d.IsApple)
        {
            PrepTips.Add("Tap Trust on the iPhone if asked. Call history needs an encrypted backup.");
        }
        // The Airplane Mode tip is only for modes other than Quick, on Apple devices or rooted
        // ones.
        if (SelectedMode != ScanMode.Quick && (d.IsApple || d.Model.Capabilities.IsRooted))
        {
            PrepTips.Add("Optional: Airplane Mode stops new messages from overwriting deleted ones.");
        }
        PrepTips.Add("Do not use the phone during the scan. You can pause and resume.");
    }

    /// <summary>
    /// Enabled only while CanStart, which RunChecksAsync sets.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartScanAsync()
    {
        // A refused gate has already navigated to Setup, so nothing starts.
        if (!await PassUsbDebuggingGateAsync())
        {
            return;
        }
        // The offers are skipped when resuming from a saved checkpoint.
        if (Device is not null && _resumeFrom is null)
        {
            await OfferWhatTheScanNeedsAsync(Device);
        }
        // Passes the checkpoint id when resuming, and null for a fresh scan.
        await RunScanAsync(_resumeFrom?.Id);
    }

    /// <summary>
    /// Over MTP alone only photos and videos can be read. The operator either narrows
    /// the scan to them, once per phone, or goes back to turn on USB debugging.
    /// </summary>
    private async Task<bool> PassUsbDebuggingGateAsync()
    {
        // The gate passes at once for any device that is not an MTP-only Android, and for a
        // resume.
        if (!PhonePhases.IsMtpOnlyAndroid(Device) || _resumeFrom is not null)
        {
            return true;
        }
        // With nothing selected, All returns true, so an empty selection counts as photos and
        // videos only.
        bool onlyMedia = Categories.Where(c => c.IsSelected)
            .All(c => c.Type is ArtifactType.Photo or ArtifactType.Video);
        // The question is skipped only when this phone was confirmed before and the selection is
        // still media only. Adding another category brings the dialog back.
        if (onlyMedia && _mtpMediaConfirmedFor == Device.DeviceId)
        {
            return true;
        }
        // A false answer sends the operator to Setup and stops the start.
        if (!await _dialogs.ConfirmAsync(
                Loc.Label("USB Debugging Is Off"),
                Loc.T("Only photos and videos can be read."),
                Loc.Label("Photos And Videos Only"),
                Loc.Label("Turn On USB Debugging")))
        {
            _state.Navigate(Page.Setup);
            return false;
        }
        // Accepting narrows the selection to photos and videos, clears every other category, and
        // records the phone so the question is not repeated.
        foreach (CategoryOption option in Categories)
        {
            option.IsSelected = option.Type is ArtifactType.Photo or ArtifactType.Video;
        }
        _mtpMediaConfirmedFor = Device.DeviceId;
        return true;
    }

    /// <summary>
    /// Before a scan starts, the operator is told what it needs on the device - the
    /// agent app on Android, a recent backup on an iPhone - and decides.
    /// </summary>
    private async Task OfferWhatTheScanNeedsAsync(DeviceItem d)
    {
        // Nothing is offered for imported files, for devices that are not ready, or in Raw mode.
        if (d.IsImported || !d.IsReady || SelectedMode == ScanMode.Raw)
        {
            return;
        }
        List<CategoryOption> selected = Categories.Where(c => c.IsSelected).ToList();
        // Every path through this branch returns, so a device that meets it never reaches the
        // iPhone backup offer. With AutoPrepareAgent set, the agent is chosen without a dialog.
        if (ShowAgentHint && d.Model.MtpShellPath is null)
        {
            if (_settings.AutoPrepareAgent)
            {
                UseCompanionApp = true;
                return;
            }
            // Lists the titles of the selected categories that only the agent can read, separated
            // by commas.
            string needs = string.Join(", ", selected
                .Where(c => AgentCategories.Contains(c.Type))
                .Select(c => c.Title));
            string message = Loc.F(
                    "Android lets only an app on the phone read {0}. With your permission, {1} is installed for this scan and the owner allows each category on the phone.",
                    needs, "MRP-Agent")
                + " "
                + (_settings.RemoveAgentAfterCollect
                    ? Loc.T("It is removed from the phone when the export has been collected.") + " "
                    : "")
                + Loc.T("Without it, these categories are skipped on this phone.");
            // Declining leaves UseCompanionApp as it was; it is not set to false.
            if (await _dialogs.ConfirmAsync(
                    Loc.T("Use MRP-Agent for these categories?"),
                    message,
                    Loc.Label("Use MRP-Agent"),
                    Loc.Label("Scan without them")))
            {
                UseCompanionApp = true;
            }
            return;
        }
        // A backup is offered only for an Apple device with IncludeBackups on and at least one
        // selected category that needs a backup.
        if (d.IsApple && IncludeBackups && selected.Any(c => BackupCategories.Contains(c.Type)))
        {
            DateTime? newest = NewestIosBackup(d.DeviceId);
            // A backup less than seven days old is used without asking. For example, one written
            // three days ago returns here, and one from ten days ago leads to the offer.
            if (newest is not null && DateTime.UtcNow - newest.Value < TimeSpan.FromDays(7))
            {
                return;
            }
            // The text differs for no backup and for an old one. The old backup's date is shown in
            // local time in the current culture's general short format.
            string message =
                (newest is null
                    ? Loc.F("Messages, chats, contacts, call history and app data on {0} can only be read from a backup on this PC, and none was found.", d.DisplayName)
                    : Loc.F("The newest backup of {0} on this PC is from {1}: anything newer is not in it.",
                        d.DisplayName, newest.Value.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)))
                + " " + Loc.T(
                "Making a backup now takes from a few minutes to an hour. Keep the iPhone unlocked and connected; it may ask for its passcode. Call history is included only when backup encryption is on.");
            // Only the primary answer makes a backup; otherwise the scan goes on with whatever
            // backup exists.
            if (await _dialogs.ConfirmAsync(
                    newest is null ? Loc.T("Make an iPhone backup first?") : Loc.T("Make a new iPhone backup first?"),
                    message,
                    Loc.Label("Make backup now"),
                    newest is null ? Loc.Label("Scan without it") : Loc.Label("Use the older backup")))
            {
                await MakeIosBackupAsync(d);
            }
        }
    }

    /// <summary>
    /// The newest backup of this UDID visible here: MobileSync and this application's
    /// own backup area.
    /// </summary>
    private DateTime? NewestIosBackup(string udid)
    {
        // Gathers candidate Manifest.db paths from the system backup folders and from this
        // application's own folder. It returns the newest last-write time in UTC, or null when
        // none exists.
        List<string> manifests = [];
        try
        {
            // Only existing roots are read, and in each one only subfolders whose name IsBackupOf
            // matches this UDID.
            foreach (string root in RecoveryEngine.MobileSyncFolders().Where(Directory.Exists))
            {
                manifests.AddRange(Directory.EnumerateDirectories(root)
                    .Where(dir => RecoveryEngine.IsBackupOf(Path.GetFileName(dir), udid))
                    .Select(dir => Path.Combine(dir, "Manifest.db")));
            }
            string own = DeviceBackupFolder(udid);
            if (Directory.Exists(own))
            {
                // In the application's own folder, Manifest.db is searched at any depth.
                manifests.AddRange(Directory.EnumerateFiles(own, "Manifest.db", SearchOption.AllDirectories));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // What could not be listed is not there; making a fresh backup is the offer.
        }
        // Paths gathered before a listing error are still used. Folders without a manifest drop
        // out here, and an empty list gives null, which the caller treats as no backup.
        List<DateTime> stamps = manifests.Where(File.Exists).Select(File.GetLastWriteTimeUtc).ToList();
        return stamps.Count > 0 ? stamps.Max() : null;
    }

    private string DeviceBackupFolder(string deviceId)
    {
        // NewestIosBackup and MakeIosBackupAsync both use this path, so a backup made here is
        // found by the next check.
        return Path.Combine(DeviceFolder(deviceId), "backups");
    }

    /// <summary>
    /// Makes an iPhone backup where the scan will look for it. Anything short of a
    /// finished backup is reported, and the scan then runs without it.
    /// </summary>
    private async Task MakeIosBackupAsync(DeviceItem d)
    {
        string dir = DeviceBackupFolder(d.DeviceId);
        try
        {
            // If the folder cannot be created, the error is shown and no backup is started.
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await _dialogs.AlertAsync(Loc.T("The backup was not made"), ex.Message, isError: true);
            return;
        }

        AddLog("Making an iPhone backup", LogKind.Running, dir);
        // The window has only a stop button, because SecondaryText is null.
        var prompt = new ConfirmDialogViewModel(_dialogs)
        {
            Title = Loc.F("Backing up {0}", d.DisplayName),
            Message = Loc.T("Keep the iPhone unlocked and connected. If it asks for its passcode, enter it on the iPhone. This window closes by itself when the backup finishes."),
            PrimaryText = Loc.Label("Stop and scan without it"),
            SecondaryText = null,
            Status = Loc.T("Backing up…"),
        };
        // The window closes by itself when the backup ends; stopping it from the
        // window cancels the backup.
        Task<bool> stopped = _dialogs.ShowAsync(prompt);
        using CancellationTokenSource cts = new();
        // The backup runs on a worker thread with the token, so it can race the window's task.
        Task<Result> backup = Task.Run(() => _apple.BackupAsync(d.DeviceId, dir, null, cts.Token));
        // When the window's task finishes first, the backup is cancelled and then awaited. Only
        // cancellation is swallowed there, so the backup has ended before the method returns.
        if (await Task.WhenAny(stopped, backup) == stopped)
        {
            await cts.CancelAsync();
            try { await backup; } catch (OperationCanceledException) { }
            AddLog("iPhone backup stopped; scanning without it", LogKind.Warning);
            return;
        }
        // When the backup finishes first, the window is closed only if it is still the current
        // dialog, so a dialog opened over it is not closed.
        if (_dialogs.Current == prompt)
        {
            _dialogs.Close(false);
        }
        Result result;
        try
        {
            result = await backup;
        }
        catch (OperationCanceledException)
        {
            // A cancellation is turned into a failed result so that it is logged and shown like
            // any other failure.
            result = GalteNia.Core.Common.Result.Fail("The backup was stopped.");
        }
        if (result.IsSuccess)
        {
            AddLog("iPhone backup made", LogKind.Success, Loc.T("This scan reads it."));
            return;
        }
        AddLog("iPhone backup failed; scanning without it", LogKind.Warning, result.Error);
        // After a failure, the scan still goes on. The operator sees the error followed by a note
        // on what can still be read.
        await _dialogs.AlertAsync(
            Loc.T("The backup was not made"),
            result.Error + Environment.NewLine + Environment.NewLine + Loc.T(
                "The scan continues with what the iPhone shares directly (photos and videos). You can also make a backup with Apple Devices or iTunes and scan again."));
    }

    /// <summary>
    /// Runs one scan, either fresh or resumed from a checkpoint id. Results come back in three
    /// ways: a failure goes to Failed, a paused result is held for resume, and anything else goes
    /// to FinishAsync.
    /// </summary>
    private async Task RunScanAsync(string? resumeId)
    {
        if (Device is null)
        {
            return;
        }
        // A finished scan and a fresh start both leave the clock at zero. A pause
        // keeps the time already spent and resumes from there.
        if (resumeId is null || resumeId != _resumeCheckpointId)
        {
            // Resuming a checkpoint other than the one just paused, for example one picked from
            // Home, also counts time from zero.
            ResetTelemetry();
            _elapsedBeforeRun = TimeSpan.Zero;
        }
        Step = ScanStep.Running;
        IsRunning = true;
        IsPaused = false;
        IsMulti = false;
        _pauseRequested = false;
        // A new source for each run; Pause, StopAsync and PauseForExitAsync cancel this one.
        _cts = new CancellationTokenSource();
        // Together with _elapsedBeforeRun, this start time gives the total elapsed time across
        // pauses.
        _runStarted = DateTime.Now;
        _timer.Start();
        // A new scan folder is made only for a fresh start; any resume writes into the existing
        // folder.
        if (resumeId is null && _resumeFrom is null)
        {
            // One folder per scan, so nothing from an earlier scan is overwritten.
            _scanFolder = NewScanFolder(Device.DeviceId);
            OnPropertyChanged(nameof(OutputDirectory));
        }
        string caseId = await EnsureCaseAsync();
        if (resumeId is null)
        {
            // The previous agent export is cleared on a fresh start, so it is not credited to this
            // scan. A resume keeps it.
            _agentBundle = null;
        }
        // On a fresh start with the agent usable, DirectRecords only logs a note. Otherwise the
        // agent runs for the categories that need it.
        if (UseCompanionApp && CanUseCompanion && resumeId is null && DirectRecords)
        {
            AddLog(Loc.T("Contacts, calls and messages are read straight from the phone; nothing is installed or copied on it"));
        }
        else if (UseCompanionApp && CanUseCompanion && resumeId is null)
        {
            // The agent is asked only for the categories it is needed for; if there
            // are none, nothing is installed.
            var wanted = MrpAgent.CategoriesFor(BuildRequest(Device.DeviceId, caseId, OutputDirectory));
            if (wanted.Count > 0)
            {
                await RunCompanionAsync(Device, wanted);
            }
            else
            {
                AddLog(Loc.F("{0} not needed for what you chose", "MRP-Agent"));
            }
        }
        // The phone is told a scan is running.
        if (Device is { IsAndroid: true, IsImported: false, Model.MtpShellPath: null })
        {
            _link.ShowAsync(Device.DeviceId, "scanning");
            _link.Report(Device.DeviceId, "scanning", 0, ModeTitle);
        }
        // The resume id goes into the request so the engine continues from that checkpoint.
        RecoveryRequest request = BuildRequest(Device.DeviceId, caseId, OutputDirectory, resumeId);
        AddLog(resumeId is not null ? Loc.Label("Scan resumed") : Loc.Label("Scan started"), detail: ModeTitle + " · " + Device.DisplayName);
        // Progress<T> posts OnProgress to the synchronization context captured here, so updates
        // return to the thread that started the scan.
        Progress<ScanProgress> progress = new(OnProgress);
        Result<RecoveryResult> outcome;
        try
        {
            // The engine runs on the thread pool. A pause or stop that the engine handles comes
            // back as a result with Cancelled set, which is checked below.
            outcome = await Task.Run(() => _recover.Engine.RunAsync(request, progress, _cts.Token));
        }
        catch (OperationCanceledException)
        {
            outcome = GalteNia.Core.Common.Result.Fail<RecoveryResult>("The scan was cancelled before it started.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            outcome = GalteNia.Core.Common.Result.Fail<RecoveryResult>(ex.Message);
        }
        finally
        {
            // Runs for every outcome, including unlisted exceptions. It adds this run's time and
            // clears IsRunning, which PauseForExitAsync waits for.
            _timer.Stop();
            _elapsedBeforeRun += DateTime.Now - _runStarted;
            IsRunning = false;
        }

        if (outcome.IsFailure)
        {
            AddLog("Scan failed", LogKind.Error, outcome.Error);
            // A null error falls back to a localized unknown-error text.
            ErrorMessage = UserText.Plain(outcome.Error, outcome.Error is null ? Loc.T("Unknown error.") : null);
            ClearBackupPassword();
            Step = ScanStep.Failed;
            if (Device is not null)
            {
                _link.Report(Device.DeviceId, "ready", 0, "");
            }
            return;
        }

        RecoveryResult r = outcome.Value;
        if (Device is not null)
        {
            // The phone shows ready after any cancel, whether pause or stop, and shows done with
            // 100 only after a full run.
            _link.Report(Device.DeviceId, r.Cancelled ? "ready" : "done", 100,
                Loc.F("{0:N0} items found", r.TotalCount));
        }
        // The agent is removed only after a complete, uncancelled scan; the call is not awaited.
        if (Device is not null && r.Completed && !r.Cancelled)
        {
            // The agent's work is done, so it can be removed.
            RemoveAgentWhenDoneAsync(Device.Model);
        }
        // Where the scan reported no device facts, what the phone said about itself
        // is listed instead.
        MobileDevice? model = Device?.Model;
        // Facts come from the model only when the engine reported none.
        if (model is not null && r.DeviceFacts.Count == 0)
        {
            Fact("Device Model", string.IsNullOrWhiteSpace(model.ModelCode)
                ? model.Model : $"{model.Model} ({model.ModelCode})");
            Fact("Manufacturer", model.Manufacturer);
            Fact(model.Platform is MobilePlatform.Ios or MobilePlatform.IPadOs ? "iOS" : "Android",
                model.OsVersion);
            // Without a reported serial, the device id is used unless it contains a colon, in
            // which case no serial is given.
            Fact("Serial No.", model.SerialNumber
                ?? (model.DeviceId.Contains(':') ? null : model.DeviceId));
            Fact("IMEI", model.Imei);
            // Storage is listed only when the total is known and above zero.
            Fact("Storage", model.TotalStorageBytes is > 0
                ? BytesToTextConverter.Format(model.TotalStorageBytes.Value) : null);
            Fact("Encryption", model.Capabilities.EncryptedAtRest ? "On (Phone Encrypted)" : "Off");
            Fact("Root Access", model.Capabilities.IsRooted ? "Rooted" : "Not Rooted");
            Fact("Connection", DeviceMonitor.IsNetworkSerial(model.DeviceId) ? "Wi-Fi (Wireless Debugging)" : "USB Cable");
        }
        // When an agent export was collected, the result is flagged and a warning records how
        // those records were read.
        if (_agentBundle is not null)
        {
            r.AgentCollected = true;
            r.Warnings.Add("Contacts, call history and messages were read on the phone by MRP-Agent with the owner's permission.");
        }
        // Cleared after every result, so the next start is fresh unless a checkpoint is chosen
        // again.
        _resumeFrom = null;
        OnPropertyChanged(nameof(IsResuming));
        // Warnings already shown are not added twice.
        foreach (string w in r.Warnings.Select(UserText.Detail).OfType<string>().Where(w => !Warnings.Contains(w)))
        {
            // Each warning text is added only once across runs of this view.
            Warnings.Add(w);
        }
        // A cancel counts as a pause only when a pause was asked for and the engine returned a
        // checkpoint. A pause before any checkpoint was written ends as a stopped scan.
        if (r.Cancelled && _pauseRequested && r.CheckpointId is not null)
        {
            // The partial result is kept so StopAsync can finish a paused scan at once.
            _partial = r;
            _resumeCheckpointId = r.CheckpointId;
            IsPaused = true;
            AddLog("Scan paused by operator", LogKind.Paused, Loc.F("{0:N0} items so far. Resume continues from here.", r.TotalCount));
            await ReloadCheckpointsAsync();
            return;
        }
        // Stopped is true for any cancel that did not become a pause.
        await FinishAsync(r, stopped: r.Cancelled);
    }

    /// <summary>
    /// Only the step, the progress and the count are sent to the phone; the items
    /// themselves are not.
    /// </summary>
    private void ReportToPhone()
    {
        // Runs only during a scan, and only for non-imported Android devices.
        if (!IsRunning || Device is not { IsAndroid: true, IsImported: false })
        {
            return;
        }
        string detail = ModeTitle + " · " + Loc.F("{0:N0} items found", Found);
        // Rounds away from zero, so 42.5 % is sent as 43 instead of the 42 that banker's rounding
        // would give.
        _link.Report(Device.DeviceId, "scanning", (int)Math.Round(Progress, MidpointRounding.AwayFromZero), detail);
    }

    private void OnTick()
    {
        // Elapsed time is the time from earlier runs plus the current run.
        ElapsedText = Format(_elapsedBeforeRun + (DateTime.Now - _runStarted));
        ReportToPhone();
        // The graphs are sampled every second tick.
        if (++_tick % 2 == 0)
        {
            // _tick rises on every call, and samples are taken on every second call.
            Push(FoundSeries, Found);
            // The rate is the item count since the last sample times 30, clamped at zero. For
            // example, 12 new items plot 360.
            Push(RateSeries, Math.Max(0, Found - _lastSampleFound) * 30.0);
            _lastSampleFound = Found;
        }
    }

    private static void Push(ObservableCollection<double> series, double v)
    {
        series.Add(v);
        // Keeps the newest 90 samples and drops the oldest first.
        while (series.Count > 90)
        {
            series.RemoveAt(0);
        }
    }

    [RelayCommand]
    private void Pause()
    {
        // Ignored when nothing runs and for multi-phone scans.
        if (!IsRunning || IsMulti)
        {
            return;
        }
        // The flag is set before the cancel, so RunScanAsync treats the cancelled result as a
        // pause.
        _pauseRequested = true;
        StageText = Loc.Label("Pausing — saving progress…");
        _cts?.Cancel();
    }

    /// <summary>
    /// Closing the window pauses a running scan, as the Pause button does, and waits
    /// up to the timeout for it to stop.
    /// </summary>
    public async Task PauseForExitAsync(TimeSpan timeout)
    {
        // A running multi-phone scan is cancelled without the pause flag, and nothing waits for it
        // to end.
        if (!IsRunning || IsMulti)
        {
            if (IsRunning)
            {
                _cts?.Cancel();
            }
            return;
        }
        Pause();
        System.Diagnostics.Stopwatch waited = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 100 ms until IsRunning is cleared or the timeout passes, and returns either
        // way.
        while (IsRunning && waited.Elapsed < timeout)
        {
            await Task.Delay(100);
        }
    }

    [RelayCommand]
    private Task ResumeAsync()
    {
        // Without a paused checkpoint, nothing happens.
        return _resumeCheckpointId is not null ? RunScanAsync(_resumeCheckpointId) : Task.CompletedTask;
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        if (!await _dialogs.ConfirmAsync(
                "Stop the scan?",
                Loc.T("Items found so far are kept and you can review them. Your progress is saved, so the scan can still be resumed later from Home."),
                Loc.Label("Stop scan"),
                Loc.Label("Keep scanning"),
                isDestructive: true))
        {
            return;
        }
        // A paused scan has no task left to observe the cancel, so the visible
        // progress is finished immediately.
        StopPhoneAgents();
        // A paused scan is finished at once as stopped from its partial result.
        if (IsPaused && _partial is not null)
        {
            await FinishAsync(_partial, stopped: true);
            return;
        }
        // This path does not set the pause flag, so the running scan ends through FinishAsync as
        // stopped.
        StageText = Loc.Label("Stopping…");
        _cts?.Cancel();
    }

    /// <summary>
    /// Tells each phone the scan is over, so none is left showing a scan as running.
    /// </summary>
    private void StopPhoneAgents()
    {
        // In a multi-phone scan, every phone is reset, and the single Device is not touched.
        if (IsMulti)
        {
            foreach (MultiPhoneVm phone in MultiPhones)
            {
                _link.Report(phone.DeviceId, "ready", 0, "");
            }
            return;
        }
        if (Device is not null)
        {
            _link.Report(Device.DeviceId, "ready", 0, "");
        }
    }

    /// <summary>
    /// Stores and saves the result, builds the rows and may open or export the results. Progress is
    /// set to 100 and stage times are learned only for a complete, uncancelled, unstopped scan.
    /// </summary>
    private async Task FinishAsync(RecoveryResult r, bool stopped)
    {
        IsPaused = false;
        WasStopped = stopped;
        ClearBackupPassword();
        Result = r;
        _state.LastResult = r;
        _partial = null;
        if (!stopped && r.Completed && !r.Cancelled)
        {
            Progress = 100;
            LearnStageTimes(r);
        }
        AddLog(stopped ? Loc.Label("Scan stopped") : Loc.Label("Scan completed"),
            stopped ? LogKind.Warning : LogKind.Success,
            Loc.F("{0:N0} items · {1:N0} verified · {2:N0} reconstructed · {3}",
                r.TotalCount, r.VerifiedCount, r.ReconstructedCount, Format(r.Duration)));
        try
        {
            // The result is saved only when a case is open. These three error types become a
            // warning instead of ending the finish.
            string? caseId = _state.CurrentCaseId;
            if (caseId is not null)
            {
                await _cases.SaveResultAsync(caseId, r, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or IOException)
        {
            Warnings.Add(Loc.F("The result could not be saved: {0}", UserText.Reason(ex.Message)));
        }
        BuildResultRows(r);
        // A stopped scan keeps the last progress value.
        Progress = stopped ? Progress : 100;
        Step = ScanStep.Completed;
        await ReloadCheckpointsAsync();
        // The results page opens only for an unstopped scan that found items, and only when the
        // Scan page is active or SaveEverything is on.
        if (!stopped && r.TotalCount > 0 && (_state.ActivePage == Page.Scan || SaveEverything))
        {
            _state.OpenResults(null, null);
        }
        // With SaveEverything on, every item of a full, uncancelled scan is recovered to the save
        // folder after the results open.
        if (!stopped && r.Completed && !r.Cancelled && r.TotalCount > 0 && SaveEverything)
        {
            await _recover.RecoverAllToAsync(SaveFolderText);
        }
    }
}
