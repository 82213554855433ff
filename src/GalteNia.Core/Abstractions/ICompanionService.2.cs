using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// The on-device GalteNia Agent, used for non-destructive acquisition.
/// </summary>
public interface ICompanionService
{
    /// <summary>
    /// Installs the agent package from apkPath on the given device.
    /// </summary>
    Task<Result<string>> DeployAsync(string deviceId, string apkPath, CancellationToken ct = default);

    /// <summary>Fetches a collected evidence bundle from the device to a local folder.</summary>
    Task<Result<string>> CollectBundleAsync(string deviceId, string localDir, CancellationToken ct = default);
    /// <summary>
    /// Returns a plain bool rather than a Result, so a failed check cannot be told apart from "not
    /// installed".
    /// </summary>
    Task<bool> IsInstalledAsync(string deviceId, CancellationToken ct = default);
    Task<Result<AgentStatus>> GetStatusAsync(string deviceId, CancellationToken ct = default);
    /// <summary>
    /// Waits on the given export session, reporting each AgentStatus through progress if one is
    /// supplied.
    /// </summary>
    Task<Result<AgentStatus>> WaitForExportAsync(
        string deviceId,
        string session,
        IProgress<AgentStatus>? progress = null,
        CancellationToken ct = default);
    /// <summary>
    /// Removes the agent from the device.
    /// </summary>
    Task<Result> RemoveAsync(string deviceId, CancellationToken ct = default);
}
