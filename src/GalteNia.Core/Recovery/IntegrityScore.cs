using GalteNia.Core.Recovery;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteNia.Core.Recovery;

/// <summary>
/// A trust score attached to every artifact. <see cref="Confidence"/> is a 0..1 value the
/// UI can render as a bar; <see cref="Level"/> is the coarse bucket used for color coding.
/// </summary>
/// <remarks>
/// Pure data (no behavior) — folded into artifact metadata.
/// </remarks>
public readonly record struct IntegrityScore(IntegrityLevel Level, double Confidence, string? Reason = null)
{
    public static IntegrityScore Unknown => new(IntegrityLevel.Unknown, 0, "not evaluated");
    public static IntegrityScore Verified(string? reason = null) => new(IntegrityLevel.Verified, 1.0, reason ?? "byte-for-byte / strict validation passed");
    public static IntegrityScore Good(double c = 0.85, string? reason = null) => new(IntegrityLevel.Good, c, reason);
    public static IntegrityScore Partial(double c = 0.5, string? reason = null) => new(IntegrityLevel.Partial, c, reason);
    public static IntegrityScore Corrupt(string? reason = null) => new(IntegrityLevel.Corrupt, 0.1, reason);
}

/// <summary>
/// Aggregate progress for a multi-device scan, reported to the UI.
/// </summary>
public sealed class MultiScanProgress
{
    /// <summary>One entry per attached device, in display order.</summary>
    public required IReadOnlyList<DeviceScanState> Devices { get; init; }

    public int TotalArtifacts => Devices.Sum(d => d.ArtifactsFound);

    /// <summary>Average of per-device fractions (0..1).</summary>
    public double OverallFraction => Devices.Count == 0 ? 0 : Devices.Average(d => d.Fraction);

    public bool AllComplete => Devices.All(d => d.IsComplete);
}

/// <summary>Progress for one device within a <see cref="MultiScanProgress"/>.</summary>
public sealed class DeviceScanState
{
    public required string DeviceId { get; init; }
    public required string DeviceName { get; init; }
    /// <summary>Human label of what's happening now.</summary>
    public string Stage { get; set; } = "Queued";
    /// <summary>0..1 progress within this device.</summary>
    public double Fraction { get; set; }
    public int ArtifactsFound { get; set; }
    /// <summary>Artifacts found so far by type, as the engine last reported them.</summary>
    public IReadOnlyDictionary<ArtifactType, int>? CountsByType { get; set; }
    public bool IsComplete { get; set; }
    public bool Failed { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// A resumable scan's persisted progress.
/// </summary>
public sealed class ScanCheckpoint
{
    public required string Id { get; init; }                 // artifact id prefix
    public required string DeviceId { get; init; }
    public required string CaseId { get; init; }
    public string OutputDirectory { get; init; } = "";
    public ScanMode Mode { get; init; }
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Stages that finished and are durably represented in <see cref="Artifacts"/>.</summary>
    public HashSet<string> CompletedStages { get; init; } = new();

    /// <summary>Artifacts recovered so far.</summary>
    public List<RecoveredArtifact> Artifacts { get; init; } = new();

    /// <summary>Warnings gathered so far.</summary>
    public List<string> Warnings { get; init; } = new();

    /// <summary>Partial artifacts from a stage that was <i>in progress</i> when persisted.
    /// Merged on resume even though its stage isn't in <see cref="CompletedStages"/> yet.</summary>
    public List<RecoveredArtifact> InProgressArtifacts { get; init; } = new();

    /// <summary>Per-signature byte-scan resume offsets for the structured carver, so a
    /// resume picks up mid-image rather than rescanning from byte 0.</summary>
    public Dictionary<string, long> CarveOffsets { get; init; } = new();

    public int ArtifactsSoFar { get; set; }

    /// <summary>Display stage that was running, so resume can show "Resuming at <stage>".</summary>
    public string? InProgressStage { get; set; }
}
