/*
 * Drives a companion Android app over ADB so data can be extracted without root. DeployAsync
 * installs the package when its version code is missing or below 7. It then launches the main
 * activity with a fresh session token and returns that token. WaitForExportAsync polls agent.json
 * every two seconds through GetStatusAsync and ParseStatus, reporting only statuses for that
 * session, until one says it is finished or a protocol-version failure appears. CollectBundleAsync
 * then pulls the export directory into a local folder and flattens the extra level that adb pull
 * adds. All device access goes through the injected AdbClient, and the class keeps no mutable
 * state.
 */
using System.Text.Json;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Devices.Adb;

namespace GalteNia.Devices;

/// <summary>
/// MRP-Agent: on-device, root-free extraction (the "Agent path"). Deploys the bundled companion APK,
/// launches it, polls its status file, and collects the export over ADB.
/// </summary>
public sealed class CompanionService(AdbClient adb) : ICompanionService
{
    /// <summary>
    /// This one name is used for the version lookup, install check, activity launch and uninstall,
    /// and it forms the ExportDir path.
    /// </summary>
    public const string CompanionPackage = "in.dravovia.galtenia.companion";

    // The companion app's export directory on public external storage.
    private static string ExportDir =>
        $"/sdcard/Android/data/{CompanionPackage}/files/export";

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    public async Task<Result<string>> DeployAsync(string deviceId, string apkPath, CancellationToken ct = default)
    {
        // Install when absent — or when the bundled APK is newer — then open it against the session.
        var installedCode = await adb.GetVersionCodeAsync(deviceId, CompanionPackage, ct).ConfigureAwait(false);
        // A null version code or one below 7 triggers the install; for example, code 5 reinstalls
        // and code 7 skips straight to launching.
        if (installedCode is null or < 7)
        {
            var install = await adb.InstallApkAsync(deviceId, apkPath, ct).ConfigureAwait(false);
            if (install.IsFailure)
                return Result.Fail<string>($"MRP-Agent could not be installed: {install.Error}");
        }

        // The "N" format gives 32 hex digits with no dashes; WaitForExportAsync accepts only
        // agent.json content carrying this same value, so an export left from an earlier run is
        // never taken as this one.
        var session = Guid.NewGuid().ToString("N");
        var start = await adb.StartActivityAsync(deviceId,
            $"{CompanionPackage}/.MainActivity",
            new Dictionary<string, string> { ["session"] = session }, ct).ConfigureAwait(false);
        // Launch output containing the ordinal text "Error" counts as failure even when the ADB
        // call succeeded; the message then falls back from start.Error to that output text.
        return start.IsSuccess && !start.Value.Contains("Error", StringComparison.Ordinal)
            ? Result.Ok(session)
            : Result.Fail<string>($"MRP-Agent is installed but could not be opened: {start.Error ?? start.Value}");
    }

    public async Task<bool> IsInstalledAsync(string deviceId, CancellationToken ct = default)
        => await adb.IsPackageInstalledAsync(deviceId, CompanionPackage, ct).ConfigureAwait(false);

    public async Task<Result<AgentStatus>> GetStatusAsync(string deviceId, CancellationToken ct = default)
    {
        // A failed shell call, blank output or output containing "No such file" all map to one
        // failure whose text lacks "protocol", so WaitForExportAsync keeps polling instead of
        // stopping.
        var json = await adb.ShellAsync(deviceId, ["cat", $"{ExportDir}/agent.json"], ct).ConfigureAwait(false);
        if (json.IsFailure || string.IsNullOrWhiteSpace(json.Value) || json.Value.Contains("No such file", StringComparison.Ordinal))
            return Result.Fail<AgentStatus>("No export from MRP-Agent yet.");

        return ParseStatus(json.Value);
    }

    public async Task<Result<AgentStatus>> WaitForExportAsync(
        string deviceId, string session, IProgress<AgentStatus>? progress = null, CancellationToken ct = default)
    {
        // No timeout applies: the loop ends only on a finished matching status, a failure
        // mentioning "protocol", or cancellation thrown by ThrowIfCancellationRequested or
        // Task.Delay.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var status = await GetStatusAsync(deviceId, ct).ConfigureAwait(false);
            // A status from another session is neither reported nor returned; it simply waits for
            // the next poll.
            if (status.IsSuccess && status.Value.Session == session)
            {
                progress?.Report(status.Value);
                if (status.Value.IsFinished) return status;
            }
            else if (status.IsFailure && status.Error.Contains("protocol", StringComparison.Ordinal))
                return status;

            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    public async Task<Result> RemoveAsync(string deviceId, CancellationToken ct = default)
        => await adb.UninstallAsync(deviceId, CompanionPackage, ct).ConfigureAwait(false);

    /// <summary>
    /// Parse agent.json. Returns failure for a file not written by MRP-Agent, a protocol we don't
    /// know how to read, or unreadable JSON.
    /// </summary>
    public static Result<AgentStatus> ParseStatus(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing or wrongly typed fields default to an empty agent or protocol 0, so a file
            // without agent fails the name check and one without protocol gets the old-protocol
            // message.
            var agent = root.TryGetProperty("agent", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString()! : "";
            var protocol = root.TryGetProperty("protocol", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : 0;
            if (agent != "MRP-Agent")
                return Result.Fail<AgentStatus>("agent.json is not from MRP-Agent.");
            // For example, protocol 2 asks for an app update, while 0 or a negative value asks to
            // reinstall the phone app.
            if (protocol != 1)
                return Result.Fail<AgentStatus>(protocol > 1
                    ? $"MRP-Agent on the phone uses protocol {protocol}; this GalteNia Pro understands 1. Update GalteNia Pro."
                    : $"MRP-Agent on the phone uses an old protocol ({protocol}); reinstall it from Tools › MRP-Agent.");

            // Each property under categories becomes an entry; a missing status becomes "" and a
            // count that is absent, non-numeric or outside Int32 becomes null, while a repeated
            // name keeps the last value.
            var categories = new Dictionary<string, AgentCategory>(StringComparer.Ordinal);
            if (root.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Object)
                foreach (var kv in cats.EnumerateObject())
                {
                    var status = kv.Value.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()! : "";
                    int? count = kv.Value.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var n) ? n : null;
                    categories[kv.Name] = new AgentCategory(status, count);
                }

            // agentVersion and session may be null and state defaults to ""; a null session never
            // equals the caller's token, so such a status keeps the wait loop polling.
            return Result.Ok(new AgentStatus(
                agent, protocol,
                root.TryGetProperty("agentVersion", out var av) && av.ValueKind == JsonValueKind.String ? av.GetString() : null,
                root.TryGetProperty("session", out var se) && se.ValueKind == JsonValueKind.String ? se.GetString() : null,
                root.TryGetProperty("state", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString()! : "",
                categories));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // InvalidOperationException covers a root that is not an object, such as "[]", where
            // TryGetProperty throws.
            return Result.Fail<AgentStatus>($"agent.json is unreadable ({ex.Message}); the export may still be starting.");
        }
    }

    /// <summary>
    /// Pull the export bundle into <paramref name="localDir"/>, leaving the layout of the phone's
    /// export directory. Returns the local bundle root.
    /// </summary>
    public async Task<Result<string>> CollectBundleAsync(string deviceId, string localDir, CancellationToken ct = default)
    {
        var pull = await adb.PullDirAsync(deviceId, ExportDir, localDir, ct).ConfigureAwait(false);
        if (pull.IsFailure)
            return Result.Fail<string>($"Could not collect the MRP-Agent export — has the owner tapped Export my data on the phone yet? ({pull.Error})");

        // `adb pull` nests a directory target inside itself (…/export → localDir/export). Lift the
        // bundle contents up one level so the layout matches the phone's export directory.
        var nested = Path.Combine(localDir, Path.GetFileName(ExportDir));
        // Since ExportDir ends in "export", a pulled file at localDir/export/a/b.txt moves to
        // localDir/a/b.txt, replacing any file already there.
        if (Directory.Exists(nested))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(nested, "*", SearchOption.AllDirectories))
                {
                    var dest = Path.Combine(localDir, Path.GetRelativePath(nested, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Move(file, dest, overwrite: true);
                }
                // The nested folder is removed only after every file has moved; an I/O error
                // partway leaves some files moved and some still nested.
                Directory.Delete(nested, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Result.Fail<string>($"Bundle pulled to {nested} but could not be arranged for import: {ex.Message}");
            }
        }
        return Result.Ok(localDir);
    }

}
