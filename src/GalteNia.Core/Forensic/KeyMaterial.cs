namespace GalteNia.Core.Forensic;

/// <summary>
/// One value found in key storage, described by its structure only.
/// </summary>
/// <param name="Kind">What the entry is, in its own vocabulary.</param>
/// <param name="Id">The entry's identifier, as it appears in the record.</param>
/// <param name="LengthBytes">Total record length in bytes.</param>
/// <param name="Fingerprint">Hex fingerprint of the record, never key text.</param>
/// <param name="Note">Technical detail.</param>
public sealed record KeyMaterialEntry(
    string Kind,
    string Id,
    int LengthBytes,
    string Fingerprint,
    string? Note);

/// <summary>
/// What a block of key storage carried, read for its structure only.
/// </summary>
public sealed record KeyMaterialSummary
{
    /// <summary>
    /// The location the block was read from, a device path or a file, shown alongside Provenance.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>The entries found — none when the block carries nothing.</summary>
    public IReadOnlyList<KeyMaterialEntry> Entries { get; init; } = [];

    /// <summary>
    /// Whether the block itself carried an RPMB sub-structure.
    /// </summary>
    public bool RpmbField { get; init; }

    /// <summary>True when the RPMB field is all zeros.</summary>
    public bool RpmbZeroed { get; init; }

    /// <summary>The block's <c>Type</c>; null when unrecognized or absent.</summary>
    public int? Type { get; init; }

    /// <summary>The block's <c>Version</c> word; null when unrecognized or absent.</summary>
    public int? Version { get; init; }

    /// <summary>
    /// Where this summary came from: the device's key storage, or a freestanding file.
    /// </summary>
    public required string Provenance { get; init; }
}
