/*
 * Declares a transfer that takes a TransferRequest, returns a TransferResult and reports progress
 * through ScanProgress.
 */
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

public interface ITransferService
{
    Task<Result<TransferResult>> TransferAsync(
        TransferRequest request,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default);
}
