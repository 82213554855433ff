using System.Text.Json;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Agent;

namespace GalteNia.Devices;

/// <summary>
/// Drives MRP-Agent, the companion app installed on the phone on demand, entirely
/// over adb: install, launch, the status file and the export pull.
/// </summary>
public sealed class CompanionService : ICompanionService
{
    private readonly AdbClient _adb;

    /// <summary>The agent's Android package name.</summary>
    public const string CompanionPackage = "in.dravovia.galtenia.companion";
    /// <summary>
    /// The export lives in the package's own external data folder, so Android deletes it when the
    /// agent is uninstalled; RemoveAsync relies on that.
    /// </summary>
    private static string ExportDir => "/sdcard/Android/data/in.dravovia.galtenia.companion/files/export";

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    public CompanionService(AdbClient adb) => _adb = adb;

    /// <summary>
    /// Installs the agent if it is missing or older, grants its permissions,
    /// then starts it for a new session and returns that session's id.
    /// </summary>
    public async Task<Result<string>> DeployAsync(
        string deviceId, string apkPath, CancellationToken ct = default,
        IReadOnlyCollection<string>? categories = null)
    {
        // Install BEFORE anything else:
        //  - a missing or older agent is installed over;
        //  - an install refused for a different signing key gets one clean
        //    uninstall+retry and otherwise fails loud.
        var installedCode = await _adb.GetVersionCodeAsync(deviceId, CompanionPackage, ct).ConfigureAwait(false);
        // A null version code means the package is absent. Any code below the bundled one is
        // installed over, and the bundled code or above skips the install entirely.
        if (installedCode is null or < MrpAgent.BundledVersionCode)
        {
            var install = await _adb.InstallApkAsync(deviceId, apkPath, ct).ConfigureAwait(false);
            // Only a signature refusal earns the uninstall and retry; any other install error goes
            // straight to the failure below. An empty string stands in when Error is null.
            if (install.IsFailure && AgentInstallFailure.IsOtherSignature(install.Error ?? ""))
            {
                // Uninstalling also drops the agent's data, including an earlier export. The
                // result is ignored because the retried install decides the outcome.
                await _adb.UninstallAsync(deviceId, CompanionPackage, ct).ConfigureAwait(false);
                install = await _adb.InstallApkAsync(deviceId, apkPath, ct).ConfigureAwait(false);
            }
            if (install.IsFailure)
                return Result.Fail<string>("MRP-Agent could not be installed: " + install.Error);
        }
        // else: already the current agent — launch as-is.

        // Grant the agent's permissions before launching it.
        await _adb.GrantPermissionsAsync(deviceId, CompanionPackage, MrpAgent.Permissions, ct)
                  .ConfigureAwait(false);

        // A fresh id per launch lets WaitForExportAsync skip an agent.json left over from an
        // earlier session.
        var session = Guid.NewGuid().ToString("N");

        var args = new Dictionary<string, string>
        {
            ["session"] = session,
            ["autostart"] = "true",
        };
        // A targeted extract asks the agent for just those categories.
        if (categories is { Count: > 0 })
            args["cats"] = string.Join(",", categories);

        var launch = await _adb.StartActivityAsync(
            deviceId, $"{CompanionPackage}/.MainActivity", args, ct).ConfigureAwait(false);
        // A successful start is not enough: the activity-start output can still carry an error as
        // text, so an "Error" in it (case-sensitive) counts as failure.
        return launch.IsSuccess && !launch.Value.Contains("Error", StringComparison.Ordinal)
            ? Result.Ok(session)
            : Result.Fail<string>("MRP-Agent is installed but could not be opened: "
                                  + (launch.Error ?? launch.Value));
    }

    /// <summary>
    /// Installs or refreshes MRP-Agent and grants its permissions, without launching it.
    /// It follows the same install rule as <see cref="DeployAsync"/>: install over a
    /// missing or older agent, and uninstall-then-retry on a different signature.
    /// </summary>
    public async Task<Result> InstallAsync(
        string deviceId, string apkPath, CancellationToken ct = default)
    {
        var installedCode = await _adb.GetVersionCodeAsync(deviceId, CompanionPackage, ct).ConfigureAwait(false);
        if (installedCode is null or < MrpAgent.BundledVersionCode)
        {
            var install = await _adb.InstallApkAsync(deviceId, apkPath, ct).ConfigureAwait(false);
            if (install.IsFailure && AgentInstallFailure.IsOtherSignature(install.Error ?? ""))
            {
                await _adb.UninstallAsync(deviceId, CompanionPackage, ct).ConfigureAwait(false);
                install = await _adb.InstallApkAsync(deviceId, apkPath, ct).ConfigureAwait(false);
            }
            if (install.IsFailure)
                return Result.Fail("MRP-Agent could not be installed: " + install.Error);
        }
        await _adb.GrantPermissionsAsync(deviceId, CompanionPackage, MrpAgent.Permissions, ct)
                  .ConfigureAwait(false);
        return Result.Ok();
    }

    /// <inheritdoc />
    public Task<bool> IsInstalledAsync(string deviceId, CancellationToken ct = default)
        => _adb.IsPackageInstalledAsync(deviceId, CompanionPackage, ct);

    /// <inheritdoc />
    public async Task<Result<AgentStatus>> GetStatusAsync(
        string deviceId, CancellationToken ct = default)
    {
        var manifestResult = await _adb.ShellAsync(
            deviceId, ["cat", $"{ExportDir}/agent.json"], ct).ConfigureAwait(false);
        // cat may print its missing-file error as output instead of failing, so that text is
        // treated as no status yet.
        if (manifestResult.IsFailure || string.IsNullOrWhiteSpace(manifestResult.Value)
            || manifestResult.Value.Contains("No such file", StringComparison.Ordinal))
        {
            return Result.Fail<AgentStatus>("No export from MRP-Agent yet.");
        }
        return ParseStatus(manifestResult.Value);
    }

    /// <summary>
    /// Polls until the agent has finished exporting for <paramref name="session"/>,
    /// or reports a protocol mismatch. While waiting, each status the phone reports
    /// for this session is passed on through <paramref name="progress"/>.
    /// </summary>
    public async Task<Result<AgentStatus>> WaitForExportAsync(
        string deviceId, string session, IProgress<AgentStatus>? progress = null,
        CancellationToken ct = default)
    {
        // There is no timeout here: the loop ends only when the export finishes, on a protocol
        // error, or when ct is cancelled.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var status = await GetStatusAsync(deviceId, ct).ConfigureAwait(false);
            // Statuses for another session are skipped, as are missing or unreadable files. Only a
            // protocol error ends the wait early.
            if (status.IsSuccess && status.Value.Session == session)
            {
                progress?.Report(status.Value);
                if (status.Value.IsFinished) return status;
            }
            else if (status.IsFailure && status.Error.Contains("protocol", StringComparison.Ordinal))
            {
                return status; // out of date — no amount of waiting changes it
            }
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Uninstalls the agent — its leftover export is removed with its data.</summary>
    public Task<Result> RemoveAsync(string deviceId, CancellationToken ct = default)
        => _adb.UninstallAsync(deviceId, CompanionPackage, ct);

    /// <summary>Pure parse of <c>agent.json</c>; exposed so it is testable without a phone.</summary>
    public static Result<AgentStatus> ParseStatus(string json)
    {
        try
        {
            // Empty or truncated text throws JsonException, which is caught below.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            string? Str(string name) =>
                root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
                    ? el.GetString() : null;

            var agent = Str("agent") ?? "";
            // A missing, non-numeric or non-int32 protocol reads as 0, which gives the
            // old-protocol message below.
            var proto = root.TryGetProperty("protocol", out var p) && p.ValueKind == JsonValueKind.Number
                        && p.TryGetInt32(out var n) ? n : 0;
            // Identity is checked before protocol, so a foreign file never gets update or
            // reinstall advice.
            if (agent != "MRP-Agent")
                return Result.Fail<AgentStatus>("agent.json is not from MRP-Agent.");
            if (proto != MrpAgent.Protocol)
            {
                // WaitForExportAsync stops polling on the word "protocol" in these messages; keep
                // it when rewording.
                return Result.Fail<AgentStatus>(proto > MrpAgent.Protocol
                    ? $"MRP-Agent on the phone uses protocol {proto}; this GalteNia Pro understands 1. Update GalteNia Pro."
                    : $"MRP-Agent on the phone uses an old protocol ({proto}); reinstall it from Tools › MRP-Agent.");
            }

            // Names match exactly as the phone wrote them; a repeated category name keeps its last
            // value.
            var categories = new Dictionary<string, AgentCategory>(StringComparer.Ordinal);
            if (root.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Object)
            {
                foreach (var category in cats.EnumerateObject())
                {
                    var status = category.Value.TryGetProperty("status", out var st)
                                 && st.ValueKind == JsonValueKind.String ? st.GetString() ?? "" : "";
                    // Count stays null unless it is a number that fits int32; for example, 3.5 or
                    // 3000000000 give null.
                    int? count = category.Value.TryGetProperty("count", out var c)
                                 && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var cn)
                        ? cn : null;
                    categories[category.Name] = new AgentCategory(status, count);
                }
            }

            return Result.Ok(new AgentStatus(
                agent, proto,
                Str("agentVersion"), Str("session"),
                Str("state") ?? "",
                categories));
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
        {
            // This message must not contain "protocol", so that a half-written file keeps
            // WaitForExportAsync polling instead of ending it.
            return Result.Fail<AgentStatus>($"agent.json is unreadable ({e.Message}); the export may still be starting.");
        }
    }

    /// <summary>
    /// Pulls the export into <paramref name="localDir"/> and hands it back.
    /// </summary>
    public async Task<Result<string>> CollectBundleAsync(
        string deviceId, string localDir, CancellationToken ct = default)
    {
        var pull = await _adb.PullDirAsync(deviceId, ExportDir, localDir, ct).ConfigureAwait(false);
        if (pull.IsFailure)
        {
            return Result.Fail<string>(
                "Could not collect the MRP-Agent export — has the owner tapped "
                + $"Export my data on the phone yet? ({pull.Error})");
        }

        // When the pull lands the folder under its own name (localDir/export), its files are moved
        // up so the import finds them directly in localDir.
        var nested = Path.Combine(localDir, Path.GetFileName(ExportDir));
        if (Directory.Exists(nested))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(nested, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(localDir, Path.GetRelativePath(nested, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Overwriting lets files from an earlier pull into the same folder be replaced
                    // instead of stopping the move.
                    File.Move(file, target, overwrite: true);
                }
                Directory.Delete(nested, recursive: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Some files may already have moved; the rest remain under the nested folder named
                // in the message.
                return Result.Fail<string>(
                    $"Bundle pulled to {nested} but could not be arranged for import: {e.Message}");
            }
        }

        return Result.Ok(localDir);
    }
}
