using System.Buffers.Binary;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.FileSystems;

/// <summary>
/// Finds the files on an image's partitions from their file systems, giving recovered files their
/// original names and folders instead of the names carving finds them under.
///
/// The parsing is pure .NET: an imaged partition is only bytes. FAT and exFAT, ext2/3/4 and F2FS
/// are read, inside GPT, MBR and extended partition tables.
/// </summary>
public sealed class VolumeFileSystemReader : IVolumeFileSystemReader
{
    /// <summary>
    /// Walks the volumes in a disk image and returns the files on them. A partition whose file
    /// system this version cannot read at all (encrypted, an unsupported system) is simply not
    /// included, and the files on it are found by content search instead.
    /// </summary>
    public IEnumerable<VolumeFileEntry> Read(Stream image, ICollection<string> notes, CancellationToken ct = default)
    {
        // The checks below read boot sectors, superblocks and partition tables at fixed offsets,
        // so a stream that cannot seek is turned away before anything is yielded.
        if (!image.CanSeek)
        {
            throw new ArgumentException("the image stream must be seekable", nameof(image));
        }

        var any = false;
        var unknown = new List<string>();
        foreach ((long offset, long length, string? label) in FindVolumes(image))
        {
            ct.ThrowIfCancellationRequested();
            var boot = ImageIo.Read(image, offset, 512);
            IEnumerable<VolumeFileEntry>? files = null;
            // exFAT first, then FAT by its boot sector, then ext and F2FS by their magic.
            if (ExFatVolume.IsBootSector(boot))
            {
                // A null from Open means the volume was recognised but could not be read; it is
                // then neither counted as found nor listed as unknown.
                files = ExFatVolume.Open(image, offset, notes)?.Files(notes, ct);
            }
            else if (FatVolume.IsBootSector(boot))
            {
                files = FatVolume.Open(image, offset, length, notes)?.Files(notes, ct);
            }
            else if (Ext4Volume.HasMagic(image, offset))
            {
                files = Ext4Volume.Open(image, offset, length, label, notes)?.Files(notes, ct);
            }
            else if (IsF2fs(image, offset))
            {
                files = F2fsVolume.Open(image, offset, length, label, notes)?.Files(notes, ct);
            }
            else
            {
                // Only partitions that match no known signature are listed here; one that matched
                // but failed to open is left out of this list.
                unknown.Add(Describe("partition", label, offset));
            }

            if (files is not null)
            {
                // Set before any entry is yielded, so a readable volume with no files still counts
                // as a file system found.
                any = true;
                foreach (var entry in files)
                {
                    yield return entry;
                }
            }
        }

        if (unknown.Count > 0)
        {
            // Say which partitions there are rather than only a count.
            var sample = string.Join("; ", unknown.Take(12)) + (unknown.Count > 12 ? $"; and {unknown.Count - 12:N0} more" : "");
            notes.Add($"{unknown.Count:N0} partition(s) hold no file system this version can read (encrypted, or an unknown file system), " +
                $"so they were searched by their content only: {sample}.");
        }

        if (!any)
        {
            notes.Add("No FAT, exFAT, ext2/3/4 or F2FS file system was found in this image, so files were " +
                "searched by their content only (no original names or folders).");
        }
    }

    /// <summary>The F2FS superblock always sits at byte 1024 of its volume.</summary>
    internal static bool IsF2fs(Stream s, long offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(ImageIo.Read(s, offset + 1024, 4)) == 0xF2F52010u;

    /// <summary>
    /// The file systems in an image as (offset, length, label): the partitions of a GPT or MBR
    /// table, the logical partitions of an extended container, or one whole-image volume for an
    /// image with no table at all.
    /// </summary>
    internal static IEnumerable<(long Offset, long Length, string? Label)> FindVolumes(Stream s)
    {
        var first = ImageIo.Read(s, 0, 512);
        // A FAT or exFAT boot sector at byte 0 is a table-less volume; it must be tested before
        // the 0x55AA check, because FAT boot sectors carry the same signature as an MBR.
        if (FatVolume.IsBootSector(first) || ExFatVolume.IsBootSector(first))
        {
            yield return (0, s.Length, null);
            yield break;
        }

        // Whether an ext or F2FS file system starts right at offset 0.
        var alreadyFs = Ext4Volume.LooksValid(s, 0) || IsF2fs(s, 0);

        if (first[510] != 0x55 || first[511] != 0xaa)
        {
            // No boot signature: either one whole-device file system with no table, or nothing
            // this reader can use.
            if (alreadyFs)
            {
                yield return (0, s.Length, null);
            }

            yield break;
        }

        var entries = Entries(first).ToList();
        // An empty table over an ext or F2FS start is a whole-device file system with stray
        // signature bytes, not a disk with no partitions.
        if (entries.Count == 0 & alreadyFs)
        {
            yield return (0, s.Length, null);
            yield break;
        }

        // A protective entry of type 0xEE means the real table is the GPT; the MBR entries then
        // only cover the disk and are not yielded.
        if (entries.Any(p => p.Type == 0xee))
        {
            foreach (var gpt in Gpt(s))
            {
                yield return gpt;
            }

            yield break;
        }

        foreach ((byte type, long lba, long count) in entries)
        {
            // Types 0x05, 0x0F and 0x85 are extended containers, so their own offset holds a link
            // table rather than a file system.
            if (type is 0x05 or 0x0f or 0x85)
            {
                // An extended container: its logical partitions sit under their own table.
                foreach (var extended in Extended(s, lba * 512))
                {
                    yield return extended;
                }
            }
            else
            {
                // MBR fields are 32-bit sector counts taken as 512-byte sectors, so LBA 2048 gives
                // an offset of 1,048,576 bytes.
                yield return (lba * 512, count * 512, null);
            }
        }
    }

    private static IEnumerable<(byte Type, long Lba, long Count)> Entries(byte[] sector)
    {
        for (var i = 0; i < 4; i++)
        {
            // The four primary entries are 16 bytes each from byte 446: type at +4, start LBA at
            // +8, sector count at +12.
            var p = sector.AsSpan(446 + i * 16, 16);
            var type = p[4];
            var lba = BinaryPrimitives.ReadUInt32LittleEndian(p[8..]);
            var count = BinaryPrimitives.ReadUInt32LittleEndian(p[12..]);
            // An entry with a zero type, start or length is an unused slot and is skipped.
            if (type is not 0 && lba is not 0 && count is not 0)
            {
                yield return (type, lba, count);
            }
        }
    }

    /// <summary>The logical partitions of an extended container, following its chain of links.</summary>
    private static IEnumerable<(long Offset, long Length, string? Label)> Extended(Stream s, long extendedStart)
    {
        var next = extendedStart;
        var seen = new HashSet<long>();
        // The seen set and the 128-link cap stop a link chain that loops back on itself or never
        // ends.
        for (var n = 0; n < 128 && seen.Add(next); n++)
        {
            var link = ImageIo.Read(s, next, 512);
            if (link[510] != 0x55 || link[511] != 0xaa)
            {
                yield break;
            }

            var entries = Entries(link).ToList();
            if (entries.Count == 0)
            {
                yield break;
            }

            // The first entry's start is relative to this link sector, while the second entry's
            // start is relative to the container's start.
            yield return (next + entries[0].Lba * 512, entries[0].Count * 512, null);
            // A link with no second entry is the last one in the chain.
            if (entries.Count < 2)
            {
                yield break;
            }

            next = extendedStart + entries[1].Lba * 512;
        }
    }

    /// <summary>The partitions of a GUID partition table: named, offset by a real LBA, however big the partition is.</summary>
    private static IEnumerable<(long Offset, long Length, string? Label)> Gpt(Stream s)
    {
        // A disk image can be built for 512 byte or 4 kb sectors: look for the header at both.
        foreach (var sectorSize in new[] { 512L, 4096 })
        {
            // The header sits at LBA 1, so it is byte 512 on a 512-byte disk and byte 4096 on a 4
            // KB disk; whichever matches sets the unit for every LBA that follows.
            var header = ImageIo.Read(s, sectorSize, 92);
            if (!header.AsSpan(0, 8).SequenceEqual("EFI PART"u8))
            {
                continue;
            }

            var entriesLba = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(72));
            // The entry count is capped at 256 entries.
            var entryCount = Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80)), 256u);
            var entrySize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(84));
            // Entry sizes outside 128 to 4096 bytes are taken as a damaged header, which also
            // keeps the table read below at most 256 × 4096 bytes.
            if (entrySize is < 128 or > 4096)
            {
                yield break;
            }

            var table = ImageIo.Read(s, entriesLba * sectorSize, (int)(entryCount * entrySize));
            for (var i = 0; i < entryCount; i++)
            {
                var entry = table.AsSpan(i * (int)entrySize, 128);
                // A type GUID of all zeros marks an unused entry.
                if (entry[..16].IndexOfAnyExcept((byte)0) < 0)
                {
                    continue;
                }

                var first = BinaryPrimitives.ReadInt64LittleEndian(entry[32..]);
                var last = BinaryPrimitives.ReadInt64LittleEndian(entry[40..]);
                if (first <= 0 || last < first)
                {
                    continue;
                }

                // LBAs are inclusive, so first 2048 and last 4095 on 512-byte sectors give 2048
                // sectors, or 1,048,576 bytes.
                yield return (first * sectorSize, (last - first + 1) * sectorSize, PartitionName(entry[56..128]));
            }

            // Once one sector size has matched, the other is never tried, even if that table held
            // no usable entry.
            yield break;
        }
    }

    /// <summary>A partition's name, out of its 72-byte, UTF-16 field.</summary>
    private static string? PartitionName(ReadOnlySpan<byte> field)
    {
        var s = System.Text.Encoding.Unicode.GetString(field);
        var end = s.IndexOf('\0');
        // The name is cut at its first NUL because the 36 UTF-16 characters are zero-padded.
        s = (end < 0 ? s : s[..end]).Trim();
        // An empty name is common; a name of control characters is noise, not a label.
        return s.Length == 0 || s.Any(char.IsControl) ? null : s;
    }

    /// <summary>For example <c>partition volume "system" at 600 MB</c>, or no name when there is none.</summary>
    internal static string Describe(string kind, string? label, long offset)
    {
        var where = offset == 0 ? "" :
            offset % (1024 * 1024) == 0 ? $" at {offset / (1024 * 1024):N0} MB" : $" at byte {offset:N0}";
        return string.IsNullOrWhiteSpace(label) ? $"{kind} volume{where}" : $"{kind} volume \"{label.Trim()}\"{where}";
    }
}
