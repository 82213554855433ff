using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

// runs several scans side by side, at most maxConcurrency at a time
public interface IScanManager
{
    /// <summary>
    /// maxConcurrency defaults to 4 when the caller passes none.
    /// </summary>
    Task<IReadOnlyList<Result<RecoveryResult>>> ScanAllAsync(IReadOnlyList<ScanRequest> requests,
        IProgress<MultiScanProgress>? progress = null, int maxConcurrency = 4, CancellationToken ct = default);
}
