namespace GalteNia.Core.Abstractions;

public sealed class CarveOptions
{
    /// <summary>Restrict extraction to these signature ids; null = every known signature.</summary>
    public ISet<string>? TypeFilter { get; init; }

    /// <summary>Give up on a file that hasn't terminated after this many bytes past its header.</summary>
    public long MaxFileBytes { get; init; } = 512L * 1024 * 1024; // 512 MiB

    /// <summary>Reject carved payloads that don't look like a real file (magic + consistent length).</summary>
    public bool ValidateStructure { get; init; } = true;

    /// <summary>
    /// When false, CarvedFile.Sha256 is expected to stay null.
    /// </summary>
    public bool ComputeHash { get; init; } = true;

    /// <summary>Where a JPEG has no EOI, end the carve at the next header instead.</summary>
    public bool RepairTruncated { get; init; } = true;

    /// <summary>
    /// Skip this many leading bytes before scanning — used to resume a
    /// carve from the last committed offset instead of offset 0.
    /// </summary>
    public long StartOffset { get; init; }
}
