/*
 * Declares running a list of ScanRequests together with MultiScanProgress, returning a list of
 * Results, with concurrency defaulting to four.
 */
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

public interface IScanManager
{
    Task<IReadOnlyList<Result<RecoveryResult>>> ScanAllAsync(
        IReadOnlyList<ScanRequest> requests,
        IProgress<MultiScanProgress>? progress = null,
        int maxConcurrency = 4,
        CancellationToken ct = default);
}
