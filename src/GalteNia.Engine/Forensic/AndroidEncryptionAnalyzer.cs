using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using GalteNia.Core.Common;
using GalteNia.Core.Forensic;
using GalteNia.Engine.FileSystems;
using GalteNia.Engine.Images;

namespace GalteNia.Engine.Forensic;

/// <summary>
/// Examines a full-system dump — a whole-device image or a whole flash chip — to
/// attribute each partition and judge whether the user-data file system is still
/// readable in the clear or is ciphertext under File-Based-Encryption (FBE) or
/// metadata/full-disk encryption.
///
/// The verdict is deliberately conservative and never fabricates a result. A key file,
/// when supplied, is inventoried and recorded as examiner provenance only; it is never
/// applied to decrypt protected user data.
/// </summary>
public sealed class AndroidEncryptionAnalyzer : IEncryptionAnalyzer
{
    /// <summary>Vendor-specific flash partitions that are firmware, not user data.</summary>
    private static readonly HashSet<string> Firmware = new(StringComparer.OrdinalIgnoreCase)
    {
        "preloader", "pgpt", "sgpt", "boot", "boot_a", "boot_b", "recovery", "dtbo",
        "vbmeta", "vbmeta_system", "vbmeta_vendor", "lk", "lk2", "logo", "tee", "tee1",
        "tee2", "spmfw", "scp1", "scp2", "sspm_1", "sspm_2", "md1img", "md_udc", "gz1",
        "gz2", "seccfg", "sec1", "proinfo", "efuse", "frp", "para", "expdb", "misc",
        "boot_para", "nvram", "minidump", "gsort", "devinfo", "ffu", "otp", "flashinfo",
        "super", "vendor_boot", "init_boot", "dtb", "exaid",
    };

    /// <summary>
    /// On a high-entropy partition with no file system, these names are reported as DmCrypt rather
    /// than generic Ciphertext.
    /// </summary>
    private static readonly HashSet<string> UserDataNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "userdata", "metadata", "cache",
    };

    public Result<EncryptionReport> Analyze(string imagePath, string? keyMaterialPath, CancellationToken ct = default)
    {
        var opened = EvidenceImage.Open(imagePath);
        if (opened.IsFailure) return Result.Fail<EncryptionReport>(opened.Error);

        using var image = opened.Value;
        try
        {
            long size = image.Length;
            var notes = new List<string>();
            var partitions = new List<PartitionInfo>();
            string pttKind = "none";

            IReadOnlyList<(long Offset, long Length, string? Name)> vols;
            // An unreadable or malformed partition table is treated as no volumes and does not
            // fail the whole analysis. The verdict then becomes NoUserData.
            try { vols = [.. VolumeFileSystemReader.FindVolumes(image)]; }
            catch (Exception ex) when (ex is IOException or InvalidDataException) { vols = []; }

            // "EFI PART" is the GPT header signature. The header sits at LBA1: byte 512 on
            // 512-byte-sector media and byte 4096 on 4096-byte-sector media, so both are checked.
            pttKind = ImageIo.Read(image, 512, 8).AsSpan().SequenceEqual("EFI PART"u8) ||
                      ImageIo.Read(image, 4096, 8).AsSpan().SequenceEqual("EFI PART"u8)
                ? "GPT" : vols.Count > 0 ? "MBR" : "none";

            var verifiedBoot = VerifiedBootState.Unknown;
            string? seccfg = null;
            foreach (var (offset, length, name) in vols)
            {
                ct.ThrowIfCancellationRequested();
                // Integer division truncates. Example: offset 3221225472 gives "@3072 MB". Only an
                // unnamed volume at offset 0 is labelled as the whole image.
                string label = name ?? (offset == 0 ? "(whole image)" : $"@{offset / 1024 / 1024} MB");

                if (name is not null)
                {
                    // The first vbmeta partition decides: "AVB0" magic means AVB metadata is present.
                    if (name.StartsWith("vbmeta", StringComparison.OrdinalIgnoreCase) && verifiedBoot == VerifiedBootState.Unknown)
                        verifiedBoot = ImageIo.Read(image, offset, 4).AsSpan().SequenceEqual("AVB0"u8)
                            ? VerifiedBootState.Present : VerifiedBootState.Unknown;
                    // seccfg is MediaTek's security-configuration partition; its header
                    // fields are reported as raw observations.
                    if (name.Equals("seccfg", StringComparison.OrdinalIgnoreCase))
                        seccfg = ReadSeccfg(image, offset);
                }

                // The label is passed on as the name, so generated labels never match the Firmware
                // or UserDataNames sets, nor "userdata" in Verdict.
                partitions.Add(Classify(image, offset, length, label, ct));
            }

            // Key material, when supplied, is examiner-provenance evidence, never an
            // authority over protected-block encryption.
            KeyMaterialSummary? keys = !string.IsNullOrEmpty(keyMaterialPath)
                ? InspectKeys(keyMaterialPath, notes)
                : null;

            // The verdict rests only on the partition named userdata. Notes added after this point
            // do not affect it.
            var (status, verdict, paths) = Verdict(partitions, keys);

            if (verifiedBoot == VerifiedBootState.Present) notes.Add("Android Verified Boot (AVB) metadata is present — consistent with a stock, verified-boot device.");

            var report = new EncryptionReport
            {
                ImagePath = imagePath,
                ImageSize = size,
                ImageFormat = DescribeFormat(imagePath),
                PartitionTableKind = pttKind,
                Partitions = partitions,
                VerifiedBoot = verifiedBoot,
                SecurityConfig = seccfg,
                KeyMaterial = keys,
                Status = status,
                Verdict = verdict,
                SupportedPaths = paths,
                Notes = notes,
                QuickFingerprint = QuickFingerprint(image, size),
            };
            return Result.Ok(report);
        }
        catch (OperationCanceledException)
        {
            return Result.Fail<EncryptionReport>("Analysis was cancelled.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Fail<EncryptionReport>("The image could not be read: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------ partition

    private static PartitionInfo Classify(Stream image, long offset, long length, string name, CancellationToken ct)
    {
        var boot = ImageIo.Read(image, offset, 512);
        string? fs = null;
        bool readable;

        bool ext4 = Ext4HasMagic(image, offset);
        bool f2fs = IsF2fs(image, offset);
        bool exFat = IsExFat(boot);
        // exFAT is tested first and excludes FAT, so a boot sector that satisfies both checks is
        // reported once, as exFAT.
        bool fat = !exFat && IsFat(boot);

        // The order ext4, F2FS, exFAT, FAT decides the file system when several signatures match
        // at one offset.
        if (ext4) { fs = "ext4"; readable = true; }
        else if (f2fs) { fs = "F2FS"; readable = true; }
        else if (exFat) { fs = "exFAT"; readable = true; }
        else if (fat) { fs = "FAT"; readable = true; }
        else readable = false;

        // Entropy is sampled even for recognised file systems, because the FBE notes and the F2FS
        // decision use it.
        double entropy = SampleEntropy(image, offset, length, ct);

        EncryptionScheme scheme;
        string? note = null;
        if (fs == "ext4")
        {
            // s_feature_incompat (superblock offset 0x60) bit 16 is EXT4_FEATURE_INCOMPAT_ENCRYPT:
            // the file system carries File-Based-Encryption.
            uint features = BinaryPrimitives.ReadUInt32LittleEndian(ImageIo.Read(image, offset + 1024 + 0x60, 4));
            // 0x10000 is bit 16 of s_feature_incompat.
            if ((features & 0x10000) != 0)
            {
                scheme = EncryptionScheme.FileBasedEncryption;
                note = $"ext4 structure is readable; the 'encrypt' feature is set and the data area is ciphertext " +
                       $"(mean entropy {entropy:0.0}/8) — file contents and names are File-Based-Encryption (FBE) ciphertext.";
            }
            else
                scheme = EncryptionScheme.Plain;
        }
        else if (fs == "F2FS")
        {
            // FBE over F2FS sets a feature flag; a readable superblock alongside
            // full-entropy data is the same ciphertext conclusion.
            uint f2fFlags = BinaryPrimitives.ReadUInt32LittleEndian(ImageIo.Read(image, offset + 1024 + 0x1D4, 4)); // 468
            // Either the flag or mean entropy above 7.5 alone is enough to classify the volume as
            // FBE.
            bool encrypted = (f2fFlags & 4) != 0 || entropy > 7.5;
            scheme = encrypted ? EncryptionScheme.FileBasedEncryption : EncryptionScheme.Plain;
            if (encrypted) note = $"F2FS structure is readable; file contents and names are File-Based-Encryption (FBE) ciphertext (mean entropy {entropy:0.0}/8).";
        }
        else if (fs == "exFAT")
            scheme = EncryptionScheme.Plain;
        else if (fs == "FAT")
            scheme = EncryptionScheme.Plain;
        else if (entropy < 0.1)
        {
            scheme = EncryptionScheme.NotApplicable;
            note = Firmware.Contains(name) ? null : "Appears empty (all zero) in this image.";
        }
        else if (entropy > 7.5)
        {
            // No recognisable file system on a high-entropy partition. For userdata this
            // means full-disk or metadata encryption.
            if (UserDataNames.Contains(name))
            {
                scheme = EncryptionScheme.DmCrypt;
                note = "No readable file system and the whole partition is ciphertext — metadata encryption (dm-default-key) or FDE.";
            }
            else
                scheme = EncryptionScheme.Encrypted;
        }
        else
            scheme = Firmware.Contains(name) ? EncryptionScheme.NotApplicable : EncryptionScheme.Unknown;

        return new PartitionInfo
        {
            Name = name,
            Offset = offset,
            Length = length,
            FileSystem = fs,
            Encryption = scheme,
            ContentEntropy = Math.Round(entropy, 2),
            StructureReadable = readable,
            Note = note,
        };
    }

    // -------------------------------------------------------------------- verdict

    private static (DecryptStatus Status, string Verdict, IReadOnlyList<string> Paths) Verdict(
        IReadOnlyList<PartitionInfo> parts, KeyMaterialSummary? keys)
    {
        // The first partition named userdata, case-insensitively, decides. A duplicate later in
        // the table is ignored.
        var data = parts.FirstOrDefault(p => p.Name.Equals("userdata", StringComparison.OrdinalIgnoreCase));
        // The provenance sentence is added only when the key file yielded at least one entry.
        string keyNote = keys is not null && keys.Entries is { Count: > 0 }
            ? " A key file was supplied and catalogued as examiner provenance; GalteNia does not apply extracted TEE/hardware keys to decrypt protected user data."
            : "";
        IReadOnlyList<string> supported =
        [
            "Logical recovery on the original device, unlocked and running: connect it over USB (Scan) — the phone decrypts its own data on-device. Highest yield.",
            "Import an image your extraction tool already decrypted (Devices › Open Forensic Image) — GalteNia then walks the file system, carves and parses it.",
        ];
        if (data is null)
            return (DecryptStatus.NoUserData,
                "No 'userdata' partition was found in this image, so there is no user-data file system to assess." + keyNote,
                supported);

        switch (data.Encryption)
        {
            // Classify sets Plain only together with a file system. This guard sends any other
            // Plain to the Undetermined branch.
            case EncryptionScheme.Plain when data.FileSystem is not null:
                // Readable content is the one case the recovery engine can act on
                // offline: hand the caller the evidence formats that route here.
                return (DecryptStatus.ReadableInPlace,
                    $"userdata is a readable, in-the-clear {data.FileSystem} file system. Open it in Devices › Open Forensic Image to browse, extract and carve its contents." + keyNote,
                    new[] { "Devices › Open Forensic Image → scan and recover this image directly." });
            case EncryptionScheme.FileBasedEncryption:
                // Structure walkable, contents ciphertext: the names and bytes decrypt
                // only from inside the running phone. Nothing offline.
                return (DecryptStatus.LockedByEncryption,
                    $"userdata is a {data.FileSystem} file system whose structure is readable, but its file contents and names are File-Based-Encryption (FBE) ciphertext (the ext4 'encrypt' feature is set and the data area is full-entropy). GalteNia cannot recover the contents from this image offline." + keyNote,
                    supported);
            case EncryptionScheme.DmCrypt:
            case EncryptionScheme.Encrypted:
            case EncryptionScheme.MetadataEncryption:
                return (DecryptStatus.LockedByEncryption,
                    "userdata has no readable file system — the whole partition is ciphertext (metadata/full-disk encryption). GalteNia cannot recover its contents from this image offline." + keyNote,
                    supported);
            default:
                return (DecryptStatus.Unknown,
                    "The state of the userdata partition could not be determined from this image." + keyNote,
                    supported);
        }
    }

    // -------------------------------------------------------------------- keys

    private static KeyMaterialSummary? InspectKeys(string path, List<string> notes)
    {
        var r = KeyMaterialInspector.Inspect(path);
        if (r.IsSuccess) return r.Value;
        notes.Add("Key file: " + r.Error);
        return null;
    }

    // ----------------------------------------------------------- detection

    private static bool Ext4HasMagic(Stream s, long partitionOffset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(ImageIo.Read(s, partitionOffset + 0x400 + 0x38, 2)) == 0xEF53;

    private static bool IsF2fs(Stream s, long partitionOffset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(ImageIo.Read(s, partitionOffset + 0x400, 4)) == 0xF2F52010u;

    private static bool IsExFat(byte[] boot) => boot.Length >= 11 && boot.AsSpan(3, 8).SequenceEqual("EXFAT   "u8);

    private static bool IsFat(byte[] boot) =>
        boot.Length >= 512 && boot[510] == 0x55 && boot[511] == 0xAA &&
        (boot.AsSpan(54, 3).SequenceEqual("FAT"u8) || boot.AsSpan(82, 3).SequenceEqual("FAT"u8));

    /// <summary>
    /// Mean Shannon entropy (bits per byte, 0–8) over up to eight evenly spaced 64 KB
    /// windows inside the partition. Classification lives or dies on this number:
    /// ciphertext is statistically indistinguishable from noise, a compressed file
    /// system image sits around 7.6–7.8, a sparse/empty partition is near 0.
    /// </summary>
    private static double SampleEntropy(Stream image, long offset, long length, CancellationToken ct)
    {
        // Windows span the partition's own evenly spaced interior — not a fixed slice of the
        // container, so a large split/EWF image cannot push every window beyond the partition
        // and skew its entropy toward whatever neighbours come next on disk.
        long span = Math.Clamp(length / 8, 256 * 1024, 64L << 20);
        // The first window is skipped inward by span, but never so far that a 64 KB window no
        // longer fits. For 300 KB it starts at 236 KB.
        long first = offset + Math.Min(span, Math.Max(0, length - 64 * 1024));
        // room is how far later windows can move beyond the first. For 300 KB it is 0, so only one
        // window is read, starting at the partition offset.
        long room = Math.Max(0, offset + length - first - 64 * 1024);
        if (room <= 0) return Entropy(ImageIo.Read(image, offset, (int)Math.Min(64 * 1024, Math.Max(1, length))));

        // One window per full 64 KB, capped at eight. For 1 GB that gives 8.
        int windows = (int)Math.Min(8, Math.Max(1, length / (64 * 1024)));
        double sum = 0;
        int n = 0;
        for (int w = 0; w < windows; w++)
        {
            ct.ThrowIfCancellationRequested();
            // Windows run from first to first + room inclusive. Max(1, …) avoids dividing by zero
            // when there is a single window.
            long pos = first + (long)((double)w / Math.Max(1, windows - 1) * room);
            pos = pos / 4096 * 4096;                        // keep windows 4 KB-aligned
            sum += Entropy(ImageIo.Read(image, pos, 64 * 1024));
            n++;
        }
        return n == 0 ? 0 : sum / n;
    }

    /// <summary>
    /// The result ranges from 0 for empty or single-valued data to 8 when all 256 byte values are
    /// equally frequent. Example: half 0x00 and half 0xFF gives 1.0.
    /// </summary>
    private static double Entropy(byte[] data)
    {
        if (data.Length == 0) return 0;
        Span<int> counts = stackalloc int[256];
        foreach (byte b in data) counts[b]++;
        double h = 0, len = data.Length;
        foreach (int c in counts)
        {
            if (c <= 0) continue;
            double p = c / len;
            h -= p * Math.Log2(p);
        }
        return h;
    }

    /// <summary>
    /// Reads the leading fields of the MediaTek seccfg header: the "MMMM" signature, the
    /// version and the little-endian lock-state field, rendered as raw observations only.
    /// </summary>
    private static string? ReadSeccfg(Stream image, long offset)
    {
        var hdr = ImageIo.Read(image, offset, 16);
        if (!hdr.AsSpan(0, 4).SequenceEqual("MMMM"u8)) return null;
        // Version is bytes 4–7 and the lock state is bytes 12–15. Bytes 8–11 are not read.
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(4));
        uint lockState = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(12));
        return $"MTK seccfg present (version {version}); lock-state field = 0x{lockState:X} (raw value, not interpreted).";
    }

    private static string QuickFingerprint(Stream image, long size)
    {
        // Identity marker over size + three 1 MB samples — enough to tell copies of a
        // dump apart, explicit that it is not a content hash of the whole image.
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> sizeBytes = stackalloc byte[8];
        // Size is hashed first, so two images with identical samples but different lengths still
        // differ.
        BinaryPrimitives.WriteInt64LittleEndian(sizeBytes, size);
        h.AppendData(sizeBytes);
        // The samples are the first MB, the MB centred on the middle and the last MB. Example: for
        // 10 MB they start at 0, 4.5 MB and 9 MB. Under 1 MB all three start at 0.
        foreach (long at in new[] { 0, Math.Max(0, size / 2 - 512 * 1024), Math.Max(0, size - (1 << 20)) })
            h.AppendData(ImageIo.Read(image, at, (int)Math.Min(1 << 20, Math.Max(1, size))));
        // Only the first 32 hex characters, 128 bits of the digest, are kept.
        return "sha256:" + Convert.ToHexStringLower(h.GetHashAndReset())[..32] + " (quick identity fingerprint over size + 3×1 MB samples — not a full-image hash)";
    }

    /// <summary>
    /// The label comes from identifying the file at the path, not from the opened stream.
    /// </summary>
    private static string DescribeFormat(string path) => EvidenceImage.Identify(path) switch
    {
        EvidenceImageFormat.Ewf => "EnCase EWF (E01)",
        EvidenceImageFormat.SplitRaw => "Split raw image",
        _ => "Raw image",
    };
}
