using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Extraction stage: one implementation per <see cref="RecoveryMethod"/> family
/// (direct copy, backup-file extraction, SQLite WAL/freelist/raw carving,
/// signature-based carving, file-index / cache / filesystem-record parsing).
/// Produces recovered artifacts with integrity scores; never modifies the device.
/// </summary>
public interface IArtifactExtractor
{
    string Name { get; }

    /// <summary>Artifact types this extractor is able to emit.</summary>
    IReadOnlyCollection<ArtifactType> Produces { get; }

    /// <summary>True when this extractor applies to the given context (access level, channel, file types).</summary>
    bool CanHandle(ExtractionContext context);

    /// <summary>
    /// Artifacts stream as they are found, so a consumer can show progress before the stage ends.
    /// </summary>
    IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext context,
        CancellationToken ct = default);

    /// <summary>True when this extractor can resume at per-file granularity using
    /// the carve offsets recorded in a mid-stage checkpoint.</summary>
    bool CanResumeMidStage => false;
}

/// <summary>
/// Shared mutable state for one scan. Later stages read DiscoveredBackups filled by detection, so
/// stage order matters.
/// </summary>
public sealed class ExtractionContext
{
    public required ScanRequest Request { get; init; }
    public required IDeviceSession Session { get; init; }
    public required string WorkingDirectory { get; init; } // where raw images are staged
    public List<string> DiscoveredBackups { get; } = []; // populated by the detection stage
    public List<string> Warnings { get; } = [];
    public IProgress<ScanProgress>? Progress { get; init; }

    /// <summary>Resume offsets carried in a mid-stage checkpoint, keyed by extractor name.</summary>
    public Dictionary<string, long> CarveOffsets { get; } = [];

    /// <summary>How far the running stage has got, in its own unit.</summary>
    public ScanWork Work { get; } = new();
}
