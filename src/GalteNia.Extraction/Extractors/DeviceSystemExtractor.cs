using System.Runtime.CompilerServices;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;
using GalteNia.Extraction.SystemRecords;

namespace GalteNia.Extraction.Extractors;

/// <summary>Reads the device and its system records — device info, SIM cards, Wi-Fi networks,
/// accounts, installed apps, per-app usage and the log files — from a connected device. The
/// device information is always produced; the other records only where the session can be
/// asked for them.</summary>
public sealed class DeviceSystemExtractor : IArtifactExtractor
{
    public string Name => "Device & system records";

    public IReadOnlyCollection<ArtifactType> Produces { get; } =
    [
        ArtifactType.DeviceSystemInfo,
    ];

    public bool CanHandle(ExtractionContext ctx)
        => ctx.Session.Device.Platform is MobilePlatform.Android or MobilePlatform.Ios or MobilePlatform.IPad or MobilePlatform.Unknown
           && ctx.Session.Device.ConnectionState == ConnectionState.Connected;

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The device information is yielded first, so it is produced even when the session cannot
        // answer any system query.
        yield return SystemRecordParsers.DeviceInformation(ctx.Session.Device);

        // Sessions that cannot be asked for system records end here with only the device
        // information.
        if (ctx.Session is not ISystemRecordSource os) yield break;

        // Each query is announced with a fraction-less scan progress so the dashboard shows what
        // is being read, and a question the phone does not answer is turned into a warning.
        async Task<string?> Ask(SystemQuery q, string what)
        {
            ctx.Progress?.Report(new ScanProgress
            {
                DeviceId = ctx.Request.DeviceId,
                Stage = "Reading device & system records",
                CurrentItem = what,
                Fraction = -1,
            });
            var answer = await os.QueryAsync(q, ct).ConfigureAwait(false);
            if (answer.IsSuccess) return answer.Value;
            ctx.Warnings.Add($"{what}: the phone did not report them ({Short(answer.Error)}).");
            return null;
        }

        // The clock offset is queried directly rather than through Ask, so it reports no progress
        // and adds no warning. Package and usage parsing both receive it.
        var offset = SystemRecordParsers.ParseOffset((await os.QueryAsync(SystemQuery.UtcOffset, ct).ConfigureAwait(false)).Value);
        var records = new List<RecoveredArtifact>();

        if (await Ask(SystemQuery.SimCards, "SIM cards") is { } sims)
            records.AddRange(SystemRecordParsers.SimCards(sims));
        if (await Ask(SystemQuery.WifiNetworks, "Saved Wi-Fi networks") is { } wifi)
        {
            var networks = SystemRecordParsers.WifiNetworks(wifi);
            // An empty list together with "Unknown command" in the answer adds a second, more
            // specific warning. The empty result is still added below.
            if (networks.Count == 0 && wifi.Contains("Unknown command", StringComparison.OrdinalIgnoreCase))
                ctx.Warnings.Add("Saved Wi-Fi networks: this Android version does not list them over USB (Android 11 or later is needed).");
            records.AddRange(networks);
        }
        if (await Ask(SystemQuery.Accounts, "Accounts") is { } accounts)
            records.AddRange(SystemRecordParsers.Accounts(accounts));

        var packages = await Ask(SystemQuery.InstalledPackages, "Installed apps");
        if (packages is not null)
            records.AddRange(SystemRecordParsers.InstalledApps(SystemRecordParsers.Packages(packages, offset)));

        if (await Ask(SystemQuery.UsageStats, "App usage") is { } usage)
            records.AddRange(SystemRecordParsers.AppUsage(usage, offset));

        // Log may return null, and in that case no crash record is added.
        if (await Ask(SystemQuery.CrashLog, "Crash log") is { } crash
            && SystemRecordParsers.Log("Crash log", "App crash log", crash) is { } crashLog)
            records.Add(crashLog);
        if (await Ask(SystemQuery.SystemLog, "System log") is { } sysLog
            && SystemRecordParsers.Log("System log", "System log (newest 3,000 lines)", sysLog) is { } systemLog)
            records.Add(systemLog);

        // Records are only yielded after every query has finished, so a consumer receives nothing
        // until the last answer arrives.
        foreach (var record in records)
        {
            yield return record;
        }
    }

    /// <summary>
    /// A null or blank error becomes "no answer". Errors longer than 160 characters are cut: a
    /// 200-character error becomes its first 160 characters plus "…", untrimmed. Shorter errors are
    /// trimmed.
    /// </summary>
    private static string Short(string? error) => string.IsNullOrWhiteSpace(error)
        ? "no answer"
        : error.Length <= 160 ? error.Trim() : error[..160] + "…";
}
