/*
 * Copies user-installed Android apps from one adb-connected device to another by pulling each APK
 * into a local temporary file and installing it on the destination. CloneAppsAsync checks both
 * device IDs, lists the source's third-party packages and narrows them by the optional filter.
 * Each package is handled on its own: a failure adds a reason to Skipped and the loop moves on.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Devices.Adb;

namespace GalteNia.Transfer;

public sealed partial class AppCloneService : IAppCloneService
{
    private readonly AdbClient _adb;
    private readonly IDeviceMonitor _monitor;
    private readonly ILogger<AppCloneService> _log;

    /// <summary>
    /// A name matches only if it starts with a letter and has at least one dot-separated segment,
    /// so "com.example_app" passes while "example" (no dot) and "1com.x" (leading digit) fail.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_]*(\.[A-Za-z0-9_]+)+$")]
    private static partial Regex PackageNameRegex();

    public AppCloneService(AdbClient adb, IDeviceMonitor monitor, ILogger<AppCloneService> log)
    {
        _adb = adb; _monitor = monitor; _log = log;
    }

    public async Task<Result<AppCloneResult>> CloneAppsAsync(
        string sourceDeviceId,
        string destinationDeviceId,
        IReadOnlyList<string>? packageFilter = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var dev = _monitor.CurrentDevices.FirstOrDefault(d => d.DeviceId == sourceDeviceId);
        // An ID that is not in the current device list gives null here, and null never equals
        // Android, so a missing device fails the same way as a non-Android one.
        if (dev?.Platform != Core.MobilePlatform.Android)
            return Result.Fail<AppCloneResult>("App Clone requires an Android source device in adb mode.");

        var dest = _monitor.CurrentDevices.FirstOrDefault(d => d.DeviceId == destinationDeviceId);
        if (dest?.Platform != Core.MobilePlatform.Android)
            return Result.Fail<AppCloneResult>("App Clone requires an Android destination device in adb mode.");

        var packagesRes = await _adb.ListThirdPartyPackagesAsync(sourceDeviceId, ct).ConfigureAwait(false);
        if (packagesRes.IsFailure) return Result.Fail<AppCloneResult>(packagesRes.Error);
        var packages = packagesRes.Value;
        if (packages.Count == 0)
            return Result.Fail<AppCloneResult>("No user apps found on the source device.");

        // A null or empty filter selects every listed package, and filter entries absent from the
        // source are ignored; the query is lazy, so Count() and the foreach each evaluate it.
        IEnumerable<string> targetList = packageFilter is { Count: > 0 }
            ? packages.Where(p => packageFilter.Contains(p))
            : packages;
        int total = targetList.Count();
        progress?.Report($"Cloning {total} app(s)…");

        var result = new AppCloneResult();
        int index = 0;

        foreach (var pkg in targetList)
        {
            ct.ThrowIfCancellationRequested();
            // The counter advances before the name check, so rejected names still take a slot in
            // the [index/total] numbering.
            index++;

            if (!PackageNameRegex().IsMatch(pkg))
            {
                result.Skipped.Add($"{pkg}: invalid package name — skipped.");
                continue;
            }

            progress?.Report($"[{index}/{total}] Cloning {pkg}…");

            var tempApk = SecureTemp.NewFilePath($"clone_{pkg}_", ".apk");
            // Cancellation is rethrown rather than recorded, so a cancelled token ends the whole
            // clone instead of skipping one package.
            try
            {
                var apkRes = await _adb.PullAppApkAsync(sourceDeviceId, pkg, tempApk, null, ct).ConfigureAwait(false);
                if (apkRes.IsFailure || !File.Exists(tempApk))
                {
                    result.Skipped.Add($"{pkg}: APK extraction failed — {apkRes.Error ?? "missing file"}");
                    continue;
                }

                var installRes = await _adb.InstallApkAsync(destinationDeviceId, tempApk, ct).ConfigureAwait(false);
                if (installRes.IsFailure)
                {
                    result.Skipped.Add($"{pkg}: Install failed — {installRes.Error}");
                    continue;
                }

                result.AppsInstalled.Add(pkg);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, ex, "AppClone failed for {pkg}", pkg);
                result.Skipped.Add($"{pkg}: {ex.Message}");
            }
            finally
            {
                // The finally block runs on every exit from the try, including each continue, so
                // the pulled APK is removed whatever the outcome.
                try { File.Delete(tempApk); } catch { }
            }
        }

        // Every package of the filtered list ends in AppsInstalled or, with its reason, in Skipped.
        return Result.Ok(result);
    }
}
