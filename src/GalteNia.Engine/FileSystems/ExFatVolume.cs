/*
 * Reads an exFAT file system out of a disk image and lists its live and deleted files as cluster
 * extents with a recovery state. Open validates the boot sector and records where the FAT and the
 * cluster heap start. Files then scans the root folder for the allocation bitmap and the label,
 * and walks the folder tree depth-first. Each entry set is decoded by Sets, checked with Checksum,
 * and turned by Locate and ToEntry into an entry judged against the bitmap. The bitmap must be
 * loaded by Files before Locate can tell free clusters from reused ones.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.FileSystems;

/// <summary>One exFAT volume inside the image: the chip-storage format phones use.</summary>
internal sealed class ExFatVolume
{
    /// <summary>The boot sector at <paramref name="offset"/>, when there is one.</summary>
    public static ExFatVolume Open(Stream s, long offset, ICollection<string> notes)
    {
        var boot = ImageIo.Read(s, offset, 512);
        // Bytes 108 and 109 hold base-2 logarithms, so a shift of 9 means 512-byte sectors.
        var bytesPerSectorShift = boot[108];
        var sectorsPerClusterShift = boot[109];
        // The geometry is bounded by the exFAT specification: 512 to 4096 bytes per sector and
        // clusters of up to 32 MiB. A boot sector of the right shape but with impossible sizes is
        // reported and skipped.
        if (bytesPerSectorShift is < 9 or > 12 || sectorsPerClusterShift > 25 - bytesPerSectorShift)
        {
            notes.Add($"An exFAT boot sector at byte {offset:N0} has impossible sizes; that volume was not read.");
            return null;
        }
        var sectorSize = 1L << bytesPerSectorShift;
        var clusterCount = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(92));
        var rootCluster = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(96));
        // Cluster numbers start at 2, so the highest valid one is clusterCount + 1.
        if (rootCluster < 2 || rootCluster > clusterCount + 1)
        {
            notes.Add($"The exFAT volume at byte {offset:N0} names a root folder outside the volume; it was not read.");
            return null;
        }
        // The stored length counts sectors, and shifting by the sector shift turns it into bytes.
        var volumeLength = BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(72)) << bytesPerSectorShift;
        // An oversized volume is only noted, not rejected, so the part that lies inside the image
        // can still be read.
        if (offset + (long)volumeLength > s.Length)
            notes.Add($"The exFAT volume at byte {offset:N0} is larger than the image: the image is cut short, files past its end cannot be read.");
        // The FAT and heap offsets are stored in sectors relative to the volume, and are converted
        // here to absolute byte offsets in the image.
        return new ExFatVolume(s, offset,
            fatOffset: offset + BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(80)) * sectorSize,
            heapOffset: offset + BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(88)) * sectorSize,
            sectorSize << sectorsPerClusterShift, clusterCount, rootCluster);
    }

    /// <summary>
    /// Checks the file-system name at byte 3 and the 0x55 0xAA signature at the end of the sector,
    /// without checking the geometry that Open later validates.
    /// </summary>
    public static bool IsBootSector(ReadOnlySpan<byte> b) => b.Length >= 512
        && b.Slice(3, 8).SequenceEqual("EXFAT   "u8) && b[510] == 0x55 && b[511] == 0xAA;

    private ExFatVolume(Stream s, long @base, long fatOffset, long heapOffset, long clusterSize, uint clusterCount, uint rootCluster)
    {
        _s = s; _base = @base; _fatOffset = fatOffset; _heapOffset = heapOffset;
        _clusterSize = clusterSize; _clusterCount = clusterCount; _rootCluster = rootCluster;
    }

    private readonly Stream _s;
    private readonly long _base, _fatOffset, _heapOffset, _clusterSize;
    private readonly uint _clusterCount, _rootCluster;
    /// <summary>
    /// Stays null until Files finds a label entry in the root folder.
    /// </summary>
    private string _label;
    /// <summary>
    /// Empty until Files loads it; while empty, Allocated reports every cluster as in use.
    /// </summary>
    private byte[] _bitmap = [];

    // One 64-KiB page of the FAT at a time, cached up to 4096 pages: a chain
    // walked in 4-byte steps would otherwise read the image four bytes at a time.
    private const int FatPage = 64 * 1024;
    private readonly Dictionary<long, byte[]> _fatPages = [];

    /// <summary>
    /// The heap begins at cluster 2, so with 4096-byte clusters cluster 5 starts 12288 bytes into
    /// the heap.
    /// </summary>
    private long ClusterOffset(uint c) => _heapOffset + (c - 2) * _clusterSize;
    private bool InRange(uint c) => c >= 2 && !(c > _clusterCount + 1);

    private uint Next(uint cluster)
    {
        // Each FAT entry is 4 bytes; for cluster 20000 that is byte 80000, which is page 1 at
        // offset 14464.
        var at = cluster * 4L;
        var page = at / FatPage;
        if (!_fatPages.TryGetValue(page, out var b))
        {
            // When the cache grows past 4096 pages it is emptied in one step rather than trimmed,
            // which bounds its memory.
            if (_fatPages.Count > 4096) _fatPages.Clear();
            _fatPages[page] = b = ImageIo.Read(_s, _fatOffset + page * FatPage, FatPage);
        }
        return BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)(at % FatPage)));
    }

    private bool Allocated(uint c)
    {
        var i = c - 2;
        // Bit i of the bitmap covers cluster i + 2; cluster 10 is bit 0 of byte 1. Clusters past
        // the end of the bitmap count as allocated, so with no bitmap every cluster does.
        return i / 8 >= _bitmap.Length || (_bitmap[i / 8] & (1 << (int)(i % 8))) != 0;
    }

    /// <summary>The cluster chain starting at <paramref name="first"/>.</summary>
    /// <remarks>Null when the chain loops or leaves the volume's clusters.</remarks>
    private List<uint> Chain(uint first, long clustersNeeded)
    {
        // A chain that ends, through an end-of-chain or free value in the FAT, before
        // clustersNeeded clusters fails InRange and yields null, not a shorter list.
        var chain = new List<uint>();
        // The seen set catches a FAT that points back into the chain, which would otherwise loop
        // forever.
        var seen = new HashSet<uint>();
        for (var c = first; chain.Count < clustersNeeded; c = Next(c))
        {
            if (!InRange(c) || !seen.Add(c))
                return null;
            chain.Add(c);
            if (chain.Count == clustersNeeded)
                break;
        }
        return chain;
    }

    /// <summary>
    /// Lists n consecutive cluster numbers without checking them against the volume, so callers
    /// check the range themselves.
    /// </summary>
    private static List<uint> Run(uint first, long n) => [.. Enumerable.Range(0, (int)Math.Min(n, int.MaxValue)).Select(i => first + (uint)i)];

    /// <summary>
    /// ImageIo.Extents builds the byte ranges from the clusters, their heap offsets and the size,
    /// and each range is read in a single call capped at 64 MiB.
    /// </summary>
    private byte[] Read(IEnumerable<uint> clusters, long size)
    {
        using var ms = new MemoryStream();
        foreach (var e in ImageIo.Extents(clusters, ClusterOffset, _clusterSize, size))
            ms.Write(ImageIo.Read(_s, e.Offset, (int)Math.Min(e.Length, 64 * 1024 * 1024)));
        return ms.ToArray();
    }

    /// <summary>Reads the volume's directory tree in depth-first order, returning each file as its clusters.</summary>
    public IEnumerable<VolumeFileEntry> Files(ICollection<string> notes, CancellationToken ct)
    {
        var root = new List<uint>();
        var seen = new HashSet<uint>();
        // The root is walked with its own loop, stopping at a bad or repeated cluster or after
        // 65536 clusters, so a damaged root still yields what it has.
        for (var c = _rootCluster; InRange(c) && seen.Add(c) && root.Count < FatPage; c = Next(c))
            root.Add(c);
        var rootBytes = Read(root, root.Count * _clusterSize);
        // A zero type byte marks the end of the directory.
        for (var i = 0; i + 32 <= rootBytes.Length && rootBytes[i] != 0; i += 32)
        {
            // Type 0x81 is the allocation bitmap entry. Only the first one is used, and only while
            // no bitmap is loaded, so a repeated call to Files keeps the bitmap it already has.
            if (rootBytes[i] == 0x81 && _bitmap.Length == 0)
            {
                var bitmapCluster = BinaryPrimitives.ReadUInt32LittleEndian(rootBytes.AsSpan(i + 20));
                var bitmapSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(rootBytes.AsSpan(i + 24));
                // Sizes over 512 MiB are refused. When the bitmap's FAT chain cannot be followed,
                // a single cluster from its start is read instead.
                if (InRange(bitmapCluster) && bitmapSize > 0 && bitmapSize <= 512 * 1024 * 1024)
                    _bitmap = Read(Chain(bitmapCluster, (bitmapSize + _clusterSize - 1) / _clusterSize) ?? Run(bitmapCluster, 1), bitmapSize);
            }
            else if (rootBytes[i] == 0x83)
            {
                // Type 0x83 is the volume label, whose count byte gives UTF-16 characters, up to
                // 11 of them and 2 bytes each.
                var n = rootBytes[i + 1];
                if (n is > 0 and <= 11)
                    _label = Encoding.Unicode.GetString(rootBytes, i + 2, rootBytes[i + 1] * 2);
            }
        }
        if (_bitmap.Length == 0)
            notes.Add(VolumeName + ": the allocation bitmap could not be read, so every deleted file is treated as possibly overwritten.");

        var pending = new Stack<Dir>();
        // The root's bytes are reused as the first folder, so the root chain is read only once.
        pending.Push(new Dir("", rootBytes, false, 0));
        // Each folder's first cluster is recorded, so a folder reached twice or through a loop is
        // opened only once.
        var seenDirs = new HashSet<uint> { _rootCluster };
        var skippedEmpty = 0;
        var lostFolders = 0;
        var badSets = 0;
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            // The popped folder's deleted flag is passed on to everything inside it, so the files
            // of a deleted folder count as deleted too.
            var (path, bytes, deleted, depth) = pending.Pop();
            var subdirs = new List<Dir>();
            foreach (var set in Sets(bytes, () => badSets++))
            {
                var gone = set.Deleted || deleted;
                var p = path + "/" + set.Name;
                if (set.IsDirectory)
                {
                    // Folders deeper than 64 levels, out of range or already seen are skipped
                    // without a note.
                    if (depth >= 64 || !InRange(set.FirstCluster) || !seenDirs.Add(set.FirstCluster))
                        continue;
                    var (clusters, state) = Locate(set, gone);
                    if (clusters == null || state == VolumeFileState.Overwritten)
                    {
                        lostFolders++;
                        continue;
                    }
                    // A folder's content is read only up to 64 MiB.
                    subdirs.Add(new Dir(p, Read(clusters, Math.Min(set.Size, 64 * 1024 * 1024)), gone, depth + 1));
                    continue;
                }
                if (set.Size == 0)
                {
                    skippedEmpty++;
                    continue;
                }
                // Entries are yielded lazily, so the summary notes below are added only once the
                // caller enumerates to the end.
                yield return ToEntry(set, p, gone, deleted);
            }
            // Pushing in reverse puts the first subfolder on top of the stack, so folders are
            // visited in directory order.
            for (var i = subdirs.Count - 1; i >= 0; i--)
                pending.Push(subdirs[i]);
        }
        if (lostFolders > 0)
            notes.Add($"{VolumeName}: {lostFolders:N0} deleted folder(s) could not be opened (their space has been reused); files that were in them are searched by content only.");
        if (badSets > 0)
            notes.Add($"{VolumeName}: {badSets:N0} deleted entr(y/ies) failed their checksum (partly overwritten) and were not listed.");
        if (skippedEmpty > 0)
            notes.Add($"{VolumeName}: {skippedEmpty:N0} empty file(s) (0 bytes) were not listed.");
    }

    private string VolumeName => VolumeFileSystemReader.Describe("exFAT", _label, _base);

    /// <summary>The clusters holding a file, judged against the allocation bitmap (the truth for exFAT deletions).</summary>
    private (List<uint> Clusters, VolumeFileState State) Locate(EntrySet set, bool deleted)
    {
        // This is the size rounded up to whole clusters: 10000 bytes in 4096-byte clusters needs
        // 3.
        var want = (set.Size + _clusterSize - 1) / _clusterSize;
        if (set.Size < 0 || want > _clusterCount)
            return (null, deleted ? VolumeFileState.OnlyNameLeft : VolumeFileState.Intact);
        // Without a FAT chain the file must fit as a run inside the volume, so a run whose last
        // cluster lies outside leaves only the name.
        if (!InRange(set.FirstCluster) || (!InRange((uint)Math.Min(set.FirstCluster + want - 1, uint.MaxValue)) && set.NoFatChain))
            return (null, VolumeFileState.OnlyNameLeft);
        if (!deleted)
            return (set.NoFatChain ? Run(set.FirstCluster, want) : Chain(set.FirstCluster, want), VolumeFileState.Intact);
        // A contiguous file with no FAT chain is recorded only in the bitmap; without the FAT to
        // follow, the clusters are read as a run from the first one (exFAT's own rule), rejected
        // when the bitmap says they have been reused.
        var contiguous = set.NoFatChain ? Run(set.FirstCluster, want) : Chain(set.FirstCluster, want);
        if (contiguous != null && contiguous.All(c => !Allocated(c)))
            return (contiguous, VolumeFileState.Recoverable);
        // When a deleted chained file's FAT chain is broken or reused, consecutive clusters from
        // its first one are tried, accepted only if every one is free.
        var heuristic = Run(set.FirstCluster, want);
        if (!set.NoFatChain && heuristic.All(c => InRange(c) && !Allocated(c)))
            return (heuristic, VolumeFileState.ClusterRelationshipInvalid);
        // Anything else is treated as overwritten, and the clusters are kept so that ToEntry can
        // count how many are now in use.
        return (contiguous ?? heuristic, VolumeFileState.Overwritten);
    }

    private VolumeFileEntry ToEntry(EntrySet set, string path, bool deleted, bool inDeletedFolder)
    {
        var (clusters, state) = Locate(set, deleted);
        string note = null;
        // Clusters outside the volume are dropped before their extents are built.
        List<ByteRange> extents = clusters == null ? [] : ImageIo.Extents(clusters.Where(InRange), ClusterOffset, _clusterSize, set.Size);
        if (state == VolumeFileState.Overwritten)
            note = $"{clusters.Count(c => !InRange(c) || Allocated(c)):N0} of its {clusters.Count:N0} cluster(s) now belong to another file";
        else if (state == VolumeFileState.OnlyNameLeft)
            note = "the entry no longer says where its content was";
        else if (state == VolumeFileState.ClusterRelationshipInvalid)
            note = "its cluster chain was gone; read as consecutive clusters from its first one";
        else if (!deleted && extents.Sum(e => e.Length) < set.Size)
            note = $"its allocation chain covers only {extents.Sum(e => e.Length):N0} of {set.Size:N0} bytes (the file system is damaged)";
        return new VolumeFileEntry
        {
            Volume = VolumeName,
            Path = path,
            IsDeleted = deleted,
            InDeletedFolder = inDeletedFolder,
            SizeBytes = set.Size,
            Created = set.Created,
            Modified = set.Modified,
            Accessed = set.Accessed,
            TimesWithoutZone = set.NoZone,
            State = state,
            Extents = extents,
            Note = note,
        };
    }

    /// <summary>
    /// Holds a folder's already-read bytes, its path, whether it lies under a deleted entry, and
    /// its depth for the 64-level limit.
    /// </summary>
    private sealed record Dir(string Path, byte[] Bytes, bool Deleted, int Depth);

    private sealed record EntrySet(
        string Name, bool Deleted, bool IsDirectory, uint FirstCluster, long Size,
        bool NoFatChain, DateTimeOffset? Created, DateTimeOffset? Modified, DateTimeOffset? Accessed, bool NoZone);

    /// <summary>The entry sets of one directory, in order.</summary>
    /// <remarks>A set is checksummed over all of its entries (the in-use bit restored on deleted ones): a set whose checksum does not verify
    /// is the residue of a reused directory - or, when it carries the deleted bit, a deleted entry
    /// partly overwritten - and is skipped.</remarks>
    private static IEnumerable<EntrySet> Sets(byte[] dir, Action badSet)
    {
        for (var i = 0; i + 32 <= dir.Length;)
        {
            var typ = dir[i];
            if (typ == 0)
                yield break; // end of directory
            // 0x05 with the in-use bit 0x80 clear is a deleted file entry, and 0x85 is a live one;
            // every other type is skipped one entry at a time.
            if ((typ & 0x7F) != 0x05)
            {
                i += 32;
                continue;
            }
            var deleted = (typ & 0x80) == 0;
            var count = dir[i + 1];
            // A file set needs at least a stream entry and a name entry, and may have at most 18
            // secondaries, all inside the buffer.
            if (count is < 2 or > 18 || i + 32 * (count + 1) > dir.Length)
            {
                i += 32;
                continue;
            }
            var set = dir.AsSpan(i, 32 * (count + 1)).ToArray();
            // The first secondary must be the stream extension 0x40. Every entry in the set must
            // share the primary's in-use bit, or the entries belong to different sets.
            var valid = (set[32] & 0x7F) == 0x40 && ((set[32] & 0x80) == 0) == deleted;
            for (var k = 2; valid && k <= count; k++)
            {
                var t = set[32 * k];
                valid = ((t & 0x7F) is 0x41 or >= 0x60) && ((t & 0x80) == 0) == deleted;
            }
            if (!valid)
            {
                if (deleted) badSet();
                i += 32;
                continue;
            }
            // The checksum was written while the set was in use, so the in-use bits are set again
            // on this copy before it is checked.
            if (deleted) for (var k = 0; k <= count; k++) set[32 * k] |= 0x80;
            if (Checksum(set) != BinaryPrimitives.ReadUInt16LittleEndian(set.AsSpan(2)))
            {
                if (deleted) badSet();
                i += 32;
                continue;
            }
            // This slice is the stream-extension entry, carrying the flags, name length, first
            // cluster and size.
            var streamEntry = set.AsSpan(32, 32);
            var nameLength = streamEntry[3];
            var name = new StringBuilder();
            // Each 0x41 name entry carries 15 UTF-16 characters in 30 bytes, and the text is
            // trimmed to the length given in the stream entry.
            for (var k = 2; k <= count && name.Length < nameLength; k++)
                if ((set[32 * k] & 0x7F) == 0x41) name.Append(Encoding.Unicode.GetString(set, 32 * k + 2, 30));
            var text = name.ToString();
            text = text.Length > nameLength ? text[..nameLength] : text;
            // The index moves past the whole set before the name is checked, so a rejected name
            // still consumes its entries.
            i += set.Length;
            // A corrupted name must not become part of a path.
            if (text.Length == 0 || text.IndexOfAny(['/', '\\', '\0']) >= 0 || text is "." or "..")
                continue;
            var fileEntry = set.AsSpan(0, 32);
            // The 0x80 bit of each offset byte marks the offset as valid. Only the creation and
            // modification offsets count here, since the access time has no 10-ms field.
            var noZone = (fileEntry[22] & 0x80) == 0 || (fileEntry[23] & 0x80) == 0;
            yield return new EntrySet(
                text,
                deleted,
                (BinaryPrimitives.ReadUInt16LittleEndian(fileEntry[4..]) & 0x10) != 0,
                BinaryPrimitives.ReadUInt32LittleEndian(streamEntry[20..]),
                (long)BinaryPrimitives.ReadUInt64LittleEndian(streamEntry[24..]),
                (streamEntry[1] & 0x02) != 0,
                Time(BinaryPrimitives.ReadUInt32LittleEndian(fileEntry[8..]), fileEntry[20], fileEntry[22]),
                Time(BinaryPrimitives.ReadUInt32LittleEndian(fileEntry[12..]), fileEntry[21], fileEntry[23]),
                Time(BinaryPrimitives.ReadUInt32LittleEndian(fileEntry[16..]), 0, fileEntry[24]),
                noZone);
        }
    }

    /// <summary>The entry-set checksum: a rotate-right by one over the bytes, the two checksum bytes skipped.</summary>
    internal static ushort Checksum(ReadOnlySpan<byte> set)
    {
        ushort sum = 0;
        for (var i = 0; i < set.Length; i++)
        {
            // Bytes 2 and 3 hold the stored checksum itself, so they cannot take part in it.
            if (i is 2 or 3) continue;
            // For example, starting from 0x85, an odd value, and adding byte 0x02 gives 0x8000 +
            // 0x42 + 2 = 0x8044.
            sum = (ushort)(((sum & 1) != 0 ? 0x8000 : 0) + (sum >> 1) + set[i]);
        }
        return sum;
    }

    /// <summary>An exFAT timestamp: when the UTC offset quarter-hours are missing, it is read as local time.</summary>
    internal static DateTimeOffset? Time(uint stamp, byte tenMs, byte utcOffset)
    {
        if (stamp == 0)
            return null;
        // The packed layout is year since 1980 in bits 25 to 31, month 21 to 24, day 16 to 20,
        // hour 11 to 15, minute 5 to 10, and seconds halved in 0 to 4.
        var year = 1980 + (int)(stamp >> 25);
        var month = (int)(stamp >> 21 & 0xF);
        var day = (int)(stamp >> 16 & 0x1F);
        var hour = (int)(stamp >> 11 & 0x1F);
        var minute = (int)(stamp >> 5 & 0x3F);
        // The 10-ms byte runs to 199, so 150 adds 1 second here and 500 ms below.
        var second = (int)(stamp & 0x1F) * 2 + tenMs / 100;
        // Impossible fields give null rather than an exception from the DateTime constructor.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 59)
            return null;
        var local = new DateTime(year, month, day, hour, minute, second, tenMs % 100 * 10, DateTimeKind.Unspecified);
        if ((utcOffset & 0x80) != 0)
        {
            // Shifting left then arithmetically right sign-extends the low 7 bits, so 0x88 gives 8
            // quarters (+2 h) and 0xFC gives -4 (-1 h).
            var quarters = (sbyte)(utcOffset << 1) >> 1;
            // The range covers offsets from -12 h to +14 h. An offset outside it falls through to
            // the local zone, as a missing one does.
            if (quarters is >= -48 and <= 56)
                return new DateTimeOffset(local, TimeSpan.FromMinutes(quarters * 15));
        }
        // The local zone here is that of the machine running this code, not the device's.
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }
}
