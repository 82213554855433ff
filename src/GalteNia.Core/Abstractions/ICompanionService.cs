/*
 * Manages an on-device companion agent: deploying or installing it from an APK path, checking its
 * presence and status, waiting on an export session, collecting its bundle locally and removing
 * it.
 */
using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

public interface ICompanionService
{
    /// <param name="categories">null takes everything</param>
    Task<Result<string>> DeployAsync(string deviceId, string apkPath, CancellationToken ct = default,
        IReadOnlyCollection<string>? categories = null);
    /// <summary>
    /// Unlike DeployAsync, this takes no category filter and returns no string value.
    /// </summary>
    Task<Result> InstallAsync(string deviceId, string apkPath, CancellationToken ct = default);
    Task<Result<string>> CollectBundleAsync(string deviceId, string localDir, CancellationToken ct = default);
    /// <summary>
    /// Returns a plain bool, not a Result, so no error message comes back.
    /// </summary>
    Task<bool> IsInstalledAsync(string deviceId, CancellationToken ct = default);

    /// <summary>The agent's status.</summary>
    Task<Result<AgentStatus>> GetStatusAsync(string deviceId, CancellationToken ct = default);

    /// <summary>
    /// Waits until the agent finishes the export of the named session.
    /// </summary>
    Task<Result<AgentStatus>> WaitForExportAsync(string deviceId, string session,
        IProgress<AgentStatus>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Returns a Result without a value, reporting only success or failure.
    /// </summary>
    Task<Result> RemoveAsync(string deviceId, CancellationToken ct = default);
}
