using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Transfer from one phone to another as described by a <see cref="TransferRequest"/>.
/// </summary>
public interface ITransferService
{
    /// <summary>
    /// Progress is reported with ScanProgress, the same type recovery scans use.
    /// </summary>
    Task<Result<TransferResult>> TransferAsync(TransferRequest request,
        IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
}
