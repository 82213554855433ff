/*
 * Runs one scan request with ScanProgress updates, returning a RecoveryResult wrapped in a Result.
 */
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

public interface IRecoveryEngine
{
    Task<Result<RecoveryResult>> ScanAsync(ScanRequest request,
        IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
}
