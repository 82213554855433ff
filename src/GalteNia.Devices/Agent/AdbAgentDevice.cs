/*
 * Implements IAgentDevice by forwarding each call to AdbClient, pinning the companion's package
 * name, or its main activity for launching.
 */
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Devices.Adb;

namespace GalteNia.Devices.Agent;

/// <summary>Production seam: the real ADB transport.</summary>
public sealed class AdbAgentDevice : IAgentDevice
{
    private readonly AdbClient _adb;
    public AdbAgentDevice(AdbClient adb) => _adb = adb;

    public Task<int?> GetVersionCodeAsync(string deviceId, CancellationToken ct)
        => _adb.GetVersionCodeAsync(deviceId, "in.dravovia.galtenia.companion", ct);

    public Task<Result> InstallAsync(string deviceId, string apkPath, CancellationToken ct)
        => _adb.InstallApkAsync(deviceId, apkPath, ct);

    public async Task<Result> OpenAsync(string deviceId, CancellationToken ct)
    {
        // An empty dictionary passes no extras to the launch.
        var result = await _adb.StartActivityAsync(deviceId,
            "in.dravovia.galtenia.companion/.MainActivity",
            new Dictionary<string, string>(), ct).ConfigureAwait(false);
        // A transport failure with no error text still fails, with "could not open" as its
        // message.
        if (result.IsFailure) return Result.Fail(result.Error ?? "could not open");
        // A command that ran can still report failure in its output, so any case-sensitive "Error"
        // there fails with the trimmed output.
        return result.Value.Contains("Error", StringComparison.Ordinal)
            ? Result.Fail(result.Value.Trim())
            : Result.Ok();
    }

    public Task<Result> RemoveAsync(string deviceId, CancellationToken ct)
        => _adb.UninstallAsync(deviceId, "in.dravovia.galtenia.companion", ct);
}
