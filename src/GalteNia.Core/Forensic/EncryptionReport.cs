namespace GalteNia.Core.Forensic;

/// <summary>
/// Result of analyzing an encrypted device image: the image itself, its
/// partitions, boot and security state, key material, decrypt status and the
/// recovery options offered to the operator.
/// </summary>
public sealed record EncryptionReport
{
    /// <summary>Path of the analyzed image.</summary>
    public required string ImagePath { get; init; }

    /// <summary>Image size in bytes; formatted for humans via <see cref="ImageSizeText"/>.</summary>
    public required long ImageSize { get; init; }

    /// <summary>Detected on-disk container format.</summary>
    public string ImageFormat { get; init; } = "raw";

    /// <summary>Partition table kind; defaults to "GPT".</summary>
    public string PartitionTableKind { get; init; } = "GPT";

    /// <summary>Decoded partition entries.</summary>
    public IReadOnlyList<PartitionInfo> Partitions { get; init; } = System.Array.Empty<PartitionInfo>();

    /// <summary>Verified-boot state of the image.</summary>
    public VerifiedBootState VerifiedBoot { get; init; }

    /// <summary>Security configuration text found in the image; null if none was found.</summary>
    public string? SecurityConfig { get; init; }

    /// <summary>Key material located in the image.</summary>
    public KeyMaterialSummary? KeyMaterial { get; init; }

    /// <summary>Decrypt status of the image.</summary>
    public DecryptStatus Status { get; init; } = DecryptStatus.Unknown;

    /// <summary>Plain-language headline shown first.</summary>
    public required string Verdict { get; init; }

    /// <summary>Recovery options the operator has.</summary>
    public IReadOnlyList<string> SupportedPaths { get; init; } = System.Array.Empty<string>();

    /// <summary>Caveats and additional remarks.</summary>
    public IReadOnlyList<string> Notes { get; init; } = System.Array.Empty<string>();

    /// <summary>Quick identity fingerprint of the image, if computed.</summary>
    public string? QuickFingerprint { get; init; }

    /// <summary>When the analysis ran; defaults to construction time.</summary>
    public DateTime AnalyzedUtc { get; init; } = DateTime.UtcNow;

    /// <summary><see cref="ImageSize"/> formatted for humans.</summary>
    public string ImageSizeText => PartitionInfo.BytesText(ImageSize);

    /// <summary>
    /// The userdata partition (case-insensitive match), or null if there is none.
    /// </summary>
    public PartitionInfo? UserData => Partitions.FirstOrDefault(
        p => p.Name.Equals("userdata", StringComparison.OrdinalIgnoreCase));
}
