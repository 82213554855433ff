namespace GalteNia.Core.Forensic;

/// <summary>
/// Where a partition's bytes sit on the raw device, with the file system and the encryption
/// evidence that could be read from them.
/// </summary>
public sealed record PartitionInfo
{
    /// <summary>Human name: the MBR type, the GPT partition name, or a tool's own name.</summary>
    public required string Name { get; init; }

    /// <summary>Byte offset of the region on the device, relative to the image start.</summary>
    public required long Offset { get; init; }

    /// <summary>Length of the region in bytes.</summary>
    public required long Length { get; init; }

    /// <summary>Detected file system family (<c>NTFS</c>, <c>ext4</c>, <c>FAT32</c>, …); null when the header is not recognised.</summary>
    public string? FileSystem { get; init; }

    /// <summary>The encryption evidence the partition itself carries — not a judgement about the device.</summary>
    public EncryptionScheme Encryption { get; init; }

    /// <summary>Shannon entropy of the sampled content, in bits per byte (0–8).</summary>
    public double ContentEntropy { get; init; }

    /// <summary>True when the file system's own structures were readable.</summary>
    public bool StructureReadable { get; init; }

    /// <summary>
    /// Free-text technical detail about the partition; null when there is nothing to add.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>Length in display form, e.g. <c>14.64 GB</c>.</summary>
    public string SizeText => BytesText(Length);

    /// <summary>Short encryption readout for the tree.</summary>
    public string EncryptionText => Encryption switch
    {
        EncryptionScheme.Plain => "In the clear",
        EncryptionScheme.FileBasedEncryption => "FBE (contents encrypted)",
        EncryptionScheme.DmCrypt => "FDE (encrypted)",
        EncryptionScheme.MetadataEncryption => "Metadata-encrypted",
        EncryptionScheme.Encrypted => "Encrypted / unknown",
        EncryptionScheme.NotApplicable => "—",
        _ => "Unknown"
    };

    /// <summary>
    /// Scales by 1024 per step while the value stays at least 1024, stopping at TB so larger sizes
    /// stay in TB rather than running past the unit list. For example, 15,719,727,104 bytes divides
    /// three times to about 14.64 and prints as 14.64 GB.
    /// </summary>
    internal static string BytesText(long n)
    {
        // Units step by 1024, so KB here means 1024 bytes; the last entry caps the loop index.
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double d = n;
        var i = 0;
        while (d >= 1024 && i < units.Length - 1)
        {
            d /= 1024;
            i++;
        }

        // The format keeps at most two decimals and drops trailing zeros, so 1024 bytes shows as 1
        // KB. A negative length is never scaled and prints in B.
        return $"{d:0.##} {units[i]}";
    }
}
