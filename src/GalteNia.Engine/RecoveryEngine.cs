/*
 * Lets each device run only one scan at a time, gives each scan a scratch directory that is
 * removed when it ends, and hands the work to ScanCoreAsync. Static helpers check whether a saved
 * checkpoint fits a new request, estimate the time left in a stage, ease stage fractions and say
 * whether an Android phone needs USB debugging. DiscoverBackups collects backup paths from several
 * sources: an imported source, the configured folders and the output's "backups" folder, and, for
 * iOS devices, the MobileSync folders. It records discovery errors as warnings instead of failing.
 */
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Engine.Dumps;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace GalteNia.Engine;

public sealed partial class RecoveryEngine : IRecoveryEngine
{
    private readonly IDeviceMonitor _monitor;
    private readonly IDeviceSessionFactory _sessionFactory;
    private readonly IEnumerable<IArtifactExtractor> _extractors;
    private readonly ICheckpointStore _checkpoints;
    private readonly ILogger<RecoveryEngine> _log;

    /// <summary>How often the checkpoint is rewritten during a stage.</summary>
    internal TimeSpan CheckpointInterval { get; set; } = TimeSpan.FromSeconds(30);

    public RecoveryEngine(
        IDeviceMonitor monitor,
        IDeviceSessionFactory sessionFactory,
        IEnumerable<IArtifactExtractor> extractors,
        ICheckpointStore checkpoints,
        ILogger<RecoveryEngine> log)
    {
        _monitor = monitor;
        _sessionFactory = sessionFactory;
        _extractors = extractors;
        _checkpoints = checkpoints;
        _log = log;
    }

    /// <summary>Canonical ids of the devices currently being scanned: at most one scan per device at a time.</summary>
    private readonly ConcurrentDictionary<string, byte> _running =
        new(StringComparer.OrdinalIgnoreCase);

    public async Task<Result<RecoveryResult>> ScanAsync(ScanRequest request, IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        // The lock key drops an "mtp:" prefix and all dashes, so "mtp:ab-cd" and "ABCD" give the
        // same key ("abcd" and "ABCD" match under the case-insensitive comparer). The same phone
        // seen through different connection ids is therefore never scanned twice at once.
        var key = (request.DeviceId.StartsWith("mtp:", StringComparison.Ordinal) ? request.DeviceId[4..] : request.DeviceId)
            .Replace("-", "", StringComparison.Ordinal);
        // The guard runs before the scratch directory is created, so a rejected request leaves
        // nothing to clean up.
        if (!_running.TryAdd(key, 0))
            return Result.Fail<RecoveryResult>("A scan of this device is already running. Wait for it to finish, or stop it first.");

        var workDir = SecureTemp.NewDirectory("scan-");
        try
        {
            return await ScanCoreAsync(request, progress, workDir, ct).ConfigureAwait(false);
        }
        finally
        {
            // This runs in finally, so the device is freed even after an exception or a
            // cancellation. A failure to delete the directory is only logged, so it never replaces
            // the scan result.
            _running.TryRemove(key, out _);
            try { Directory.Delete(workDir, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { _log.LogWarning(ex, "scan scratch {Dir} not removed", workDir); }
        }
    }

    /// <summary>
    /// Yields two candidate roots, one under roaming application data and one under the user
    /// profile. Neither is checked for existence here, so callers filter them with
    /// Directory.Exists.
    /// </summary>
    public static IEnumerable<string> MobileSyncFolders()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer", "MobileSync", "Backup");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Apple", "MobileSync", "Backup");
    }

    public static string? NeedsUsbDebugging(MobileDevice device, ScanMode mode)
    {
        // A message is returned only for a Deep or Raw scan of an Android phone that has an MTP
        // shell path and access below Adb. Every other case gets null.
        if (mode == ScanMode.Quick || device.Platform != MobilePlatform.Android || device.MtpShellPath is null || device.AccessLevel >= DeviceAccessLevel.Adb)
            return null;
        return "Deep Scan and Raw Scan need USB debugging on this phone: it is connected for file transfer only. Turn on USB debugging and tap Allow on the phone (Setup Guide), or run Quick Scan to list its photos, videos and files.";
    }

    /// <summary>
    /// Returns the first reason the checkpoint cannot be resumed, or null when it fits. A null
    /// request CaseId is compared as "". The device id is matched with exact case, unlike the
    /// case-insensitive scan lock.
    /// </summary>
    internal static string? CheckpointMismatch(ScanCheckpoint cp, ScanRequest request)
    {
        if (!string.Equals(cp.DeviceId, request.DeviceId, StringComparison.Ordinal))
            return "it belongs to a different device";
        if (cp.Mode != request.Mode)
            return $"it was a {cp.Mode} scan, this request is {request.Mode}";
        if (!string.Equals(cp.CaseId, request.CaseId ?? "", StringComparison.Ordinal))
            return "it belongs to a different case";
        // SamePath is false when either path is empty, so an empty output folder never matches.
        if (!SamePath(cp.OutputDirectory, request.OutputDirectory))
            return "it wrote to a different output folder (its recovered files live there)";
        return null;
    }

    internal static TimeSpan? StageTimeLeft(WorkSnapshot work, TimeSpan stageElapsed)
    {
        // An estimate is given only once the fraction is known and lies between 2% and 100%, and
        // at least 3 s have passed. Earlier figures swing too widely to extrapolate.
        if (work.Fraction is not { } fraction || fraction < 0.02 || fraction >= 1d || stageElapsed < TimeSpan.FromSeconds(3))
            return null;
        var (done, total) = work.InUnit;
        if (done <= 0 || total <= done)
            return null;
        // Scales the elapsed time by the units still left. For example, 40 s for 20 of 100 units
        // gives 40 / 20 × 80 = 160 s.
        return TimeSpan.FromSeconds(Math.Ceiling(stageElapsed.TotalSeconds / done * (total - done)));
    }

    private static void CountQuality(RecoveredArtifact a, ref int validated, ref int recoverable)
    {
        var q = a.Quality();
        // ApplicationReference counts as validated but is excluded from recoverable below.
        // Recoverable needs an output file, a locator, text content or the Verified method.
        if (q is ArtifactQuality.Verified or ArtifactQuality.DatabaseRecord or ArtifactQuality.ContainerMetadata or ArtifactQuality.ApplicationReference) validated++;
        if (q != ArtifactQuality.ApplicationReference && (a.OutputPath is not null || a.Locator is not null || a.TextContent is not null || a.Method == RecoveryMethod.Verified))
            recoverable++;
    }

    /// <summary>
    /// Both paths are made absolute and stripped of any trailing separator, then compared ignoring
    /// case, so "C:\out\" and "c:\OUT" are equal.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        a.Length > 0 && b.Length > 0
        && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);

    private void DiscoverBackups(ExtractionContext ctx, MobileDevice device, RecoveryResult result)
    {
        if (device.ImportedKind is ImportedSourceKind.AdbBackup or ImportedSourceKind.ItunesBackup or ImportedSourceKind.TarBackup or ImportedSourceKind.VendorBackup
            && device.ImportedPath is { } importedBackup)
            ctx.DiscoveredBackups.Add(importedBackup);

        if (device.ImportedKind == ImportedSourceKind.FileSystemDump && device.ImportedPath is { } image)
        {
            // The inspection cannot be cancelled. A failed inspection or an Unknown platform adds
            // nothing and gives no warning.
            var inspected = FileSystemDumpParser.Inspect(image, CancellationToken.None);
            if (inspected.IsSuccess && inspected.Value.Item1.Platform != DumpPlatform.Unknown)
            {
                ctx.DiscoveredBackups.Add(image);
                result.Warnings.Add($"The image holds a{(inspected.Value.Item1.Platform == DumpPlatform.Ios ? "n iPhone" : "n Android")} file system: its app databases are decoded like a backup, as well as searched for deleted files.");
            }
        }

        // The output folder's "backups" subfolder is searched first. Folders that do not exist are
        // dropped, and duplicates are removed ignoring case.
        var folders = ctx.Request.BackupFolders
            .Prepend(Path.Combine(ctx.Request.OutputDirectory, "backups"))
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            try
            {
                foreach (var ab in Directory.EnumerateFiles(folder, "*.ab", SearchOption.AllDirectories))
                    ctx.DiscoveredBackups.Add(ab);
                // iTunes-style backups are added as the folder holding Manifest.db, not the file
                // itself.
                foreach (var manifest in Directory.EnumerateFiles(folder, "Manifest.db", SearchOption.AllDirectories))
                    ctx.DiscoveredBackups.Add(Path.GetDirectoryName(manifest)!);
            }
            catch (Exception ex)
            {
                // Each folder has its own catch, so one unreadable folder does not stop the search
                // of the rest.
                result.Warnings.Add($"backup discovery under '{folder}': {ex.Message}");
            }
        }

        if (device.Platform is MobilePlatform.Ios or MobilePlatform.IPadOs)
        {
            foreach (var mobileSync in MobileSyncFolders().Where(Directory.Exists))
            {
                try
                {
                    var otherDevices = 0;
                    // Only direct subfolders that contain Manifest.db count. Those that do not
                    // match this device's id are only counted.
                    foreach (var dir in Directory.EnumerateDirectories(mobileSync))
                    {
                        if (!File.Exists(Path.Combine(dir, "Manifest.db"))) continue;
                        if (IsBackupOf(Path.GetFileName(dir), device.DeviceId)) ctx.DiscoveredBackups.Add(dir);
                        else otherDevices++;
                    }
                    if (otherDevices > 0)
                        _log.LogInformation("Skipped {N} iOS backups belonging to other devices", otherDevices);
                    // Warns only when backups of other devices exist and nothing under this
                    // MobileSync root was added for this device.
                    if (otherDevices > 0 && !ctx.DiscoveredBackups.Any(b => b.StartsWith(mobileSync, StringComparison.OrdinalIgnoreCase)))
                        result.Warnings.Add($"No iTunes/Finder backup found for this device; {otherDevices} backup(s) of other devices on this PC were not scanned (they belong to other devices).");
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"backup discovery under '{mobileSync}': {ex.Message}");
                }
            }
        }

        if (ctx.DiscoveredBackups.Count > 0)
            _log.LogInformation("Discovered {N} local backups", ctx.DiscoveredBackups.Count);
    }

    /// <summary>
    /// For udid "ABC", the folders "abc" and "ABC-2" match but "ABCD" does not.
    /// </summary>
    public static bool IsBackupOf(string folderName, string udid) =>
        folderName.Equals(udid, StringComparison.OrdinalIgnoreCase)
        || folderName.StartsWith(udid + "-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Linear up to 0.85, then approaches 0.99 so an overrunning stage never reads as done.</summary>
    internal static double EaseStageFraction(double t)
    {
        if (t <= 0.85) return t;
        // The curve joins the linear part at 0.85 and rises toward 0.99. For example, t = 1.35
        // gives 0.85 + 0.14 × (1 − e⁻¹) ≈ 0.938.
        return 0.85 + 0.14 * (1d - Math.Exp(-(t - 0.85) / 0.5));
    }
}
