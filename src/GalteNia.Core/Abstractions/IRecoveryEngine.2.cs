/*
 * Declares a single scan entry point that takes a ScanRequest, reports ScanProgress and returns a
 * RecoveryResult inside a Result.
 */
using GalteNia.Core.Recovery;
using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>Source-agnostic scanner.</summary>
public interface IRecoveryEngine
{
    Task<Result<RecoveryResult>> ScanAsync(ScanRequest request, IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
}
