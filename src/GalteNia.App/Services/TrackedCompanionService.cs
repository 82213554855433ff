using System.Collections.Concurrent;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.App.Localization;

namespace GalteNia.App.Services;

/// <summary>Wraps the companion service so that every deploy, install, collection and removal of the MRP-Agent is reported to the agent prep page.</summary>
public sealed class TrackedCompanionService : ICompanionService
{
    private readonly ICompanionService _inner;
    /// <summary>
    /// Called at each report and never during construction, so the prep service is looked up only
    /// when something is noted.
    /// </summary>
    private readonly Func<AgentPrepService> _prep;

    public TrackedCompanionService(ICompanionService inner, Func<AgentPrepService> prep)
    {
        _inner = inner;
        _prep = prep;
    }

    public async Task<Result<string>> DeployAsync(string deviceId, string apkPath, CancellationToken ct = default, IReadOnlyCollection<string>? categories = null)
    {
        // Asked before deploying, so NoteDeployed learns whether the agent was already present.
        // Asking after a successful deploy would lose that answer.
        var had = await _inner.IsInstalledAsync(deviceId, ct).ConfigureAwait(false);
        var outcome = await _inner.DeployAsync(deviceId, apkPath, ct, categories).ConfigureAwait(false);
        if (outcome.IsSuccess)
            _prep().NoteDeployed(deviceId, installedNow: !had, categories);
        else
            _prep().Note(deviceId, Loc.T("MRP-Agent could not be opened"), ViewModels.LogKind.Error, outcome.Error);
        return outcome;
    }

    // Collect can be pressed without tapping "check again", so other pages would still show a phone as agent-off — and
    // could plan to deploy onto it, or wrongly announce it as having been set up. Reflect the agent truth from here too.
    public async Task<Result<string>> CollectBundleAsync(string deviceId, string localDir, CancellationToken ct = default)
    {
        var outcome = await _inner.CollectBundleAsync(deviceId, localDir, ct).ConfigureAwait(false);
        if (outcome.IsSuccess)
            _prep().NoteCollected(deviceId);
        return outcome;
    }

    public async Task<Result> InstallAsync(string deviceId, string apkPath, CancellationToken ct = default)
    {
        var outcome = await _inner.InstallAsync(deviceId, apkPath, ct).ConfigureAwait(false);
        if (outcome.IsSuccess) _prep().NoteInstalled(deviceId);
        else _prep().Note(deviceId, Loc.T("MRP-Agent could not be installed"), ViewModels.LogKind.Error, outcome.Error);
        return outcome;
    }

    /// <summary>
    /// Queries change nothing on the phone, so they pass straight through without a note.
    /// </summary>
    public Task<bool> IsInstalledAsync(string deviceId, CancellationToken ct = default) => _inner.IsInstalledAsync(deviceId, ct);

    public Task<Result<AgentStatus>> GetStatusAsync(string deviceId, CancellationToken ct = default) => _inner.GetStatusAsync(deviceId, ct);

    // Waiting for the agent's export is how a collection finishes, so the per-category progress the agent reports must reach
    // the prep page — otherwise it stays on "ready to collect" for the whole of a collection that has in fact moved on.
    public Task<Result<AgentStatus>> WaitForExportAsync(string deviceId, string session,
        IProgress<AgentStatus>? progress = null, CancellationToken ct = default)
    {
        // This map lives for one wait only. A category is noted only when its value differs from
        // the last one seen, so repeated identical status reports don't flood the page. A new wait
        // starts with nothing seen.
        var seen = new Dictionary<string, AgentCategory>(StringComparer.Ordinal);
        var relay = new Progress<AgentStatus>(status =>
        {
            foreach (var (category, value) in status.Categories)
                if (!seen.TryGetValue(category, out var previous) || previous != value)
                {
                    seen[category] = value;
                    _prep().NoteCategory(deviceId, category, value);
                }
            // The caller's own progress still receives every status, changed or not.
            progress?.Report(status);
        });
        return _inner.WaitForExportAsync(deviceId, session, relay, ct);
    }

    public async Task<Result> RemoveAsync(string deviceId, CancellationToken ct = default)
    {
        var outcome = await _inner.RemoveAsync(deviceId, ct).ConfigureAwait(false);
        // Only a successful removal is noted. A failed one leaves the page's picture of the phone
        // as it was.
        if (outcome.IsSuccess) _prep().NoteRemoved(deviceId);
        return outcome;
    }
}
