using System.Collections.Generic;

namespace GalteNia.Engine.Images;

/// <summary>Read-only description of a supported still-unmounted evidence image. Container metadata, if present, is descriptive only; hashes are recomputed by the evidence-hash task.</summary>

public sealed record EvidenceImageInfo
{

    /// <summary>Sniffed image format.</summary>

    public required EvidenceImageFormat Format { get; init; }

    /// <summary>Logical disk/media size exposed by the image.</summary>

    public required long MediaSize { get; init; }

    /// <summary>Original segment files in logical order. A single-file raw/EWF image returns one full path.</summary>

    public required IReadOnlyList<string> SegmentFiles { get; init; }

    /// <summary>Container-logical-sector size, bytes (EWF only; null for raw).</summary>

    public int? BytesPerSector { get; init; }

    /// <summary>Container-logical sector count (EWF only).</summary>

    public long? SectorCount { get; init; }

    /// <summary>EWF chunk size, bytes (EWF only).</summary>

    public int? ChunkSize { get; init; }

    /// <summary>Fields read from the EWF container without decompressing any data: acquisition MD5/SHA-1. Contains only fields read so far; this is not a comprehensive decoded metadata model.</summary>

    public string? StoredMd5 { get; init; }

    /// <summary>
    /// Stored SHA-1 from the container, null when absent or not EWF; descriptive only, never a
    /// verification result.
    /// </summary>
    public string? StoredSha1 { get; init; }

    /// <summary>Acquisition identifiers stored in the container header — free text entered by the examiner at acquisition time. Written into the sidecar for the report; never shown to the user as if this program measured them. For a plain raw image (or anything without a decoded header), all null.</summary>

    public string? CaseNumber { get; init; }
    /// <summary>
    /// EWF header key "n"; null when missing or empty.
    /// </summary>
    public string? EvidenceNumber { get; init; }
    public string? Examiner { get; init; }
    public string? Description { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Already normalized: a UTC timestamp, a local time flagged as having no time zone, or the
    /// header text unchanged.
    /// </summary>
    public string? AcquisitionDate { get; init; }
    /// <summary>
    /// EWF header key "av"; null when missing or empty.
    /// </summary>
    public string? AcquisitionSoftware { get; init; }
    /// <summary>
    /// EWF header key "ov"; null when missing or empty.
    /// </summary>
    public string? AcquisitionOs { get; init; }
    /// <summary>
    /// EWF header key "md"; null when missing or empty.
    /// </summary>
    public string? Model { get; init; }
    /// <summary>
    /// EWF header key "sn"; null when missing or empty.
    /// </summary>
    public string? SerialNumber { get; init; }

    /// <summary>Every structured header value we found, keyed by EWF's one-letter names — the full list of header keys for the sidecar, so a value we have no dedicated property for is not silently lost.</summary>

    public IReadOnlyDictionary<string, string> HeaderValues { get; init; } = new Dictionary<string, string>();
}
