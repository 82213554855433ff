/*
 * Passes every call through to the wrapped companion service and, only after a successful deploy,
 * collect or removal, notifies the preparation service. A deploy reports whether the agent is new,
 * a collect marks the phone collected, and a removal marks it removed.
 */
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;

namespace GalteNia.App.Services;

/// <summary>
/// ICompanionService decorator that tells <see cref="AgentPrepService"/> when
/// the companion has been deployed, collected from or removed.
/// </summary>
public sealed class TrackedCompanionService : ICompanionService
{
    private readonly ICompanionService _inner;
    /// <summary>
    /// Invoked only when a success is reported, never in the constructor.
    /// </summary>
    private readonly Func<AgentPrepService> _prep;

    public TrackedCompanionService(ICompanionService inner, Func<AgentPrepService> prep)
    {
        _inner = inner;
        _prep = prep;
    }

    public async Task<Result<string>> DeployAsync(
        string deviceId, string apkPath, CancellationToken ct = default)
    {
        // Checked before deploying: if the agent was absent and the deploy succeeds, the phone
        // counts as installed by this tool; a phone that already had it does not.
        var had = await _inner.IsInstalledAsync(deviceId, ct).ConfigureAwait(false);
        var r = await _inner.DeployAsync(deviceId, apkPath, ct).ConfigureAwait(false);

        if (r.IsSuccess)
            _prep().NoteDeployed(deviceId, installedNow: !had);
        return r;
    }

    public async Task<Result<string>> CollectBundleAsync(
        string deviceId, string localDir, CancellationToken ct = default)
    {
        var r = await _inner.CollectBundleAsync(deviceId, localDir, ct).ConfigureAwait(false);

        // A failed collect leaves the phone open to automatic preparation and exit clean-up.
        if (r.IsSuccess)
            _prep().NoteCollected(deviceId);
        return r;
    }

    public Task<bool> IsInstalledAsync(string deviceId, CancellationToken ct = default)
        => _inner.IsInstalledAsync(deviceId, ct);

    public Task<Result<AgentStatus>> GetStatusAsync(string deviceId, CancellationToken ct = default)
        => _inner.GetStatusAsync(deviceId, ct);

    public Task<Result<AgentStatus>> WaitForExportAsync(
        string deviceId, string session, IProgress<AgentStatus>? progress = null,
        CancellationToken ct = default)
        => _inner.WaitForExportAsync(deviceId, session, progress, ct);

    public async Task<Result> RemoveAsync(string deviceId, CancellationToken ct = default)
    {
        var r = await _inner.RemoveAsync(deviceId, ct).ConfigureAwait(false);

        // The removal stands: no automatic preparation brings the agent back.
        // The next collect installs it again on demand.
        if (r.IsSuccess)
            _prep().NoteRemoved(deviceId);
        return r;
    }
}
