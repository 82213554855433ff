/*
 * Carries one immutable progress snapshot of a device scan: fraction done, stage name and
 * position, artifacts found, bytes processed, current item and optional per-type counts.
 */
namespace GalteNia.Core.Recovery;

public sealed class ScanProgress
{
    public string DeviceId { get; init; } = "";

    public double Fraction { get; init; }

    public string Stage { get; init; } = "";

    public int ArtifactsFound { get; init; }

    public long BytesProcessed { get; init; }

    public string? CurrentItem { get; init; }

    public int StageIndex { get; init; }

    public int StageCount { get; init; }

    public System.Collections.Generic.IReadOnlyDictionary<ArtifactType, int>? CountsByType { get; init; }
}
