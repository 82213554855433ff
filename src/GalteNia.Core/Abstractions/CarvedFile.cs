using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// A file recovered by signature carving; Offset and Type together trace it back to its source
/// image.
/// </summary>
public sealed class CarvedFile
{
    public required string OutputPath { get; init; }

    /// <summary>Signature id, e.g. "jpeg". Used to pick an extension and to name the artifact.</summary>
    public required string Type { get; init; }

    /// <summary>Byte offset of the header within the image that produced it.</summary>
    public long Offset { get; init; }

    public long SizeBytes { get; init; }

    public string? Sha256 { get; init; }

    /// <summary>
    /// Defaults to Partial until validation raises or lowers it.
    /// </summary>
    public IntegrityScore Integrity { get; init; } = IntegrityScore.Partial();

    /// <summary>Path to a repaired, decodable copy when the carved file itself is undecodable.</summary>
    public string? RepairedPath { get; init; }

    public string? RepairNote { get; init; }
}
