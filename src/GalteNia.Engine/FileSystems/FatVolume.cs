using System.Buffers.Binary;
using System.Text;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.FileSystems;

/// <summary>FAT12/16/32 volumes. Reads the boot sector and walks directories — used ones and, to
/// recover a deleted file, the entries left in its folder — with their long file names.</summary>
internal sealed class FatVolume
{
    private readonly Stream _s;
    private readonly long _base, _fatOffset, _dataOffset, _rootDirOffset;
    private readonly long _clusterSize;
    private readonly int _fatBits, _rootEntries;
    private readonly uint _maxCluster, _rootCluster;
    private readonly string _kind;
    private string? _label;

    private FatVolume(
        Stream s, long @base, string kind, int fatBits,
        long fatOffset, long rootDirOffset, int rootEntries, long dataOffset, long clusterSize,
        uint maxCluster, uint rootCluster, string? label)
    {
        _s = s; _base = @base; _kind = kind; _fatBits = fatBits;
        _fatOffset = fatOffset; _rootDirOffset = rootDirOffset; _rootEntries = rootEntries;
        _dataOffset = dataOffset; _clusterSize = clusterSize;
        _maxCluster = maxCluster; _rootCluster = rootCluster; _label = label;
    }

    public static bool IsBootSector(ReadOnlySpan<byte> b)
    {
        if (b.Length < 512 || (b[0] != 0xEB && b[0] != 0xE9) || b[510] != 0x55 || b[511] != 0xAA)
            return false;
        int bps = BinaryPrimitives.ReadUInt16LittleEndian(b[11..]);
        int spc = b[13], fats = b[16];
        return bps is 512 or 1024 or 2048 or 4096
            && spc > 0 && (spc & (spc - 1)) == 0
            && BinaryPrimitives.ReadUInt16LittleEndian(b[14..]) > 0
            && fats is >= 1 and <= 4
            && !b.Slice(3, 8).SequenceEqual("NTFS    "u8) && !b.Slice(3, 8).SequenceEqual("EXFAT   "u8);
    }

    public static FatVolume? Open(Stream s, long offset, long length, ICollection<string> notes)
    {
        var bs = ImageIo.Read(s, offset, 512);
        int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(11));
        int sectorsPerCluster = bs[13];
        int reserved = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(14));
        int fats = bs[16];
        int rootEntries = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(17));
        long sectorsSmall = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(19));
        // The 16-bit total is 0 when the volume has too many sectors for it, and the 32-bit field
        // is used instead.
        long totalSectors = sectorsSmall > 0 ? sectorsSmall : BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(32));
        long fatSize = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(22));
        // A 16-bit FAT size of 0 means FAT32, which keeps its FAT size in the 32-bit field at
        // offset 36.
        if (fatSize == 0) fatSize = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(36));
        // This rounds the fixed root directory up to whole sectors. For example, 512 entries * 32
        // bytes / 512 = 32 sectors. It is 0 on FAT32, whose root entry count is 0.
        long rootDirSectors = ((long)rootEntries * 32 + bytesPerSector - 1) / bytesPerSector;
        long firstDataSector = reserved + fats * fatSize + rootDirSectors;
        // This check runs before the division by sectors per cluster, so the cluster count is
        // never zero or negative.
        if (fatSize == 0 || totalSectors <= firstDataSector)
        {
            notes.Add($"A FAT boot sector at byte {offset:N0} has impossible sizes; that volume was not read.");
            return null;
        }
        long countOfClusters = (totalSectors - firstDataSector) / sectorsPerCluster;
        // The FAT type follows from the cluster count alone, not from any type string in the boot
        // sector. For example, 4084 clusters is FAT12 and 4085 is FAT16.
        int fatBits = countOfClusters < 4085 ? 12 : countOfClusters < 65525 ? 16 : 32;
        // FAT32 has no fixed root directory and FAT12/16 has one; a root-entry count that
        // contradicts the cluster count says the boot sector is not one after all.
        string kind = $"FAT{fatBits}";
        if (fatBits == 32 && rootEntries != 0 || fatBits != 32 && rootEntries == 0)
        {
            notes.Add($"The {kind} boot sector at byte {offset:N0} contradicts itself; that volume was not read.");
            return null;
        }
        int labelOffset = fatBits == 32 ? 71 : 43;
        // The label fields are only valid when the extended boot signature 0x29 is present.
        string? label = bs[fatBits == 32 ? 66 : 38] == 0x29
            ? Encoding.ASCII.GetString(bs, labelOffset, 11).Trim() : null;
        if (label is "" or "NO NAME") label = null;
        if (length > 0 && totalSectors * bytesPerSector > length)
            notes.Add($"The {kind} volume at byte {offset:N0} is larger than the image " +
                      $"({totalSectors * bytesPerSector:N0} vs {length:N0} bytes): the image is cut short, " +
                      "files past its end cannot be read.");

        return new FatVolume(
            s, offset,
            fatBits: fatBits, kind: kind,
            fatOffset: offset + (long)reserved * bytesPerSector,
            rootDirOffset: offset + (reserved + fats * fatSize) * bytesPerSector,
            rootEntries: rootEntries,
            dataOffset: offset + firstDataSector * bytesPerSector,
            clusterSize: (long)sectorsPerCluster * bytesPerSector,
            maxCluster: (uint)Math.Min(countOfClusters + 1,
                fatBits == 32 ? 0x0FFFFFF6 : fatBits == 16 ? 0xFFF6 : 0xFF6),
            rootCluster: fatBits == 32 ? BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(44)) : 0,
            label: label);
    }

    private string VolumeName => VolumeFileSystemReader.Describe(_kind, _label, _base);

    private uint Next(uint cluster)
    {
        if (_fatBits == 12)
        {
            // FAT12 entries are 12 bits, so cluster n starts at byte n*1.5 rounded down. For
            // example, cluster 4 is at byte 6 and uses the low 12 bits of bytes 6–7, while cluster
            // 5 is at byte 7 and uses the high 12 bits of bytes 7–8.
            long p = cluster + cluster / 2;
            uint pair = FatByte(p) | ((uint)FatByte(p + 1) << 8);
            // An odd cluster shares its first byte with the even cluster before it, so its value
            // is the upper 12 bits of the 16-bit pair.
            return (cluster & 1) != 0 ? pair >> 4 : pair & 0xFFF;
        }
        long off = (long)cluster * (_fatBits / 8);
        uint v = 0;
        for (int i = 0; i < _fatBits / 8; i++) v |= (uint)FatByte(off + i) << (8 * i);
        // Only the low 28 bits of a FAT32 entry are the link; the top 4 bits are masked off so
        // they cannot turn a link into a false end or an out-of-range cluster.
        return _fatBits == 32 ? v & 0x0FFFFFFF : v;
    }

    // The FAT is read 64 KB at a time, so following a chain does not cost one image read per link.
    private const int FatPage = 64 * 1024;
    private readonly Dictionary<long, byte[]> _fatPages = new();

    private byte FatByte(long pos)
    {
        long page = pos / FatPage;
        if (!_fatPages.TryGetValue(page, out var bytes))
        {
            // The cache is dropped as a whole once it grows past 4096 pages (about 256 MB). Pages
            // are then read again as needed.
            if (_fatPages.Count > 4096) _fatPages.Clear();
            _fatPages[page] = bytes = ImageIo.Read(_s, _fatOffset + page * FatPage, FatPage);
        }
        return bytes[pos % FatPage];
    }

    private bool IsEnd(uint v) => v >= (_fatBits == 32 ? 0x0FFFFFF8 : _fatBits == 16 ? 0xFFF8 : 0xFF8);

    /// <summary>Walks a chain, guarding against loops (a deleted file's reused clusters point
    /// anywhere). Returns the chain and whether it ended where a chain should.</summary>
    private List<uint> Chain(uint first, out bool broken)
    {
        var chain = new List<uint>();
        var seen = new HashSet<uint>();
        broken = false;
        uint c = first;
        while (true)
        {
            // The walk stops and flags the chain as broken on a free or reserved link, an
            // out-of-range link, or a cluster already visited. Each cluster is added to the chain
            // at most once, so the walk always ends.
            if (c < 2 || c > _maxCluster || !seen.Add(c)) { broken = true; break; }
            chain.Add(c);
            uint n = Next(c);
            // An end marker ends the chain normally, and the cluster before it is already in the
            // list.
            if (IsEnd(n)) break;
            c = n;
        }
        return chain;
    }

    private long ClusterOffset(uint c) => _dataOffset + (long)(c - 2) * _clusterSize;
    private bool IsFree(uint c) => Next(c) == 0;

    public IEnumerable<VolumeFileEntry> Files(ICollection<string> notes, CancellationToken ct)
    {
        // The root directory: in the reserved area on FAT12/16, a chain on FAT32.
        byte[] rootBytes = _fatBits == 32
            ? ReadClusters(Chain(_rootCluster, out _))
            : ImageIo.Read(_s, _rootDirOffset, _rootEntries * 32);
        var pending = new Stack<Dir>();
        pending.Push(new Dir("", rootBytes, Deleted: false));
        var seenDirs = new HashSet<uint>();
        int skippedEmpty = 0, lostFolders = 0;

        const int maxDepth = 64;
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (path, bytes, inDeletedFolder, depth) = pending.Pop();
            var subdirs = new List<Dir>();
            foreach (var e in Entries(bytes, path))
            {
                // Everything found inside a deleted folder counts as deleted, even if its own
                // entry still looks live.
                bool deleted = e.Deleted || inDeletedFolder;
                string full = path + "/" + e.Name;
                if (e.IsDirectory)
                {
                    // Cycles and runaway nesting stop here: a folder whose first cluster was
                    // already read, or one nested too deep, is not opened.
                    if (depth >= maxDepth || e.FirstCluster < 2 || e.FirstCluster > _maxCluster || !seenDirs.Add(e.FirstCluster))
                        continue;
                    var sub = deleted ? DeletedFolder(e.FirstCluster) : ReadClusters(Chain(e.FirstCluster, out _));
                    if (sub is null) { lostFolders++; continue; }
                    subdirs.Add(new Dir(full, sub, deleted, depth + 1));
                    continue;
                }
                // Zero-size files have no content to recover, so they are only counted.
                if (e.Size == 0) { skippedEmpty++; continue; }
                yield return ToEntry(e, full, deleted, inDeletedFolder);
            }
            // Subfolders are pushed in reverse so they come off the stack in directory order,
            // which keeps the output depth-first and in on-disk order.
            for (int i = subdirs.Count - 1; i >= 0; i--) pending.Push(subdirs[i]);
        }
        if (lostFolders > 0)
            notes.Add($"{VolumeName}: {lostFolders:N0} deleted folder(s) could not be opened " +
                      "(their space has been reused); files that were in them are searched by content only.");
        if (skippedEmpty > 0)
            notes.Add($"{VolumeName}: {skippedEmpty:N0} empty file(s) (0 bytes) were not listed.");
    }

    private VolumeFileEntry ToEntry(Entry e, string path, bool deleted, bool inDeletedFolder)
    {
        VolumeFileState state;
        List<ByteRange> extents;
        string? note = e.Note;

        // Which clusters hold the file's content: its chain while it exists; the contiguous
        // run of clusters from its first one when it was deleted.
        if (deleted)
        {
            // This rounds the size up to whole clusters. For example, 5000 bytes with 4096-byte
            // clusters gives 2 clusters.
            long fileClusters = (e.Size + _clusterSize - 1) / _clusterSize;
            if (e.FirstCluster < 2 || e.FirstCluster + fileClusters - 1 > _maxCluster)
            {
                // A deleted entry's cluster fields may hold junk that points outside the volume.
                state = VolumeFileState.OnlyNameLeft;
                extents = new List<ByteRange>();
                note = Join(note, "the entry no longer says where its content was");
            }
            else
            {
                // A deleted file's chain is gone from the FAT, so the clusters are taken as the
                // run that follows its first cluster.
                var clusters = Enumerable.Range(0, (int)fileClusters).Select(i => e.FirstCluster + (uint)i).ToList();
                // Any cluster in that run that is no longer free may hold another file's data.
                int reused = clusters.Count(c => !IsFree(c));
                extents = ImageIo.Extents(clusters, ClusterOffset, _clusterSize, e.Size);
                state = reused == 0 ? VolumeFileState.ClusterRelationshipInvalid : VolumeFileState.Overwritten;
                if (reused > 0) note = Join(note, $"{reused:N0} of its {fileClusters:N0} cluster(s) now belong to another file");
            }
        }
        else
        {
            var chain = Chain(e.FirstCluster, out bool chainBroken);
            extents = ImageIo.Extents(chain, ClusterOffset, _clusterSize, e.Size);
            state = VolumeFileState.Intact;
            long covered = extents.Sum(x => x.Length);
            // A chain that ends early leaves part of the file unread.
            if (covered < e.Size || (chainBroken && e.FirstCluster >= 2 && chain.Count * _clusterSize < e.Size))
                note = Join(note, $"its allocation chain covers only {covered:N0} of {e.Size:N0} bytes " +
                                  "(the file system is damaged)");
        }

        return new VolumeFileEntry
        {
            Volume = VolumeName, Path = path, IsDeleted = deleted, InDeletedFolder = inDeletedFolder,
            SizeBytes = e.Size, Created = e.Created, Modified = e.Modified, Accessed = e.Accessed,
            TimesWithoutZone = true,   // FAT stores local time with no zone
            State = state, Extents = extents, Note = note,
        };
    }

    private static string? Join(string? a, string b) => a is null ? b : a + "; " + b;

    private byte[] ReadClusters(IReadOnlyList<uint> clusters)
    {
        var ms = new MemoryStream();
        // Capped, so a damaged chain cannot make a directory endless.
        foreach (var c in clusters.Take(FatPage))
            ms.Write(ImageIo.Read(_s, ClusterOffset(c), (int)_clusterSize));
        return ms.ToArray();
    }

    /// <summary>A deleted directory's old clusters are still there as long as nothing reused them
    /// — its first entry is its own "." record. The free clusters that follow the first one are
    /// read, up to 64 clusters or the end of the directory; a first cluster in use or without a
    /// "." record returns null.</summary>
    private byte[]? DeletedFolder(uint first)
    {
        if (!IsFree(first)) return null;
        var bytes = ImageIo.Read(_s, ClusterOffset(first), (int)_clusterSize);
        // Offset 11 bit 0x10 is the directory attribute, and a real folder's first record is "."
        // with that bit set.
        if (!bytes.AsSpan(0, 11).SequenceEqual(".          "u8) || (bytes[11] & 0x10) == 0)
            return null;
        var ms = new MemoryStream();
        ms.Write(bytes);
        // Reading continues only over free clusters that follow the first one, and stops at 64
        // clusters, the last cluster, or an end-of-directory record.
        for (uint c = first + 1; c <= _maxCluster && ms.Length < 64 * _clusterSize && !EndsDirectory(ms) && IsFree(c); c++)
            ms.Write(ImageIo.Read(_s, ClusterOffset(c), (int)_clusterSize));
        return ms.ToArray();
    }

    /// <summary>A record whose first byte is 0 marks the end of a directory — everything after
    /// it is unused.</summary>
    private static bool EndsDirectory(MemoryStream ms)
    {
        var all = ms.GetBuffer();
        // Only the first byte of each 32-byte record is tested, since that byte alone marks the
        // end.
        for (long o = 0; o < ms.Length; o += 32)
            if (all[o] == 0) return true;
        return false;
    }

    /// <summary>Reads a directory's entries — long-name records first, the 8.3 record after.
    /// Deleted entries are read from their 32-byte remains.</summary>
    private IEnumerable<Entry> Entries(byte[] dir, string path)
    {
        var lfn = new List<(byte Checksum, string Part)>();
        bool lfnDeleted = false;
        for (int o = 0; o + 32 <= dir.Length; o += 32)
        {
            var e = dir.AsSpan(o, 32);
            // A first byte of 0 means no record after this one was ever used.
            if (e[0] == 0) yield break;                        // free from here to the end
            bool deleted = e[0] == 0xE5;
            byte attr = e[11];
            if (attr == 0x0F)
            {
                // A record flagged as the last part starts a new name; so does one whose
                // deleted mark differs from the collected parts'.
                if ((e[0] & 0x40) != 0 && !deleted) lfn.Clear();
                if (lfn.Count > 0 && lfnDeleted != deleted) lfn.Clear();
                lfnDeleted = deleted;
                // The checksum at offset 13 ties each part to its 8.3 record.
                lfn.Add((e[13], LfnPart(e)));
                continue;
            }
            // The collected parts belong only to the next 8.3 record, so they are copied and reset
            // before any skip below.
            var parts = lfn.ToList();
            lfn.Clear();
            // Records with reserved attribute bits set, or with an impossible name, are skipped as
            // noise.
            if ((attr & 0xC0) != 0 || !PlausibleShortName(e, deleted)) continue;    // reserved bits
            if ((attr & 0x08) != 0)                            // volume label
            {
                // Only a live label in the root that is not a directory sets the volume label, and
                // only when the boot sector gave none.
                if (!deleted && path.Length == 0 && (attr & 0x10) == 0 && _label is null)
                    _label = Encoding.ASCII.GetString(e[..11]).Trim();
                continue;
            }
            if (e[0] == '.' && (e[1] == ' ' || (e[1] == '.' && e[2] == ' '))) continue;   // dot entries
            var name8 = new byte[11];
            e[..11].CopyTo(name8);
            // A stored 0x05 stands for a real leading 0xE5 byte, since 0xE5 itself marks deletion.
            if (name8[0] == 0x05) name8[0] = 0xE5;             // 0x05 escapes a leading 0xE5
            string? note = null;
            string? longName = null;
            if (parts.Count > 0
                && parts.All(p => p.Checksum == parts[0].Checksum)
                && lfnDeleted == deleted)
            {
                // Long-name parts are stored last-part-first above the 8.3 record, so they are
                // joined in reverse.
                longName = string.Concat(((IEnumerable<(byte Checksum, string Part)>)parts).Reverse().Select(p => p.Part));
                if (deleted)
                {
                    // A deleted record's first byte is lost; recover it from the checksum
                    // and the long name.
                    byte? c = FirstByteFor(name8, parts[0].Checksum, longName);
                    if (c is null) longName = null;
                    else name8[0] = c.Value;
                }
                else if (ShortNameChecksum(name8) != parts[0].Checksum) longName = null;
            }
            string name;
            if (longName != null && longName.Length > 0) name = longName;
            else
            {
                name = ShortName(name8, e[12]);
                if (deleted)
                {
                    // The first byte of a deleted record is 0xE5, so it is replaced with '_'.
                    name = "_" + name[1..];
                    note = "the first letter of its name was lost when it was deleted (shown as _)";
                }
            }
            if (name.IndexOfAny(['/', '\\', '\0']) >= 0) continue;     // a record can't name those
            // The high 16 bits of the first cluster are used only on FAT32; on FAT12/16 that field
            // is not part of the cluster number.
            uint first = (uint)(
                (_fatBits == 32 ? BinaryPrimitives.ReadUInt16LittleEndian(e[20..]) << 16 : 0)
                | BinaryPrimitives.ReadUInt16LittleEndian(e[26..]));
            yield return new Entry(
                name, deleted, (attr & 0x10) != 0, first,
                BinaryPrimitives.ReadUInt32LittleEndian(e[28..]),
                Time(BinaryPrimitives.ReadUInt16LittleEndian(e[16..]), BinaryPrimitives.ReadUInt16LittleEndian(e[14..]), e[13]),
                Time(BinaryPrimitives.ReadUInt16LittleEndian(e[24..]), BinaryPrimitives.ReadUInt16LittleEndian(e[22..]), 0),
                Time(BinaryPrimitives.ReadUInt16LittleEndian(e[18..]), 0, 0), note);
        }
    }

    /// <summary>A genuine 8.3 record has no control or forbidden characters in its name, and a
    /// live one does not begin with a space. A deleted record's first byte is not checked.</summary>
    private static bool PlausibleShortName(ReadOnlySpan<byte> e, bool deleted)
    {
        for (int i = deleted ? 1 : 0; i < 11; i++)
        {
            // A leading 0x05 is allowed because it escapes 0xE5.
            bool unsafeByte = e[i] < 0x20 && (i != 0 || e[i] != 0x05);
            if (unsafeByte || e[i] is (byte)'"' or (byte)'*' or (byte)'/' or (byte)':' or (byte)'<'
                or (byte)'>' or (byte)'?' or (byte)'\\' or (byte)'|')
                return false;
        }
        // A live name may not start with a space. For a deleted record, that byte is not the
        // original, so it is not checked.
        return !(e[deleted ? 1 : 0] == 0x20) || deleted;
    }

    /// <summary>The 13 UTF-16 characters of a long-name record, up to the 0 terminator; without
    /// one, trailing 0xFFFF padding is trimmed.</summary>
    private static string LfnPart(ReadOnlySpan<byte> e)
    {
        Span<byte> raw = stackalloc byte[26];
        e.Slice(1, 10).CopyTo(raw);
        e.Slice(14, 12).CopyTo(raw[10..]);
        e.Slice(28, 4).CopyTo(raw[22..]);
        string utf16 = Encoding.Unicode.GetString(raw);
        int zero = utf16.IndexOf('\0');
        return zero < 0 ? utf16.TrimEnd('\uFFFF') : utf16[..zero];
    }

    /// <summary>The checksum every LFN record must have been written with for the 8.3 record's
    /// 11 bytes at the time (rotate right by one, add the next byte).</summary>
    internal static byte ShortNameChecksum(ReadOnlySpan<byte> name)
    {
        byte sum = 0;
        foreach (byte b in name[..11])
            sum = (byte)(((sum & 1) << 7) + (sum >> 1) + b);
        return sum;
    }

    /// <summary>A deleted record's first byte is forced to 0xE5, losing the first character of
    /// the short name. The first byte that gives the checksum is taken if it is the long name's
    /// upper-cased first character (or '_' for one a short name can't hold).</summary>
    private static byte? FirstByteFor(byte[] shortName, byte checksum, string longName)
    {
        var candidate = (byte[])shortName.Clone();
        // Only the first byte value, from 0x21 up, that matches the checksum is taken. It is kept
        // only if it equals the long name's expected first character; otherwise the result is
        // null.
        for (int b = 0x21; b <= 0xFF; b++)
        {
            candidate[0] = (byte)b;
            if (ShortNameChecksum(candidate) != checksum) continue;
            // Leading dots and spaces are skipped to match the first character that a short name
            // is built from.
            var tail = longName.TrimStart('.', ' ');
            if (tail.Length == 0) return null;
            char c = char.ToUpperInvariant(tail[0]);
            bool plausible = c > ' ' && c < 0x7F && "\"*+,/:;<=>?[\\]|".IndexOf(c) < 0;
            return b == (plausible ? c : '_') ? (byte)b : null;
        }
        return null;
    }

    private static string ShortName(byte[] n, byte caseFlags)
    {
        string name = Encoding.Latin1.GetString(n, 0, 8).TrimEnd();
        string ext = Encoding.Latin1.GetString(n, 8, 3).TrimEnd();
        if ((caseFlags & 0x08) != 0) name = name.ToLowerInvariant();
        if ((caseFlags & 0x10) != 0) ext = ext.ToLowerInvariant();
        return ext.Length > 0 ? name + "." + ext : name;
    }

    /// <summary>FAT timestamps are local time with no zone; they are given this machine's
    /// offset for that moment.</summary>
    internal static DateTimeOffset? Time(ushort date, ushort time, byte tenths)
    {
        if (date == 0) return null;
        int year = 1980 + (date >> 9), month = (date >> 5) & 0xF, day = date & 0x1F;
        // The time field counts seconds in 2-second steps, and the tenths byte holds hundredths of
        // a second (0–199). For example, 150 adds 1 s and 500 ms.
        int h = time >> 11, mi = (time >> 5) & 0x3F, s = (time & 0x1F) * 2 + tenths / 100;
        // Out-of-range fields from damaged records give no time rather than an exception.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || h > 23 || mi > 59 || s > 59)
            return null;
        var dt = new DateTime(year, month, day, h, mi, s, tenths % 100 * 10, DateTimeKind.Unspecified);
        // The offset used is the local zone's offset at that date, so daylight-saving changes are
        // reflected.
        return new DateTimeOffset(dt, TimeZoneInfo.Local.GetUtcOffset(dt));
    }

    private sealed record Dir(string Path, byte[] Bytes, bool Deleted, int Depth = 0);
    private sealed record Entry(
        string Name, bool Deleted, bool IsDirectory, uint FirstCluster, long Size,
        DateTimeOffset? Created, DateTimeOffset? Modified, DateTimeOffset? Accessed, string? Note);
}
