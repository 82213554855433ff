using System.Buffers.Binary;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.FileSystems;

/// <summary>
/// A read-only ext2/ext3/ext4 file system: superblock, group descriptors, inodes, extents, indirect blocks,
/// linear and hashed-HTree directory folders, and the directory slack left over when folders shrink.
/// Deleted files keep their inodes until they are reused (ext3 and ext4 clear the block list of a deleted file;
/// ext2 does not), so the folders are walked with both their live entries and what is left in them. A deleted
/// file's blocks count as recoverable only while they are still free in the block bitmap. Encrypted folders and
/// files and everything inside them are reported and never shown; only the unencrypted parts are listed.
/// Nothing here ever writes to the image.
/// </summary>
internal sealed partial class Ext4Volume
{
    // Feature bits (linux/ext2_fs.h, linux/ext4_fs.h).
    private const uint CompatHasJournal = 0x0004;
    private const uint IncompatFiletype = 0x0002;
    private const uint IncompatRecover = 0x0004;
    private const uint IncompatJournalDev = 0x0008;
    private const uint IncompatMetaBg = 0x0010;
    private const uint Incompat64Bit = 0x0080;
    private const uint IncompatLargeDir = 0x4000;
    private const uint IncompatEncrypt = 0x0001_0000;
    private const uint Ext3Incompat = 0x2 | 0x4 | 0x10;     // filetype, needs_recovery, meta_bg
    private const uint RoCompatSparseSuper = 0x0001;
    private const uint RoCompatLargeFile = 0x0002;
    private const uint RoCompatBtreeDir = 0x0004;
    private const uint RoCompatGdtCsum = 0x0010;
    private const uint RoCompatBigalloc = 0x0200;
    private const uint RoCompatMetadataCsum = 0x0400;
    private const uint Ext3RoCompat = 0x1 | 0x2 | 0x4;       // sparse_super, large_file, btree_dir

    private const uint FlagEncrypt = 0x0000_0800;
    private const uint FlagIndex = 0x0000_1000;
    private const uint FlagExtents = 0x0008_0000;
    private const uint FlagInlineData = 0x1000_0000;
    private const ushort BgInodeUninit = 1;
    private const ushort BgBlockUninit = 2;
    private const int ModeMask = 0xF000, ModeFile = 0x8000, ModeDir = 0x4000;

    private const long MaxDirBytes = 64L << 20;             // a folder larger than this is not chased
    private const long MaxFileBytes = 16L << 40;            // a larger size means a stale inode
    private const int MaxRuns = 4_000_000;
    private const int MaxEntriesPerDir = 1_000_000;

    // Whole 64 KiB windows of the image are cached, so scattered small reads cost few image reads.
    private const int Page = 64 * 1024;
    private readonly Dictionary<long, byte[]> _pages = new();
    private readonly Dictionary<long, byte[]> _bitmaps = new();
    // Per group, from the group descriptors: block bitmap, inode table, flags and the count of never-used inodes.
    private long[] _blockBitmap = Array.Empty<long>(), _inodeTable = Array.Empty<long>();
    private ushort[] _bgFlags = Array.Empty<ushort>();
    private int[] _itableUnused = Array.Empty<int>();

    private readonly Stream _s;
    private readonly long _base;
    private readonly Geometry _g;
    private readonly string _kind;
    private readonly string _label;

    private Ext4Volume(Stream s, long @base, Geometry g, string partitionName)
    {
        _s = s;
        _base = @base;
        _g = g;
        // ext4 whenever any feature bit beyond ext3's set is on; otherwise ext3 if there is a
        // journal, else ext2.
        _kind = (g.Incompat & ~Ext3Incompat) != 0 || (g.RoCompat & ~Ext3RoCompat) != 0
            ? "ext4"
            : (g.Compat & CompatHasJournal) != 0 ? "ext3" : "ext2";
        _label = g.Label ?? partitionName;
    }

    private string VolumeName => VolumeFileSystemReader.Describe(_kind, _label, _base);
    private int Bs => _g.BlockSize;
    private long Block(long b) => _base + b * Bs;
    private bool Csum => (_g.RoCompat & (RoCompatMetadataCsum | RoCompatGdtCsum)) != 0;
    private bool Filetype => (_g.Incompat & IncompatFiletype) != 0;
    private bool ValidBlock(long b) => b >= _g.FirstDataBlock && b < _g.BlocksCount;

    /// <summary>True when the ext magic is there (one 2-byte read, so it is cheap for many candidates).</summary>
    public static bool HasMagic(Stream s, long volumeOffset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(ImageIo.Read(s, volumeOffset + 1024 + 56, 2)) == 0xEF53;

    /// <summary>True when the superblock parses with no problem (used to confirm a lost filesystem).</summary>
    public static bool LooksValid(Stream s, long volumeOffset) => Parse(ImageIo.Read(s, volumeOffset + 1024, 1024), out _) is not null;

    private static Geometry? Parse(byte[] sb, out string? problem)
    {
        problem = null;
        if (LeU16(sb, 56) != 0xEF53) { problem = "no ext signature"; return null; }
        var logBlockSize = LeU32(sb, 24);
        if (logBlockSize > 6) { problem = "block size over 64 KiB"; return null; }
        var blockSize = 1024 << (int)logBlockSize;
        uint compat = LeU32(sb, 92), incompat = LeU32(sb, 96), roCompat = LeU32(sb, 100);
        var is64 = (incompat & Incompat64Bit) != 0;
        var blocksCount = (long)LeU32(sb, 4) | (is64 ? (long)LeU32(sb, 336) << 32 : 0L);
        long firstDataBlock = LeU32(sb, 20), blocksPerGroup = LeU32(sb, 32), inodesPerGroup = LeU32(sb, 40), inodesCount = LeU32(sb, 0);
        // Each group's bitmap is one block, so neither blocks nor inodes per group can exceed 8 ×
        // the block size.
        if (blocksPerGroup == 0 || blocksPerGroup > 8L * blockSize || inodesPerGroup == 0 || inodesPerGroup > 8L * blockSize
            || inodesCount == 0 || firstDataBlock > 1 || blocksCount <= firstDataBlock || blocksCount > 1L << 48)
        {
            problem = "impossible block or inode counts";
            return null;
        }
        // Groups rounded up: 1,000,000 blocks from block 0 at 32768 per group gives 31.
        var groups = (blocksCount - firstDataBlock + blocksPerGroup - 1) / blocksPerGroup;
        if (groups > 1L << 24 || inodesCount > inodesPerGroup * groups) { problem = "group counts do not add up"; return null; }
        var revLevel = LeU32(sb, 76);
        var inodeSize = revLevel != 0 ? LeU16(sb, 88) : 128;
        long firstIno = revLevel != 0 ? LeU32(sb, 84) : 11;
        if (inodeSize < 128 || inodeSize > blockSize || (inodeSize & inodeSize - 1) != 0 || firstIno < 3 || firstIno > inodesCount)
        {
            problem = "impossible inode size";
            return null;
        }
        var descSize = 32;
        if (is64)
        {
            descSize = LeU16(sb, 254);
            if (descSize < 64 || descSize > 1024 || (descSize & descSize - 1) != 0) { problem = "impossible group descriptor size"; return null; }
        }
        var label = System.Text.Encoding.UTF8.GetString(sb, 120, 16);
        var nul = label.IndexOf('\0');
        label = (nul < 0 ? label : label.Substring(0, nul)).Trim();
        return new Geometry(blockSize, blocksCount, firstDataBlock, blocksPerGroup, inodesPerGroup, inodesCount, inodeSize, firstIno,
            descSize, groups, compat, incompat, roCompat, label.Length != 0 ? label : null, LeU32(sb, 260));
    }

    public static Ext4Volume? Open(Stream s, long offset, long length, string partitionName, ICollection<string> notes)
    {
        var g = Parse(ImageIo.Read(s, offset + 1024, 1024), out var problem);
        var where = VolumeFileSystemReader.Describe("ext2/3/4", partitionName, offset);
        if (g is null)
        {
            notes.Add($"An {where} has an impossible superblock ({problem}); that volume was not read.");
            return null;
        }
        if ((g.Incompat & IncompatJournalDev) != 0)
        {
            notes.Add($"The {where} is an external ext3/ext4 journal, not a file system; it holds no files to list.");
            return null;
        }
        var vol = new Ext4Volume(s, offset, g, partitionName);
        if (!vol.ReadDescriptors(notes)) return null;
        if (length > 0 && g.BlocksCount * g.BlockSize > length)
            notes.Add($"The {vol.VolumeName} is larger than the image ({g.BlocksCount * g.BlockSize:N0} vs {length:N0} bytes): "
                      + "the image is cut short, files past its end cannot be read.");
        return vol;
    }

    // Superblock backups sit in groups 0, 1 and powers of 3, 5 and 7 when sparse_super is on (the default).
    private bool HasSuperBackup(long group)
    {
        // Without sparse_super every group holds a backup; groups 0 and 1 always do.
        if ((_g.RoCompat & RoCompatSparseSuper) == 0 || group <= 1) return true;
        foreach (long b in new[] { 3L, 5L, 7L })
        {
            var p = b;
            while (p < group) p *= b;
            if (p == group) return true;
        }
        return false;
    }

    // Whole 64 KiB windows, so the scattered reads of directory and inode blocks cost only a handful of image reads.
    private byte[] CachedRead(long offset, int length)
    {
        var page = offset / Page;
        // A read that crosses a page boundary bypasses the cache rather than joining two pages.
        if ((offset + length - 1) / Page != page) return ImageIo.Read(_s, offset, length);
        // Pages are fetched only on a miss; past 1024 cached pages the whole cache is dropped
        // instead of evicting one, so memory stays near 64 MiB.
        if (!_pages.TryGetValue(page, out var data))
        {
            if (_pages.Count > 1024) _pages.Clear();
            _pages[page] = data = ImageIo.Read(_s, page * Page, Page);
        }
        // A copy is returned, so callers can never change a cached page.
        return data.AsSpan((int)(offset - page * Page), length).ToArray();
    }

    private sealed record Geometry(int BlockSize, long BlocksCount, long FirstDataBlock, long BlocksPerGroup,
        long InodesPerGroup, long InodesCount, int InodeSize, long FirstIno, int DescSize, long Groups,
        uint Compat, uint Incompat, uint RoCompat, string? Label, long FirstMetaBg);

    private sealed record Inode(uint Number, long Offset, byte[] Raw, int Mode, long Size, uint Flags, int Links, uint Dtime)
    {
        public int Type => Mode & ModeMask;
    }
    // A readable, written part of a file. Extents whose Unwritten flag is set are reserved (preallocated) blocks
    // that were never written: they read as zeros, and the listing shows nothing there.
    private readonly record struct Run(long Logical, long Physical, long Count, bool Unwritten);

    private sealed class BlockMap
    {
        public string? Damage;
        public readonly List<Run> Runs = new();
        public readonly List<long> MetaBlocks = new();   // blocks holding pointer lists (not file content)

        public void Add(long logical, long physical, long count, bool unwritten)
        {
            if (Runs.Count > 0)
            {
                var last = Runs[^1];
                // Runs that continue each other both logically and on disk, with the same written
                // state, are joined into one.
                if (last.Unwritten == unwritten && last.Logical + last.Count == logical && last.Physical + last.Count == physical)
                {
                    Runs[^1] = last with { Count = last.Count + count };
                    return;
                }
            }
            // Past MaxRuns pieces are dropped and the map is marked damaged, which bounds memory
            // on corrupt trees.
            if (Runs.Count >= MaxRuns) { Damage ??= "too many pieces"; return; }
            Runs.Add(new Run(logical, physical, count, unwritten));
        }
    }

    private readonly record struct DirEntry(string Name, uint Inode, byte FileType, bool FromSlack);

    private Inode? ReadInode(uint number)
    {
        if (number < 1 || number > _g.InodesCount) return null;
        var group = (int)((number - 1) / _g.InodesPerGroup);
        var index = (number - 1) % _g.InodesPerGroup;
        if (group >= _g.Groups) return null;
        // With group checksums on, an uninitialised inode table or an index past the used part of
        // the table is treated as absent; those slots were never written and may hold leftovers
        // from before formatting.
        if (Csum && ((_bgFlags[group] & BgInodeUninit) != 0 || index >= _g.InodesPerGroup - _itableUnused[group]))
            return null;                        // this group's inodes were never used: they are zeroed
        var table = _inodeTable[group];
        if (!ValidBlock(table)) return null;
        var offset = Block(table) + index * _g.InodeSize;
        var b = CachedRead(offset, _g.InodeSize);
        var mode = LeU16(b, 0);
        long size = LeU32(b, 4);
        // The high 32 bits of the size count for regular files always, and for folders only when
        // large_dir is on; otherwise that field means something else.
        if ((mode & ModeMask) == ModeFile || (_g.Incompat & IncompatLargeDir) != 0) size |= (long)LeU32(b, 108) << 32;
        return new Inode(number, offset, b, mode, size, LeU32(b, 32), LeU16(b, 26), LeU32(b, 20));
    }

    /// <summary>
    /// A record counts as deleted when it has no links or a deletion time, so an orphan that still
    /// has links but carries a dtime is also deleted.
    /// </summary>
    private static bool IsDeleted(Inode i) => i.Links == 0 || i.Dtime != 0;

    // ---------- inode times ----------

    private bool HasExtraField(Inode i, int field) => _g.InodeSize > 128 && field + 4 <= _g.InodeSize
                                                      && 128 + LeU16(i.Raw, 128) >= field + 4;

    private DateTimeOffset? Time(Inode i, int field, int extraField)
    {
        if (field + 4 > _g.InodeSize) return null;
        long secs = BinaryPrimitives.ReadInt32LittleEndian(i.Raw.AsSpan(field));
        long nanoseconds = 0;
        if (extraField > 0 && HasExtraField(i, extraField))
        {
            var extra = LeU32(i.Raw, extraField);
            // The low two bits of the extra field extend the seconds past 2038; the upper 30 bits
            // are nanoseconds, capped at 999,999,999. Example: extra = 0x00000005 adds 1 << 32
            // seconds and 1 nanosecond.
            secs += (long)(extra & 3) << 32;
            nanoseconds = Math.Min(extra >> 2, 999_999_999u);
        }
        // Zero, negative or far-future seconds (past 15e9, roughly the year 2445) are taken as
        // unset or garbage, and no time is given.
        if (secs <= 0 || secs > 15_000_000_000L) return null;
        // One tick is 100 ns, so nanoseconds are divided by 100 and the last two digits are lost.
        return DateTimeOffset.FromUnixTimeSeconds(secs).AddTicks(nanoseconds / 100);
    }

    // ---------- content blocks ----------

    private BlockMap MapBlocks(Inode i)
    {
        var map = new BlockMap();
        // Blocks needed for the size, rounded up: size 5000 with 4096-byte blocks gives 2. Extents
        // and pointers past this are ignored.
        var need = (i.Size + Bs - 1) / Bs;
        // Index and indirect blocks seen once stop loops and shared subtrees from being walked
        // again.
        var seen = new HashSet<long>();
        if ((i.Flags & FlagInlineData) != 0)
        {
            // Very small files and folders are stored inside the inode itself.
            return map;
        }
        if ((i.Flags & FlagExtents) != 0) Extents(i.Raw.AsSpan(40, 60), -1, 0, map, seen, need);
        else Indirect(i.Raw.AsSpan(40, 60), map, seen, need);
        return map;
    }

    private void Extents(ReadOnlySpan<byte> node, int expectedDepth, int level, BlockMap map, HashSet<long> seen, long maxLogical)
    {
        if (LeU16(node, 0) != 0xF30A) { map.Damage ??= "an extent node has no extent signature"; return; }
        int entries = LeU16(node, 2), max = LeU16(node, 4), depth = LeU16(node, 6);
        // Depth and level are capped at 5, and every child must sit exactly one level below its
        // parent, so a corrupt tree cannot recurse without end.
        if (entries > max || 12 + entries * 12 > node.Length || depth > 5
            || (expectedDepth >= 0 && depth != expectedDepth) || level > 5) { map.Damage ??= "an extent node is inconsistent"; return; }
        for (var e = 0; e < entries; e++)
        {
            var at = 12 + e * 12;
            var rec = node.Slice(at, 12);
            long logical = LeU32(rec, 0);
            if (depth == 0)
            {
                int length = LeU16(rec, 4);
                // A length over 0x8000 marks an unwritten extent whose real length is len -
                // 0x8000; exactly 0x8000 is a written extent of 32768 blocks.
                var unwritten = length > 0x8000;
                if (unwritten) length -= 0x8000;
                long start = ((long)LeU16(rec, 6) << 32) | LeU32(rec, 8);
                // Zero-length extents and extents starting past the file's end are skipped without
                // counting as damage.
                if (length == 0 || logical >= maxLogical) continue;
                if (!ValidBlock(start) || start + length > _g.BlocksCount)
                {
                    map.Damage ??= "an extent points outside the volume";
                    continue;
                }
                // An extent running past the end of the file is trimmed to the blocks the size
                // still needs.
                map.Add(logical, start, Math.Min(length, maxLogical - logical), unwritten);
            }
            else
            {
                // Index entries store the child block with its low 32 bits at byte 4 and its high
                // 16 bits at byte 8, which is the reverse of leaf entries.
                long child = ((long)LeU16(rec, 8) << 32) | LeU32(rec, 4);
                if (!ValidBlock(child) || !seen.Add(child)) { map.Damage ??= "an extent index points outside the volume or loops"; continue; }
                map.MetaBlocks.Add(child);
                // Child nodes are read straight from the image, not through the page cache.
                Extents(ImageIo.Read(_s, Block(child), Bs), depth - 1, level + 1, map, seen, maxLogical);
            }
        }
    }

    // Block 0 inside a block list means a hole (a sparse file): logical space that was never written.
    // Blocks past the end of the file are not read.
    private void Indirect(ReadOnlySpan<byte> iblock, BlockMap map, HashSet<long> seen, long maxLogical)
    {
        // The 12 direct pointers map logical blocks 0 to 11 one to one.
        for (var i = 0; i < 12 && i < maxLogical; i++)
        {
            var blk = LeU32(iblock, i * 4);
            if (blk == 0) continue;
            if (!ValidBlock(blk))
            {
                map.Damage ??= "a block pointer points outside the volume";
                continue;
            }
            map.Add(i, blk, 1, unwritten: false);
        }
        long per = Bs / 4;
        void Walk(long block, int depth, long start)
        {
            if (block == 0 || start >= maxLogical) return;
            if (!ValidBlock(block) || !seen.Add(block))
            {
                map.Damage ??= "an indirect block points outside the volume or loops";
                return;
            }
            map.MetaBlocks.Add(block);
            var data = ImageIo.Read(_s, Block(block), Bs);
            // The logical span one pointer covers at each depth: with 4096-byte blocks per = 1024,
            // so a double-indirect pointer covers 1024 blocks and a triple-indirect one covers
            // 1,048,576.
            var span = depth switch { 3 => per * per, 2 => per, _ => 1L };
            for (var i = 0; i < per; i++)
            {
                var next = LeU32(data, i * 4);
                if (next == 0) continue;
                var logical = start + i * span;
                // Pointers are in logical order, so once one is past the end of the file the rest
                // are too.
                if (logical >= maxLogical) break;
                if (depth > 1) Walk(next, depth - 1, logical);
                else if (!ValidBlock(next)) map.Damage ??= "a block pointer points outside the volume";
                else map.Add(logical, next, 1, unwritten: false);
            }
        }
        // The single, double and triple indirect roots start after the 12 direct blocks: logical
        // 12, 12 + per, and 12 + per + per².
        Walk(LeU32(iblock, 48), 1, 12);
        Walk(LeU32(iblock, 52), 2, 12 + per);
        Walk(LeU32(iblock, 56), 3, 12 + per + per * per);
    }

    // The file's byte ranges in logical order, merged where they continue each other, with the bytes in holes
    // and in reserved (unwritten) extents counted apart, and whether pieces overlap.
    private (List<ByteRange> Ranges, long HoleBytes, long ReservedBytes, bool Overlap) Layout(BlockMap map, long size)
    {
        var ranges = new List<ByteRange>();
        long hole = 0, reserved = 0, cursor = 0;
        var overlap = false;
        // Runs are sorted by logical block because extent trees and indirect walks do not promise
        // that order across subtrees.
        foreach (var run in map.Runs.OrderBy(r => r.Logical))
        {
            var logical = run.Logical * Bs;
            if (logical >= size) break;
            // A run starting before the cursor overlaps content already placed; it is dropped,
            // which keeps the ranges from counting bytes twice.
            if (run.Logical < cursor) { overlap = true; continue; }    // corrupt: overlaps earlier content
            if (run.Logical > cursor) hole += (run.Logical - cursor) * Bs;      // genuine gap: a hole
            // The last run is trimmed to the file size, so the ranges add up to at most the size.
            var len = Math.Min(run.Count * Bs, size - logical);
            if (run.Unwritten) reserved += len;
            else
            {
                var at = Block(run.Physical);
                // Ranges that touch on disk are joined, even across logical runs, so the list
                // stays short.
                if (ranges.Count > 0 && ranges[^1].Offset + ranges[^1].Length == at)
                    ranges[^1] = new ByteRange(ranges[^1].Offset, ranges[^1].Length + len);
                else ranges.Add(new ByteRange(at, len));
            }
            cursor = run.Logical + run.Count;
        }
        // The cursor counts blocks, so a size that is not a whole number of blocks can leave a
        // small tail the last run already covered; only a shortfall here counts as a hole.
        if (cursor * Bs < size) hole += size - cursor * Bs;     // a sparse file's trailing hole runs to its size
        return (ranges, hole, reserved, overlap);
    }

    // Content stored inside the inode itself: the 60 bytes of i_block plus a "system.data" attribute in the
    // inode's spare space. Returns the readable byte ranges and a note about anything that could not be found.
    private List<ByteRange> InlineRanges(Inode i, out string? problem)
    {
        problem = null;
        // The first part of inline content is i_block itself, at byte 40 of the inode, up to 60
        // bytes.
        var ranges = new List<ByteRange> { new(i.Offset + 40, Math.Min(i.Size, 60)) };
        if (i.Size <= 60) return ranges;
        var attr = InlineAttribute(i);
        if (attr is null) { problem = "the rest of its inline content could not be found"; return ranges; }
        ranges.Add(new ByteRange(i.Offset + attr.Value.Offset, Math.Min(i.Size - 60, attr.Value.Length)));
        if (ranges.Sum(r => r.Length) < i.Size) problem = "its inline content is shorter than its size";
        return ranges;
    }

    private (int Offset, int Length)? InlineAttribute(Inode i)
    {
        if (_g.InodeSize <= 128) return null;
        var ibodyStart = 128 + LeU16(i.Raw, 128);
        // Only the in-inode attribute area is searched; an attribute stored in an outside block is
        // not followed.
        if (ibodyStart + 4 > _g.InodeSize || LeU32(i.Raw, ibodyStart) != 0xEA020000) return null;     // extended attribute header magic
        var pos = ibodyStart + 4;
        // A zero first word ends the attribute entry list.
        while (pos + 16 <= _g.InodeSize && LeU32(i.Raw, pos) != 0)   // attribute entries
        {
            var namelen = i.Raw[pos];
            var nameIndex = i.Raw[pos + 1];
            var valueOffs = LeU16(i.Raw, pos + 2);
            var valueSize = LeU32(i.Raw, pos + 8);
            if (pos + 16 + namelen > _g.InodeSize) return null;
            // Name index 7 with the name "data" is the "system.data" attribute that holds the rest
            // of the inline content.
            if (nameIndex == 7 && namelen == 4 && i.Raw.AsSpan(pos + 16, 4).SequenceEqual("data"u8))
            {
                var at = ibodyStart + 4 + valueOffs;            // value offsets are relative to the first entry
                return at + valueSize > _g.InodeSize ? null : (at, (int)valueSize);
            }
            // Each entry is 16 bytes plus its name, rounded up to 4: a 4-byte name gives 20.
            pos += 16 + namelen + 3 & ~3;
        }
        return null;
    }

    // ---------- used-ness ----------

    private bool BlockInUse(long b)
    {
        // Blocks outside the volume, and every block under bigalloc, are reported as in use, so a
        // deleted file is never called recoverable on those grounds.
        if (!ValidBlock(b) || (_g.RoCompat & RoCompatBigalloc) != 0) return true;   // bigalloc counts whole clusters
        var group = (b - _g.FirstDataBlock) / _g.BlocksPerGroup;
        var bit = (b - _g.FirstDataBlock) % _g.BlocksPerGroup;
        // With group checksums, a BLOCK_UNINIT group has no bitmap on disk; all of its blocks are
        // free.
        if (Csum && (_bgFlags[group] & BgBlockUninit) != 0) return false;   // never-used group: its bitmap is stale/zeroed
        if (!_bitmaps.TryGetValue(group, out var bitmap))
        {
            var bb = _blockBitmap[group];
            if (_bitmaps.Count > 4096) _bitmaps.Clear();
            // A bitmap pointer outside the volume caches an empty bitmap, which makes every block
            // of that group read as in use.
            _bitmaps[group] = bitmap = ValidBlock(bb) ? ImageIo.Read(_s, Block(bb), Bs) : [];
        }
        // Bit order is least significant bit first within each byte.
        return bit / 8 >= bitmap.Length || (bitmap[bit / 8] & (1 << (int)(bit % 8))) != 0;
    }

    // ---------- listing ----------

    public IEnumerable<VolumeFileEntry> Files(ICollection<string> notes, CancellationToken ct)
    {
        var c = new Counts();
        var root = ReadInode(2);
        if (root is null || root.Type != ModeDir)
        {
            notes.Add($"{VolumeName}: its root folder could not be read (damaged); that volume was not listed.");
            yield break;
        }
        var pending = new Stack<DirWork>();
        // A depth-first walk with an explicit stack, so deep trees cannot overflow the call stack.
        pending.Push(new DirWork(root, "", false, 0));
        // The root is marked seen, so a ".." or a loop back to it is never walked again.
        var seenDirs = new HashSet<uint> { 2 };
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            if ((dir.Inode.Flags & FlagEncrypt) != 0) { c.EncryptedDirs++; continue; }
            var subdirs = new List<DirWork>();
            foreach (var e in Entries(dir.Inode, c))
            {
                if (e.Name == "." || e.Name == "..") continue;
                var inode = ReadInode(e.Inode);
                if (inode is null) { if (!e.FromSlack) c.BadRefs++; continue; }
                // An entry is deleted when it came from slack, when its folder is deleted, or when
                // its inode is.
                var deleted = e.FromSlack || dir.Deleted || IsDeleted(inode);
                if (e.FromSlack || dir.Deleted)
                {
                    // Leftovers must still name a deleted record; names whose record is in use again are skipped.
                    if (!IsDeleted(inode)) { c.Reused++; continue; }
                }
                // A deleted inode may have its mode cleared; the entry's file_type then gives the
                // type (1 file, 2 folder). Live entries with no mode are left untyped and skipped.
                var type = inode.Type != 0 ? inode.Type : (deleted ? e.FileType switch { 2 => ModeDir, 1 => ModeFile, _ => 0 } : 0);
                var path = dir.Path + "/" + e.Name;
                if (type == ModeDir)
                {
                    if ((inode.Flags & FlagEncrypt) != 0) { c.EncryptedDirs++; continue; }
                    // Depth is capped at 64, and a folder reached through a second name is not
                    // walked twice.
                    if (dir.Depth >= 64 || !seenDirs.Add(e.Inode)) continue;   // a directory is seen only once
                    // A deleted folder is opened only while its block list is intact and all of
                    // its blocks are still free.
                    if (deleted && !DeletedDirReadable(inode)) { c.LostDirs++; continue; }  // no block list left: nothing in it
                    subdirs.Add(new DirWork(inode, path, deleted, dir.Depth + 1));
                    continue;
                }
                if (type != ModeFile) continue;
                if ((inode.Flags & FlagEncrypt) != 0) { c.EncryptedFiles++; continue; }
                if (inode.Size is < 0 or > MaxFileBytes) { c.BadRefs++; continue; }   // impossible size: the inode is stale
                // Deleted empty files are still listed, because the cleared size is itself a
                // finding.
                if (!deleted && inode.Size == 0) { c.Empty++; continue; }   // a live empty file tells nothing about any other file
                yield return ToEntry(inode, path, deleted, dir.Deleted, c);
            }
            // Subfolders are pushed in reverse, so they come off the stack in the order their
            // names were found.
            for (var k = subdirs.Count - 1; k >= 0; k--) pending.Push(subdirs[k]);
        }

        if ((_g.Incompat & IncompatEncrypt) != 0 || c.EncryptedDirs + c.EncryptedFiles > 0)
            notes.Add($"{VolumeName}: this ext4 volume uses file-based encryption (as Android phones do). {c.EncryptedDirs:N0} encrypted folder(s) "
                + $"and {c.EncryptedFiles:N0} encrypted file(s) have scrambled names and contents that cannot be read without the phone's keys, "
                + "so nothing in them was listed; only the unencrypted parts are listed.");
        // The note about cleared block lists is given for every volume that has a journal or is
        // not plain ext2.
        if (_kind != "ext2" || (_g.Compat & CompatHasJournal) != 0)
            notes.Add($"{VolumeName}: ext3 and ext4 clear a file's block list when it is deleted, so deleted files' contents are generally "
                      + "not recoverable from the file system; deleted names still found in folders are listed for the record, "
                      + "and the content search still looks through the free space.");
        if ((_g.Incompat & IncompatRecover) != 0)
            notes.Add($"{VolumeName}: the volume was not shut down cleanly; changes still waiting in its journal were not applied, "
                      + "so the newest files or changes may be missing or out of date.");
        if (c.LostDirs > 0)
            notes.Add($"{VolumeName}: {c.LostDirs:N0} deleted folder(s) could not be opened (their block list is gone or reused); " +
                      "files that were in them are searched by content only.");
        if (c.Reused > 0)
            notes.Add($"{VolumeName}: {c.Reused:N0} old name(s) left in folders now point at other, current files (renamed or reused); they were not listed.");
        if (c.BadRefs > 0) notes.Add($"{VolumeName}: {c.BadRefs:N0} folder entr(y/ies) point at impossible records (the file system is damaged) and were skipped.");
        if (c.BadBlocks + c.DamagedMaps > 0) notes.Add($"{VolumeName}: {c.BadBlocks + c.DamagedMaps:N0} folder block(s) or block list(s) are damaged; some files may be missing from the list.");
        if (c.BigDirs > 0) notes.Add($"{VolumeName}: {c.BigDirs:N0} folder(s) are larger than {MaxDirBytes >> 20} MB and were read only that far.");
        if (c.Empty > 0) notes.Add($"{VolumeName}: {c.Empty:N0} empty file(s) (0 bytes) were not listed.");
    }

    private bool DeletedDirReadable(Inode dir)
    {
        // An inline directory lives inside the inode itself and disappears with it.
        if ((dir.Flags & FlagInlineData) != 0) return dir.Size > 0;
        var map = MapBlocks(dir);
        // Its blocks must all still be free, otherwise they may hold other data by now.
        return map.Runs.Count > 0 && map.Damage is null
               && map.Runs.All(r => r.Unwritten || !RangeInUse(r.Physical, r.Count))
               && map.MetaBlocks.All(b => !BlockInUse(b));
    }

    private bool RangeInUse(long first, long count)
    {
        for (var b = first; b < first + count; b++) if (BlockInUse(b)) return true;
        return false;
    }

    // ---------- directory folders ----------

    private List<DirEntry> Entries(Inode dir, Counts c)
    {
        var entries = new List<DirEntry>();
        if ((dir.Flags & FlagInlineData) != 0)
        {
            // Small folders live inside the inode: in i_block and, if larger, in an inline data attribute.
            Parse(dir.Raw, 44, 100, slack: true, entries, c);        // i_block after its 4-byte parent inode number
            if (dir.Size > 60)
            {
                var attr = InlineAttribute(dir);
                if (attr is not null) Parse(dir.Raw, attr.Value.Offset, attr.Value.Offset + attr.Value.Length, slack: true, entries, c);
            }
            return entries;
        }
        var map = MapBlocks(dir);
        if (map.Damage is not null) c.DamagedMaps++;
        long size = dir.Size;
        // Oversized folders are read only up to MaxDirBytes, which bounds both time and memory.
        if (size > MaxDirBytes) { c.BigDirs++; size = MaxDirBytes; }
        var need = (size + Bs - 1) / Bs;
        var index = (dir.Flags & FlagIndex) != 0;
        foreach (var run in map.Runs.OrderBy(r => r.Logical))
        {
            if (run.Unwritten) continue;            // preallocated but never written: zeros, not a folder block
            for (long b = 0; b < run.Count && run.Logical + b < need; b++)
            {
                var block = ImageIo.Read(_s, Block(run.Physical + b), Bs);
                if (index)
                {
                    // In an HTree folder, block 0 holds "." and ".." followed by the index root;
                    // only the first two entries are read, and no slack is scanned there.
                    if (run.Logical + b == 0) { Parse(block, 0, Bs, slack: false, entries, c, maxEntries: 2); continue; }  // "." and ".." only
                    // Other index nodes look like one empty record covering the whole block; those
                    // are skipped.
                    if (LeU32(block, 0) == 0 && LeU16(block, 4) == Bs) continue;     // an HTree index block, not a list of names
                }
                Parse(block, 0, Bs, slack: true, entries, c);
                // Reading stops once a folder passes a million entries.
                if (entries.Count > MaxEntriesPerDir) return entries;
            }
        }
        return entries;
    }

    private void Parse(byte[] buf, int start, int end, bool slack, List<DirEntry> list, Counts c,
        int maxEntries = int.MaxValue)
    {
        var live = 0;
        var pos = start;
        while (pos + 8 <= end && live < maxEntries)
        {
            var inode = LeU32(buf, pos);
            var recLen = LeU16(buf, pos + 4);
            // Without the filetype feature, the name length is a 16-bit field; values over 255
            // give 0, and the record is then treated as nameless.
            var nameLen = NameLength(buf, pos);
            if (recLen < 8 || recLen % 4 != 0 || pos + recLen > end)
            {
                // A bad record length stops the rest of the block, because the following offsets
                // can no longer be trusted.
                c.BadBlocks++;      // a damaged record would desynchronise the rest of the folder
                return;
            }
            // The bytes a live record really needs, rounded up to 4; anything beyond that up to
            // recLen is slack.
            var span = 8 + nameLen + 3 & ~3;
            if (nameLen > 0 && 8 + nameLen <= recLen)
            {
                if (inode != 0)
                {
                    var name = Name(buf, pos + 8, nameLen, strict: false);
                    if (name is not null) { list.Add(new DirEntry(name, inode, FileType(buf, pos), false)); live++; }
                }
            }
            else
                span = 8;
            if (slack && recLen > span) Slack(buf, pos + span, pos + recLen, list);     // dangling name space of this record
            pos += recLen;
        }
    }

    // "Dangling" records: old entries left in the space a live record took over when its neighbours were removed.
    private void Slack(byte[] buf, int from, int to, List<DirEntry> list)
    {
        var pos = from + 3 & ~3;        // new records start on a 4-byte boundary
        // At least 9 bytes are needed: an 8-byte header and a name of at least one byte.
        while (pos + 9 <= to)
        {
            var inode = LeU32(buf, pos);
            var nameLen = NameLength(buf, pos);
            var fileType = FileType(buf, pos);
            var span = 8 + nameLen + 3 & ~3;
            // Slack is scanned every 4 bytes, so a candidate is accepted only when the inode
            // number, name length, record length, type and strictly valid UTF-8 name all pass.
            if (inode >= _g.FirstIno && inode <= _g.InodesCount && nameLen > 0 && nameLen <= 255 && pos + 8 + nameLen <= to
                && LeU16(buf, pos + 4) >= span && LeU16(buf, pos + 4) % 4 == 0 && (!Filetype || fileType <= 7)  // file_type is 0..7
                && Name(buf, pos + 8, nameLen, strict: true) is { } name)
            {
                list.Add(new DirEntry(name, inode, fileType, FromSlack: true));
                pos += span;
                continue;
            }
            pos += 4;
        }
    }

    private int NameLength(byte[] buf, int pos) => Filetype ? buf[pos + 6] : LeU16(buf, pos + 6) <= 255 ? LeU16(buf, pos + 6) : 0;
    private byte FileType(byte[] buf, int pos) => Filetype ? buf[pos + 7] : (byte)0;

    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    private static string? Name(byte[] buf, int at, int length, bool strict)
    {
        string name;
        try { name = (strict ? StrictUtf8 : System.Text.Encoding.UTF8).GetString(buf, at, length); }
        catch (System.Text.DecoderFallbackException) { return null; }
        if (name.Length == 0 || name.IndexOf('/') >= 0 || name.IndexOf('\0') >= 0) return null;
        // Slack names must be strict UTF-8 and free of control characters, which filters out most
        // random bytes read as names.
        if (strict && (name is "." or ".." || name.Any(ch => ch < ' ' || ch == '\uFFFD'))) return null;   // slack garbage
        return name;
    }

    private VolumeFileEntry ToEntry(Inode i, string path, bool deleted, bool inDeletedFolder, Counts c)
    {
        var (ranges, state, note) = Content(i, deleted, c);
        return new VolumeFileEntry
        {
            Volume = VolumeName,
            Path = path,
            IsDeleted = deleted,
            InDeletedFolder = inDeletedFolder,
            SizeBytes = i.Size,
            Created = HasExtraField(i, 144) ? Time(i, 144, 148) : null,   // crtime exists from 256-byte inodes on
            Modified = Time(i, 16, 136),
            Accessed = Time(i, 8, 140),
            TimesWithoutZone = false,
            State = state,
            Extents = ranges,
            Note = note,
        };
    }

    private (List<ByteRange> Ranges, VolumeFileState State, string? Note) Content(Inode i, bool deleted, Counts c)
    {
        if ((i.Flags & FlagInlineData) != 0)
        {
            var inline = InlineRanges(i, out var incomplete);
            // A live inline file is content whatever its size; a note is added only when part of
            // the inline data could not be found.
            if (!deleted) return (inline, VolumeFileState.Intact, incomplete is null ? null : "its content is stored inside its file record, but " + incomplete);
            return i.Size == 0
                ? ([], VolumeFileState.Overwritten, "its size was cleared when it was deleted")
                : (inline, VolumeFileState.Recoverable, "its content is still stored inside its (deleted) file record" + (incomplete is null ? "" : "; " + incomplete));
        }
        // A deleted file with size 0 has no usable layout, since Layout would give no ranges.
        if (deleted && i.Size == 0)
            return ([], VolumeFileState.Overwritten, "its size and block list were cleared when it was deleted, so where its content was is no longer known");
        var map = MapBlocks(i);
        if (map.Damage is not null) c.DamagedMaps++;
        var (ranges, hole, reserved, overlap) = Layout(map, i.Size);
        var notes = new List<string>();
        if (map.Damage is not null || overlap) notes.Add("its block list is damaged (" + (map.Damage ?? "pieces overlap") + ")");
        if (hole > 0)
            notes.Add($"it is a sparse file: {hole:N0} byte(s) are holes that were never written (they read as zeros) and are not in the listed content, which joins the written parts without those gaps");
        if (reserved > 0)
            notes.Add($"{reserved:N0} byte(s) are reserved but not written yet (they read as zeros) and are not in the listed content");
        var note = notes.Count == 0 ? null : string.Join("; ", notes);
        if (!deleted) return (ranges, VolumeFileState.Intact, note);

        // A block that is in use again holds another file's data now; reserved (never written) ones are not counted.
        var written = map.Runs.Where(r => !r.Unwritten).Sum(r => r.Count) + map.MetaBlocks.Count;
        // No written ranges means the block list is empty: cleared on deletion in ext3/ext4, or
        // gone in ext2.
        if (ranges.Count == 0) return ([], VolumeFileState.Overwritten, _kind == "ext2"
            ? "its block list is gone, so where its content was is no longer known"
            : "its block list was cleared when it was deleted, so where its content was is no longer known");
        // Any block now in use, data or pointer, makes the file partial; its ranges are still
        // given, with the overwritten blocks counted in the note.
        var gone = map.Runs.Where(r => !r.Unwritten).Sum(r => CountInUse(r.Physical, r.Count)) + map.MetaBlocks.Count(BlockInUse);
        return gone > 0
            ? (ranges, VolumeFileState.Overwritten, $"{gone:N0} of its {written:N0} block(s) now belong to another file")
            : (ranges, VolumeFileState.Recoverable, "its block list was kept and every block is still free" + (note is null ? "" : "; " + note));
    }

    private long CountInUse(long first, long count)
    {
        var n = 0L;
        for (var b = first; b < first + count; b++) if (BlockInUse(b)) n++;
        return n;
    }

    private sealed class Counts
    {
        public int Empty, Reused, LostDirs, EncryptedDirs, EncryptedFiles, BadRefs, BadBlocks, BigDirs, DamagedMaps;
    }

    private sealed record DirWork(Inode Inode, string Path, bool Deleted, int Depth);

    // ---------- little-endian reads ----------

    private static uint LeU32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
    private static int LeU16(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b[at..]);
    private static uint LeU32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
    private static int LeU16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
}
