/*
 * Runs scan requests for several devices in parallel through one engine, using a semaphore to
 * limit how many run at once. Each engine progress report updates a per-device state, and the list
 * of all states is republished as combined progress. Duplicate device ids are dropped, and any
 * exception becomes a failed result in that request's slot.
 */
using GalteNia.Core;
using GalteNia.Core.Common;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteNia.Engine;

/// <summary>
/// Runs scans for several devices through ONE engine, at most <c>maxConcurrency</c> at a time,
/// and publishes their combined progress.
/// </summary>
public sealed class ScanManager : IScanManager
{
    private readonly IRecoveryEngine _engine;
    private readonly ILogger<ScanManager> _log;

    public ScanManager(IRecoveryEngine engine, ILogger<ScanManager> log)
    {
        _engine = engine;
        _log = log;
    }

    public async Task<IReadOnlyList<Result<RecoveryResult>>> ScanAllAsync(
        IReadOnlyList<ScanRequest> requests,
        IProgress<MultiScanProgress>? progress = null,
        int maxConcurrency = 4,
        CancellationToken ct = default)
    {
        // DistinctBy keeps the first request for each device id. The results array follows this
        // shortened list, so it may hold fewer entries than the input.
        requests = requests.DistinctBy(r => r.DeviceId).ToList();
        var states = requests.ToDictionary(r => r.DeviceId, r => new DeviceScanState { DeviceId = r.DeviceId, DeviceName = r.DeviceId });
        // The snapshot holds the same state objects that are changed in place, so each Publish
        // reports their current values.
        var snapshot = states.Values.ToList();

        void Publish() => progress?.Report(new MultiScanProgress { Devices = snapshot });
        Publish();

        // A maxConcurrency of zero or less is raised to 1.
        using var gate = new SemaphoreSlim(Math.Max(1, maxConcurrency));

        var results = new Result<RecoveryResult>[requests.Count];
        await Task.WhenAll(requests.Select(async (req, idx) => {
            // The wait sits outside try, so a cancelled wait never releases a slot it did not
            // take. The cancellation then surfaces through Task.WhenAll.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            var st = states[req.DeviceId];
            try
            {
                st.Stage = "Starting";
                Publish();
                var inner = new Progress<ScanProgress>(p =>
                {
                    st.Stage = p.Stage;
                    // Negative fractions are ignored and the fraction only moves forward, so a
                    // report arriving late cannot move the bar back.
                    if (p.Fraction >= 0) st.Fraction = Math.Max(st.Fraction, p.Fraction);
                    st.ArtifactsFound = p.ArtifactsFound;
                    if (p.CountsByType is not null) st.CountsByType = p.CountsByType;
                    Publish();
                });
                var res = await _engine.ScanAsync(req, inner, ct).ConfigureAwait(false);
                results[idx] = res;
                st.IsComplete = true;
                // Once the engine returns, the device shows complete at fraction 1, whether the
                // scan succeeded or failed.
                st.Fraction = 1;
                if (res.IsFailure) { st.Failed = true; st.Error = res.Error; st.Stage = "Failed"; }
                else { st.ArtifactsFound = res.Value!.TotalCount; st.Stage = "Done"; }
            }
            catch (Exception ex)
            {
                // Turning the exception into a failed result fills this slot and lets the other
                // devices' scans carry on.
                results[idx] = Result.Fail<RecoveryResult>(ex.Message);
                st.Failed = true; st.IsComplete = true; st.Error = ex.Message; st.Stage = "Error";
                _log.LogWarning(ex, "scan failed for {Device}", req.DeviceId);
            }
            finally { gate.Release(); Publish(); }
        }).ToList()).ConfigureAwait(false);
        return results;
    }
}
