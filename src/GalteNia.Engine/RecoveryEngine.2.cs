using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Engine.Dumps;
using GalteNia.Engine.Util;

namespace GalteNia.Engine;

/// <summary>Executes scans and coordinates extractors.</summary>
public sealed class RecoveryEngine : IRecoveryEngine
{
    private readonly IDeviceMonitor _monitor;
    private readonly IDeviceSessionFactory _sessionFactory;
    private readonly IEnumerable<IArtifactExtractor> _extractors;
    private readonly ICheckpointStore _checkpoints;
    private readonly ILogger<RecoveryEngine> _log;

    /// <summary>How often a stage that can resume mid-stage is checkpointed while it runs.</summary>
    internal TimeSpan CheckpointInterval { get; set; } = TimeSpan.FromSeconds(30);

    public RecoveryEngine(IDeviceMonitor monitor, IDeviceSessionFactory sessionFactory,
        IEnumerable<IArtifactExtractor> extractors, ICheckpointStore checkpoints, ILogger<RecoveryEngine> log)
    { _monitor = monitor; _sessionFactory = sessionFactory; _extractors = extractors; _checkpoints = checkpoints; _log = log; }

    // One scan per device at a time; a second request while it runs is refused.
    private readonly ConcurrentDictionary<string, byte> _running = new(StringComparer.OrdinalIgnoreCase);

    public async Task<Result<RecoveryResult>> ScanAsync(ScanRequest request,
        IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        // Normalise the device id, so an "mtp:" prefixed id and the plain one map to the same scan.
        var key = (request.DeviceId.StartsWith("mtp:", StringComparison.Ordinal) ? request.DeviceId[4..] : request.DeviceId)
            .Replace("-", "", StringComparison.Ordinal);
        // The key is released in the finally below, so a failed or cancelled scan does not block
        // the next request for the device.
        if (!_running.TryAdd(key, 0))
            return Result.Fail<RecoveryResult>("A scan of this device is already running. Wait for it to finish, or stop it first.");
        // One scratch directory per scan, removed when the scan ends, is cancelled or fails.
        var workDir = SecureTemp.NewDirectory("scan-");
        try { return await ScanCoreAsync(request, progress, workDir, ct).ConfigureAwait(false); }
        finally
        {
            _running.TryRemove(key, out _);
            try { Directory.Delete(workDir, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { _log.LogWarning(ex, "scan scratch {Dir} not removed", workDir); }
        }
    }

    private async Task<Result<RecoveryResult>> ScanCoreAsync(ScanRequest request,
        IProgress<ScanProgress>? progress, string workDir, CancellationToken ct)
    {
        // The lookup uses the raw request id, not the normalised key, so the id must match a
        // connected device's id exactly.
        var device = _monitor.CurrentDevices.FirstOrDefault(d => d.DeviceId == request.DeviceId);
        if (device is null) return Result.Fail<RecoveryResult>("Device not connected.");
        var needsDebugging = NeedsUsbDebugging(device, request.Mode);
        if (needsDebugging is not null) return Result.Fail<RecoveryResult>(needsDebugging);
        // The checkpoint is checked before the session is created, so a resume that
        // cannot work fails before the device is opened.
        ScanCheckpoint? resume = null;
        var resumeId = request.ResumeCheckpointId;
        if (resumeId is not null)
        {
            try { resume = await _checkpoints.LoadAsync(request.OutputDirectory, resumeId, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or ArgumentException)
            {
                return Result.Fail<RecoveryResult>($"Checkpoint '{resumeId}' is unreadable ({ex.Message}); start a new scan.");
            }
            if (resume is null)
                return Result.Fail<RecoveryResult>($"Checkpoint '{resumeId}' not found in this scan's output folder ('{request.OutputDirectory}'); start a new scan.");
            var mismatch = CheckpointMismatch(resume, request);
            if (mismatch is not null)
                return Result.Fail<RecoveryResult>($"Cannot resume checkpoint '{resumeId}': {mismatch}.");
        }

        var session = await _sessionFactory.CreateAsync(device, ct).ConfigureAwait(false);
        if (session.IsFailure) return Result.Fail<RecoveryResult>(session.Error);
        // The session is disposed when this method returns, on every path after this line.
        await using var s = session.Value;
        var init = await s.InitializeAsync(ct).ConfigureAwait(false);
        if (init.IsFailure) return Result.Fail<RecoveryResult>("Device session init failed: " + init.Error);

        var result = new RecoveryResult { DeviceId = request.DeviceId, DeviceName = device.DisplayName, Mode = request.Mode, OutputDirectory = request.OutputDirectory, StartedUtc = DateTimeOffset.UtcNow };
        var context = new ExtractionContext { Request = request, Session = s, WorkingDirectory = workDir, Progress = progress };

        if (request.IncludeLocalBackups) DiscoverBackups(context, device, result);

        // The stages this scan will run, and the artifacts already recovered before an
        // earlier, interrupted run stopped. A new scan id has neither: it starts clean.
        var checkpointId = resume?.Id ?? Guid.NewGuid().ToString("N");
        var completedStages = new HashSet<string>(resume?.CompletedStages ?? [], StringComparer.Ordinal);
        var completedArtifacts = new List<RecoveredArtifact>(resume?.Artifacts ?? []);
        var completedWarnings = new List<string>(resume?.Warnings ?? []);
        if (resume is not null)
        {
            result.ResumedFromCheckpointId = resume.Id;
            result.Artifacts.AddRange(completedArtifacts);
            result.Warnings.AddRange(completedWarnings);
            result.Warnings.Add($"Resumed from checkpoint {resume.Id} (saved {resume.UpdatedUtc:u}): {completedStages.Count} completed stage(s) restored, not re-run.");
        }

        // One notice per scan, not one per failed save.
        var checkpointSaveFailed = false;

        // Snapshot the scan, optionally with a stage in progress and the artifacts it has
        // staged so far. A save that fails must not abort the scan: it is reported once,
        // and the scan continues.
        async Task Checkpoint(string? inProgressStage,
            IReadOnlyList<RecoveredArtifact> inProgressArtifacts)
        {
            var cp = new ScanCheckpoint
            {
                Id = checkpointId,
                DeviceId = request.DeviceId,
                CaseId = request.CaseId ?? "",
                Mode = request.Mode,
                OutputDirectory = request.OutputDirectory,
                CreatedUtc = resume?.CreatedUtc ?? result.StartedUtc,
                UpdatedUtc = DateTimeOffset.UtcNow,
                CompletedStages = completedStages,
                Artifacts = completedArtifacts,
                Warnings = completedWarnings,
                InProgressStage = inProgressStage,
                InProgressArtifacts = inProgressArtifacts.ToList(),
                CarveOffsets = new Dictionary<string, long>(context.CarveOffsets),
                ArtifactsSoFar = result.TotalCount,
            };
            // CancellationToken.None lets the save made after a cancellation still finish.
            // Otherwise the cancelled scan would lose its own resume point.
            try { await _checkpoints.SaveAsync(cp, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "checkpoint save failed for {Device}", request.DeviceId);
                if (!checkpointSaveFailed)
                    result.Warnings.Add($"Checkpoint could not be saved ({ex.Message}); this scan cannot be resumed if interrupted.");
                // The flag is set after the first failure, so the warning is added once per scan.
                // It also stops the scan from offering a checkpoint at the end.
                checkpointSaveFailed = true;
            }
        }

        // An extractor runs only if it produces at least one requested type and accepts this
        // context. Order follows the injected sequence.
        var extractors = _extractors.Where(e => e.Produces.Any(request.Wants))
            .Where(e => e.CanHandle(context)).ToList();
        var countsByType = new Dictionary<ArtifactType, int>();
        // Seed with what the restored scan already recovered, so a resumed scan's counts
        // include its restored artifacts.
        foreach (var a in result.Artifacts) countsByType[ResultCategories.Of(a)] = countsByType.GetValueOrDefault(ResultCategories.Of(a)) + 1;
        _log.LogInformation("Running {Count} extractors for {Device}", extractors.Count, device.DisplayName);
        var stageIndex = 0;
        foreach (var extractor in extractors)
        {
            // The number advances before the completed-stage skip, so a resumed scan numbers its
            // stages exactly as the interrupted run did.
            var stageNumber = ++stageIndex;
            // Stages a prior interrupted run had finished were restored above and are not re-run.
            if (completedStages.Contains(extractor.Name)) continue;
            // Cancellation seen between stages saves a snapshot with no stage in progress. Only
            // finished stages are kept.
            if (ct.IsCancellationRequested) { result.Cancelled = true; await Checkpoint(null, []).ConfigureAwait(false); break; }

            // Continue a stage mid-way only when the checkpoint stopped inside this very
            // stage and the extractor supports it; otherwise start it with no offsets.
            var resumeMidStage = resume?.InProgressStage == extractor.Name && extractor.CanResumeMidStage;
            // Offsets are cleared on every stage, so one extractor never starts from another's
            // saved positions.
            context.CarveOffsets.Clear();
            var staged = new List<RecoveredArtifact>();
            if (resumeMidStage)
            {
                foreach (var (key, position) in resume!.CarveOffsets) context.CarveOffsets[key] = position;
                staged.AddRange(resume.InProgressArtifacts);
                // Restored in-progress artifacts go into both staged and the result. The next
                // snapshot of this stage then still includes them, and they count as found.
                result.Artifacts.AddRange(resume.InProgressArtifacts);
            }
            if (resumeMidStage) foreach (var a in resume!.InProgressArtifacts) countsByType[ResultCategories.Of(a)] = countsByType.GetValueOrDefault(ResultCategories.Of(a)) + 1;

            // This is the fraction at the start of a stage, counting only earlier stages. Stage 3
            // of 4 reports (3 − 1) / 4 = 0.5. Math.Max keeps an empty extractor list from dividing
            // by zero.
            progress?.Report(new ScanProgress { DeviceId = request.DeviceId, Stage = extractor.Name, Fraction = (double)(stageNumber - 1) / Math.Max(1, extractors.Count), ArtifactsFound = result.TotalCount, StageIndex = stageNumber, StageCount = extractors.Count, CountsByType = new Dictionary<ArtifactType, int>(countsByType) });

            // Throttle per-item progress so large IPAs/backups don't flood the UI.
            var interrupted = false;
            var throttle = System.Diagnostics.Stopwatch.StartNew();
            var stageCheckpointClock = System.Diagnostics.Stopwatch.StartNew();
            // Items added to the result before this line are excluded from this stage's progress,
            // so the stage's slice starts empty.
            var stageItemBase = result.TotalCount;
            try
            {
                await foreach (var artifact in extractor.ExtractAsync(context, ct).ConfigureAwait(false))
                {
                    // Rejected artifacts are dropped before hashing, so they are never hashed,
                    // counted or checkpointed.
                    if (!request.Accepts(artifact)) continue;
                    var recovered = artifact;
                    // Only artifacts with an output file that exists on disk get a hash. Others
                    // keep their Sha256 as the extractor set it.
                    if (request.HashArtifacts && recovered.OutputPath is { } artPath && File.Exists(artPath))
                    {
                        recovered = recovered with { Sha256 = await Hashing.Sha256FileAsync(artPath, ct).ConfigureAwait(false) };
                    }
                    result.Artifacts.Add(recovered);
                    staged.Add(recovered);
                    // Tallied by result category.
                    countsByType[ResultCategories.Of(recovered)] = countsByType.GetValueOrDefault(ResultCategories.Of(recovered)) + 1;
                    if (throttle.ElapsedMilliseconds >= 150)
                    {
                        throttle.Restart();
                        progress?.Report(new ScanProgress { DeviceId = request.DeviceId, Stage = extractor.Name, Fraction = StageFraction(stageNumber, extractors.Count, result.TotalCount - stageItemBase), ArtifactsFound = result.TotalCount, CurrentItem = recovered.Title, StageIndex = stageNumber, StageCount = extractors.Count, CountsByType = new Dictionary<ArtifactType, int>(countsByType) });
                    }
                    // Only a stage whose position can be saved mid-drain takes these
                    // periodic snapshots, once per CheckpointInterval.
                    if (extractor.CanResumeMidStage && stageCheckpointClock.Elapsed >= CheckpointInterval)
                    {
                        // The snapshot marks this stage as in progress with everything staged so
                        // far. A resume continues from the saved carve offsets instead of
                        // restarting the stage.
                        await Checkpoint(extractor.Name, staged).ConfigureAwait(false);
                        stageCheckpointClock.Restart();
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                result.Cancelled = true;
                interrupted = true;
            }
            catch (Exception ex)
            {
                // A failing extractor becomes a warning and its stage still counts as completed
                // below. A resume will not re-run it.
                context.Warnings.Add($"{extractor.Name}: {ex.Message}");
                _log.LogWarning(ex, "extractor {Name} failed", extractor.Name);
            }

            // Warnings always reach the result. They are kept for resume only when the stage
            // completed, so an interrupted stage's warnings are not carried into the next run.
            result.Warnings.AddRange(context.Warnings);
            if (!interrupted)
            {
                // Only a stage that was not interrupted counts as completed.
                completedStages.Add(extractor.Name);
                // Only finished stages feed the checkpoint's completed artifacts. An interrupted
                // stage's items are saved as in progress instead.
                completedArtifacts.AddRange(staged);
                completedWarnings.AddRange(context.Warnings);
            }
            context.Warnings.Clear();
            // A snapshot is taken after every stage. An interrupted stage is recorded by name. Its
            // staged items are kept only if the extractor can resume mid-stage; otherwise that
            // stage restarts from nothing.
            await Checkpoint(interrupted ? extractor.Name : null, interrupted && extractor.CanResumeMidStage ? staged : []).ConfigureAwait(false);
            if (interrupted) break;
        }

        // A cancelled scan never reports "Completed" or a fraction of 1.
        if (!result.Cancelled)
            progress?.Report(new ScanProgress { DeviceId = request.DeviceId, Stage = "Completed", Fraction = 1, ArtifactsFound = result.TotalCount, StageIndex = extractors.Count, StageCount = extractors.Count, CountsByType = new Dictionary<ArtifactType, int>(countsByType) });

        // Mark identical items over the complete set: artifacts arrive per extractor, so
        // a copy found earlier in the run cannot see the same item found later.
        result.DuplicateCount = DuplicateDetector.Mark(result.Artifacts);
        result.CompletedUtc = DateTimeOffset.UtcNow;
        result.Completed = !result.Cancelled;
        if (result.Completed)
        {
            // The scan reached its end: nothing to resume.
            try { await _checkpoints.DeleteAsync(request.OutputDirectory, checkpointId, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { _log.LogWarning(ex, "could not delete finished checkpoint {Id}", checkpointId); }
        }
        else if (!checkpointSaveFailed)
        {
            // Only offer a checkpoint to resume if its saves succeeded.
            result.CheckpointId = checkpointId;
        }

        return Result.Ok(result);
    }

    /// <summary>Folders searched for local iTunes/Finder backups: the MobileSync backup
    /// folder under the roaming application data and under the user profile.</summary>
    public static IEnumerable<string> MobileSyncFolders()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer", "MobileSync", "Backup");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Apple", "MobileSync", "Backup");
    }

    /// <summary>The reason deeper scanning cannot run, or null when it can. A phone in MTP mode reports only
    /// its media, so a deep or raw scan against it is refused up front with what to do.</summary>
    public static string? NeedsUsbDebugging(MobileDevice device, ScanMode mode) =>
        mode != ScanMode.Quick && device.Platform == MobilePlatform.Android
        && device.MtpShellPath is not null && device.AccessLevel < AccessLevel.Debug
            ? "Deep Scan and Raw Scan need USB debugging on this phone: it is connected for file transfer only. Turn on USB debugging and tap Allow on the phone (Setup Guide), or run Quick Scan to list its photos, videos and files."
            : null;

    /// <summary>Why resuming from <paramref name="cp"/> does not fit the request, or null when it does:
    /// device, scan mode, case and output folder must all match.</summary>
    internal static string? CheckpointMismatch(ScanCheckpoint cp, ScanRequest request)
    {
        if (!string.Equals(cp.DeviceId, request.DeviceId, StringComparison.Ordinal))
            return "it belongs to a different device";
        // A scan of one mode does not continue a scan of another.
        if (cp.Mode != request.Mode)
            return $"it was a {cp.Mode} scan, this request is {request.Mode}";
        // A request with no case id matches only a checkpoint saved with an empty case id.
        if (!string.Equals(cp.CaseId, request.CaseId ?? "", StringComparison.Ordinal))
            return "it belongs to a different case";
        // An empty path on either side never matches, even if both are empty.
        if (!SamePath(cp.OutputDirectory, request.OutputDirectory))
            return "it wrote to a different output folder (its recovered files live there)";
        return null;
    }

    /// <summary>
    /// The overall scan fraction: each extractor owns an equal slice of the bar and its
    /// items fill that slice asymptotically, because an extractor's total is not known
    /// before it enumerates.
    /// </summary>
    private static double StageFraction(int stage, int stageCount, int itemsThisStage)
    {
        var slice = 1.0 / Math.Max(1, stageCount);
        var done = (stage - 1) * slice;
        // Each stage's slice fills by n/(n+6000) and so never quite reaches its end. After 6000
        // items the slice is half full, and after 18000 it is three quarters full. For stage 2 of
        // 4 with 6000 items: 0.25 + 0.25 × 0.5 = 0.375.
        var within = itemsThisStage / (double)(itemsThisStage + 6000);
        return Math.Clamp(done + slice * within, 0, 1);
    }

    /// <summary>Same folder, however it was written ("C:/x" and "C:\x\" both start at one
    /// place), so one scan's checkpoint is not lost to a trailing slash.</summary>
    private static bool SamePath(string a, string b) =>
        a.Length > 0 && b.Length > 0
        && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    private void DiscoverBackups(ExtractionContext ctx, MobileDevice device, RecoveryResult result)
    {
        // A backup file or folder chosen by the user is scanned as-is.
        if (device.ImportedKind is ImportedSourceKind.IosBackup or ImportedSourceKind.AndroidBackup or ImportedSourceKind.BlackBerry10Backup or ImportedSourceKind.FileSystemDump
                or ImportedSourceKind.Folder
            && device.ImportedPath is { } imported)
            ctx.DiscoveredBackups.Add(imported);

        // A disk image that holds a phone's file system is decoded like a backup, while
        // every other extractor still searches it for deleted files.
        if (device.ImportedKind == ImportedSourceKind.DiskImage && device.ImportedPath is { } imagePath
            && FileSystemDumpParser.Inspect(imagePath) is { IsSuccess: true } dumpProbe
            && dumpProbe.Value.Item1.Platform != DumpPlatform.Unknown)
        {
            ctx.DiscoveredBackups.Add(imagePath);
            // This builds "an iPhone" or "an Android". Any platform other than Ios is worded as
            // Android.
            result.Warnings.Add($"The image holds a{(dumpProbe.Value.Item1.Platform == DumpPlatform.Ios ? "n iPhone" : "n Android")} file system: its app databases are decoded like a backup, as well as searched for deleted files.");
        }

        // The scan's own backups folder and the folders the user added: every .ab file
        // and every folder holding a Manifest.db is decoded as a backup.
        foreach (var folder in ctx.Request.BackupFolders.Prepend(Path.Combine(ctx.Request.OutputDirectory, "backups")).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A failure while enumerating one folder becomes a warning. Backups already added
                // from that folder stay, and the other folders are still searched.
                foreach (var ab in Directory.EnumerateFiles(folder, "*.ab", SearchOption.AllDirectories))
                    ctx.DiscoveredBackups.Add(ab);
                foreach (var manifest in Directory.EnumerateFiles(folder, "Manifest.db", SearchOption.AllDirectories))
                    ctx.DiscoveredBackups.Add(Path.GetDirectoryName(manifest)!);
            }
            catch (Exception ex) { result.Warnings.Add($"backup discovery under '{folder}': {ex.Message}"); }
        }

        // An Apple device's local backups on this computer.
        if (device.Platform is MobilePlatform.Ios or MobilePlatform.IPad)
        {
            // Backups of other devices are never read.
            foreach (var folder in MobileSyncFolders().Where(Directory.Exists))
            {
                try
                {
                    var skipped = 0;
                    foreach (var sub in Directory.EnumerateDirectories(folder))
                    {
                        // Only subfolders that directly hold a Manifest.db are treated as backups.
                        if (!File.Exists(Path.Combine(sub, "Manifest.db"))) continue;
                        if (IsBackupOf(Path.GetFileName(sub), device.DeviceId)) ctx.DiscoveredBackups.Add(sub);
                        else skipped++;
                    }
                    if (skipped > 0) _log.LogInformation("Skipped {N} iOS backups belonging to other devices", skipped);
                    // The warning appears only when this folder held backups of other devices and
                    // none of this device.
                    if (skipped > 0 && !ctx.DiscoveredBackups.Any(b => b.StartsWith(folder, StringComparison.OrdinalIgnoreCase)))
                        result.Warnings.Add($"No iTunes/Finder backup found for this device; {skipped} backup(s) of other devices on this PC were not scanned (they belong to other devices).");
                }
                catch (Exception ex) { result.Warnings.Add($"backup discovery under '{folder}': {ex.Message}"); }
            }
        }
        // The count may include the same path more than once if it was reached through two routes.
        if (ctx.DiscoveredBackups.Count > 0) _log.LogInformation("Discovered {N} local backups", ctx.DiscoveredBackups.Count);
    }

    /// <summary>True when an iTunes backup folder belongs to the device with this UDID:
    /// the folder is named either the UDID itself or the UDID followed by a dash and a
    /// suffix, compared case-insensitively.</summary>
    public static bool IsBackupOf(string folderName, string udid) =>
        folderName.Equals(udid, StringComparison.OrdinalIgnoreCase)
        || folderName.StartsWith(udid + "-", StringComparison.OrdinalIgnoreCase);
}
