using System.Buffers.Binary;
using System.Text;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.FileSystems;

/// <summary>
/// F2FS (Flash-Friendly File System) file recovery for a user data volume, as used for the
/// <c>userdata</c> partition of Android phones. Inodes, directories, inline data and block maps are
/// all read, and deleted files keep their names and folder links in the freed directory slots, while
/// the previous file-system state (the alternate NAT of the other checkpoint) can still point at the
/// inode of a recently deleted file.
/// </summary>
/// <remarks>
/// Layout: a superblock at byte 1024 of the volume; two checkpoint packs; a NAT of 9-byte entries
/// {version, inode, block address} for every possible inode number, with a bitmap saying which NAT
/// block of a pair is current; and the main area of 4096-byte node blocks (one per inode) and data
/// blocks. An inode's block list is its direct addresses, then node blocks of 1018 addresses each,
/// then, for the very few files that need them, indirect node blocks.
/// <para/>
/// A file's content location always comes from its inode's own block map, never from a dentry. The
/// folder tree is walked from the root inode through dentry blocks and inline dentry areas; deleted
/// names are emitted only after the walk has shown that no live folder still references their inode,
/// so a name freed and re-used keeps its current owner. A file whose folder link is gone is only
/// still reachable if its inode survived in the alternate NAT.
/// </remarks>
internal sealed class F2fsVolume
{
    private const uint Magic = 0xF2F52010;
    private const int BlockSize = 4096; // every F2FS block read here
    private const int NatEntrySize = 9; // version(1) + ino(4) + block_addr(4)
    /// <summary>
    /// 4096 / 9 = 455 with 1 byte left over, so an entry's position is nid % 455 times 9 and never
    /// crosses into the next block.
    /// </summary>
    private const int NatEntriesPerBlock = BlockSize / NatEntrySize; // 455
    private const int NodeFooterSize = 24;
    /// <summary>
    /// The node footer takes the last 24 bytes, which leaves (4096 - 24) / 4 = 1018 four-byte
    /// addresses in a direct node block.
    /// </summary>
    private const int AddrsPerBlock = (BlockSize - NodeFooterSize) / 4; // 1018

    private const int DefAddrsPerInode = 923; // (4096 - 360 - 24 - 5 * 4) / 4
    private const int NidsPerInode = 5;
    private const int InlineXattrAddrs = 50;
    private const int InlineReservedSlots = 1;

    private const int DentrySize = 11;
    private const int SlotLen = 8;
    /// <summary>
    /// 32768 bitmap bits divided by 153 (19 bytes per entry-plus-name-slot times 8, plus one bitmap
    /// bit) gives 214 entries a block. The bitmap then needs 27 bytes and the reserved gap 3 bytes,
    /// so the three regions fill exactly 4096 bytes.
    /// </summary>
    private const int NrDentryInBlock = (BlockSize * 8) / ((DentrySize + SlotLen) * 8 + 1); // 214
    private const int DentryBitmapBytes = (NrDentryInBlock + 7) / 8;
    private const int DentryReserved = BlockSize - DentryBitmapBytes
                                       - NrDentryInBlock * (DentrySize + SlotLen); // 3

    private const uint NullAddr = 0;
    private const uint NewAddr = 0xFFFFFFFF;
    private const uint CompressAddr = 0xFFFFFFFE;

    // inode (node block) field offsets
    private const int IMode = 0;
    private const int IAdvise = 2;
    private const int IInline = 3;
    private const int ILinks = 12;
    private const int ISize = 16;
    private const int IBlocks = 24;
    private const int IAtime = 32;
    private const int ICtime = 40;
    private const int IMtime = 48;
    private const int IGeneration = 68;
    private const int IPino = 84;
    private const int INameLen = 88;
    private const int IName = 92;
    private const int IExt = 348;          // struct extent_info, 12 bytes
    private const int IAddrBase = 360;     // i_addr[] start
    private const int INidBase = 4052;
    private const int FooterOffset = 4072; // node_footer at the end of the block
    private const int FooterNid = 4072;
    private const int FooterIno = 4076;

    // i_inline bits
    private const int InlineData = 0x02;
    private const int InlineDentry = 0x04;
    private const int DataExist = 0x08;
    private const int ExtraAttr = 0x20;

    // i_advise bits
    private const int AdviseEncrypt = 0x08;

    // i_mode
    private const int ModeMask = 0xF000;
    private const int ModeFile = 0x8000;
    private const int ModeDir = 0x4000;
    private const int ModeLink = 0xA000;

    private const long MaxFileBytes = 1L << 42;     // no consumer file is larger; guards a damaged size
    private const int MaxEntriesPerDir = 1_000_000;
    private const int MaxDirDepth = 64;

    // A cap on how many inodes the orphan scan considers. Without it a damaged maximum_nid could send
    // the scan across millions of NAT pairs.
    private const long MaxNidScan = 8_000_000;

    private const long MaxBlocksPerFile = 4_000_000;

    private readonly Stream _s;
    private readonly long _base;
    private readonly long _length;
    private readonly Geometry _g;

    private sealed record Geometry(
        long BlockCount, int BlocksPerSeg, long NatBlkaddr, long CpBlkaddr, long SitBlkaddr,
        long MainBlkaddr, long NatBlocksLogical, long MaxNid, uint RootIno, string? Label);

    private sealed record Inode(uint Nid, byte[] Raw, int Mode, long Size, int Links, int Inline,
        int Advise, uint Pino, string? OwnName)
    {
        public int Type => Mode & ModeMask;
        public bool Encrypted => (Advise & AdviseEncrypt) != 0;
        public bool Extra => (Inline & ExtraAttr) != 0;
        public bool HasInlineData => (Inline & InlineData) != 0;
        public bool HasInlineDentry => (Inline & InlineDentry) != 0;
    }

    private readonly record struct Child(string Name, uint Ino, byte Type, bool Deleted);

    // Which NAT block of a pair is the current one, for each NAT block. The bitmap is taken from the
    // newest intact checkpoint.
    private bool _altNatUsable;
    private byte[] _natBitmap = [];

    // Cached blocks. The cache is bounded so a damaged run of block maps cannot grow it without end.
    private readonly Dictionary<long, byte[]> _blocks = [];

    // Main-area blocks that currently belong to a live file's block list. A listed block that also
    // belongs to another file is a damaged map or a freed block that has been reused.
    private readonly HashSet<long> _liveDataBlocks = [];

    // Path of each live folder reached by the walk, keyed by its inode number.
    private readonly Dictionary<uint, string> _dirPaths = [];

    private F2fsVolume(Stream s, long baseOffset, long length, Geometry g)
    {
        _s = s;
        _base = baseOffset;
        _length = length;
        _g = g;
    }

    private string VolumeName => VolumeFileSystemReader.Describe("F2FS", _g.Label, _base);

    /// <summary>Whether the bytes where an F2FS superblock lives carry its magic.</summary>
    public static bool HasMagic(Stream s, long volumeOffset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(ImageIo.Read(s, volumeOffset + 1024, 4)) == Magic;

    /// <summary>Whether those bytes also hold <see cref="Parse(byte[])"/>'s checks, i.e. whether
    /// <see cref="Open"/> would accept the volume. A stray magic in user data can have the right value
    /// at the right offset while the block shifts, the NAT and checkpoint positions are damage.</summary>
    public static bool LooksValid(Stream s, long volumeOffset) =>
        Parse(ImageIo.Read(s, volumeOffset + 1024, 1024)) is not null;

    private static Geometry? Parse(byte[] sb)
    {
        if (U32(sb, 0) != Magic) return null;
        if (U32(sb, 16) != 12) return null; // log_blocksize: only 4 KiB blocks are read

        uint logBlocksPerSeg = U32(sb, 20);
        if (logBlocksPerSeg is < 3 or > 20) return null;
        int blocksPerSeg = 1 << (int)logBlocksPerSeg;

        long blockCount = (long)U64(sb, 36);
        long natSegmentCount = U32(sb, 60);
        long natBlkaddr = U32(sb, 84);
        long cpBlkaddr = U32(sb, 76);
        long sitBlkaddr = U32(sb, 80);
        long mainBlkaddr = U32(sb, 92);
        uint rootIno = U32(sb, 96);

        if (blockCount is <= 0 or > (1L << 40)) return null;
        if (natSegmentCount is <= 0 or > (1 << 20)) return null;
        if (natBlkaddr <= 0 || mainBlkaddr <= natBlkaddr || cpBlkaddr <= 0
            || mainBlkaddr > blockCount) return null;
        if (rootIno < 3) return null;

        // One NAT block covers 455 inodes; the logical population is half the NAT blocks.
        long natBlocksLogical = natSegmentCount * blocksPerSeg / 2;
        if (natBlocksLogical <= 0) return null;
        long maxNid = natBlocksLogical * NatEntriesPerBlock;

        return new Geometry(blockCount, blocksPerSeg, natBlkaddr, cpBlkaddr, sitBlkaddr,
            mainBlkaddr, natBlocksLogical, maxNid, rootIno, Utf16(sb, 124, 512));
    }

    public static F2fsVolume? Open(Stream s, long offset, long length, string? partitionName, ICollection<string> notes)
    {
        string name = VolumeFileSystemReader.Describe("F2FS", partitionName, offset);
        Geometry? g = Parse(ImageIo.Read(s, offset + 1024, 1024));
        if (g is null)
        {
            notes.Add($"An {name} has an unreadable superblock, so that volume was not read; its files were searched by their content only.");
            return null;
        }
        if (g.Label is null) { g = g with { Label = partitionName }; }

        var v = new F2fsVolume(s, offset, length, g);
        v.ReadCheckpoint(notes);
        if (length > 0 && g.BlockCount * BlockSize > length)
        {
            notes.Add($"The {v.VolumeName} is larger than the image "
                      + $"({g.BlockCount * (long)BlockSize:N0} vs {length:N0} bytes): the image is cut short, so data past its end cannot be read.");
        }
        return v;
    }

    /// <summary>
    /// Checks both checkpoint packs and keeps the NAT bitmap of the one with the higher version
    /// number. A pack whose first and last blocks disagree on the version is a half-written
    /// checkpoint. If neither pack is usable the volume can still be read through the current
    /// structures alone.
    /// </summary>
    private void ReadCheckpoint(ICollection<string> notes)
    {
        // (version, first-block bytes) of the best pack
        (ulong Version, byte[] Block)? best = null;
        foreach (long start in new[] { _g.CpBlkaddr, _g.CpBlkaddr + _g.BlocksPerSeg })
        {
            byte[] first = ReadBlock(start);
            ulong ver = U64(first, 0);              // checkpoint_ver
            int packBlocks = (int)U32(first, 136);     // cp_pack_total_block_count
            // A pack length of 0 or longer than a segment cannot be a real pack. It is skipped
            // before its last block is read.
            if (packBlocks < 1 || packBlocks > _g.BlocksPerSeg) continue;
            if (start + packBlocks > _g.BlockCount) continue;
            byte[] last = ReadBlock(start + packBlocks - 1L);
            // The first and last blocks of a pack carry the same version number when the pack was
            // written completely.
            if (U64(last, 0) != ver) continue;
            // A strictly higher version wins, so when both packs carry the same version the first
            // pack is kept.
            if (best is null || ver > best.Value.Version) { best = (ver, first); }
        }

        if (best is null)
        {
            notes.Add($"{VolumeName}: neither checkpoint is intact, so the newest changes may be missing; "
                      + "deleted inodes could not be recovered from the previous file-system state.");
            return;
        }

        byte[] cp = best.Value.Block;
        int sitBitmapBytes = (int)U32(cp, 156); // bitmap size for SIT
        int natBitmapBytes = (int)U32(cp, 160); // bitmap size for NAT
        uint flags = U32(cp, 132);
        // The bitmaps follow the fixed checkpoint header, the SIT one first.
        int headerSize = 192;
        // The flag 0x400 and an oversized SIT or NAT bitmap both mean the bitmap does not sit at
        // byte 192 + sitBitmapBytes. Reading it there would choose the wrong NAT half for every entry.
        if ((flags & 0x400) != 0 || sitBitmapBytes < 0 || natBitmapBytes <= 0
            || headerSize + sitBitmapBytes + natBitmapBytes > BlockSize)
        {
            notes.Add($"{VolumeName}: its checkpoint uses a NAT bitmap this version does not read, so "
                      + "deleted inodes were not recovered from the previous file-system state (deleted names still are).");
            return;
        }
        // The bitmap is copied out of the cached checkpoint block, so clearing the block cache
        // later does not take it away.
        _natBitmap = cp.AsSpan(headerSize + sitBitmapBytes, natBitmapBytes).ToArray();
        _altNatUsable = true;
    }

    private byte[] ReadBlock(long blkaddr)
    {
        // An address outside the volume reads back as a zeroed block rather than throwing. A zero
        // footer then fails every nid check, so such an address is rejected later instead of here.
        if (blkaddr < 0 || blkaddr >= _g.BlockCount) return new byte[BlockSize];
        if (_blocks.TryGetValue(blkaddr, out var b)) return b;
        // The cache is emptied whole once it passes 8,192 blocks, which keeps it near 32 MiB. A
        // block read again after a clear just comes from the stream again.
        if (_blocks.Count > 8_192) _blocks.Clear();
        return _blocks[blkaddr] = ImageIo.Read(_s, _base + blkaddr * BlockSize, BlockSize);
    }

    private bool ValidDataAddr(uint a) =>
        a is not NullAddr and not NewAddr and not CompressAddr
        && a >= _g.MainBlkaddr && a < _g.BlockCount;

    // The block of a NAT pair that holds the current entry, or, when current is false, the other
    // block of the pair, which holds the previous checkpoint's version of that entry.
    private long NatBlockAddr(long nid, bool current)
    {
        // Each NAT block number is doubled because the blocks come in pairs (current and
        // alternate). For example nid 1000 falls in NAT block 1000 / 455 = 2, whose pair starts 4
        // blocks in, before the segment adjustment.
        long natBlock = nid / NatEntriesPerBlock;
        long blkOff = natBlock << 1;
        long blockAddr = _g.NatBlkaddr + blkOff - (natBlock & (_g.BlocksPerSeg - 1));
        // A NAT block beyond the bitmap's length counts as an unset bit, so the first block of its
        // pair is taken as current.
        bool inBitmap = (natBlock >> 3) < _natBitmap.Length && (_natBitmap[(int)(natBlock >> 3)] & (0x80 >> (int)(natBlock & 7))) != 0;
        // A set bit means the second copy is current. Asking for the alternate flips the choice,
        // so the two calls for one nid always return different blocks.
        if (inBitmap == current) { blockAddr += _g.BlocksPerSeg; }
        return blockAddr;
    }

    private (uint Version, uint BlockAddress)? NatEntry(long nid, bool current)
    {
        // Nids below the root inode are reserved ones, and nids at or above MaxNid have no NAT
        // slot. Both give null rather than a read of an unrelated block.
        if (nid < _g.RootIno || nid >= _g.MaxNid) return null;
        if (!current && !_altNatUsable) return null;
        byte[] block = ReadBlock(NatBlockAddr(nid, current));
        // Byte 0 of the entry is its version, so the inode number at bytes 1 to 4 is skipped and
        // only the version and the block address are read.
        int o = (int)(nid % NatEntriesPerBlock) * NatEntrySize;
        uint version = U32(block, o + 1);
        uint addr = U32(block, o + 5);
        return (version, addr);
    }

    /// <summary>
    /// The inode a NAT entry points at, or null when the entry, its block, or the inode at that block
    /// is not there. The footer is checked because a garbage block address almost always reads back
    /// as zero and would otherwise be mistaken for an empty file.
    /// </summary>
    private byte[]? InodeBlock(long nid)
    {
        var e = NatEntry(nid, current: true);
        if (e is null || !ValidDataAddr(e.Value.BlockAddress)) return null;
        byte[] block = ReadBlock(e.Value.BlockAddress);
        // Both the footer nid and the footer ino must equal the nid. That holds only for an inode
        // block, not for a direct or indirect node block that owns the same address.
        if (U32(block, FooterNid) != (uint)nid || U32(block, FooterIno) != (uint)nid) return null;
        return block;
    }

    private static Inode Parse(uint nid, byte[] raw)
    {
        int mode = U16(raw, IMode);
        long size = (long)U64(raw, ISize);
        int links = (int)U32(raw, ILinks);
        int inline = raw[IInline];
        int advise = raw[IAdvise];
        uint pino = U32(raw, IPino);
        int nameLen = (int)U32(raw, INameLen);
        string? ownName = null;
        // A name length outside 1 to 255 leaves OwnName null. Orphans needs OwnName, so such an
        // inode cannot come out of the orphan scan.
        if (nameLen is > 0 and <= 255) { ownName = CleanName(raw, IName, nameLen); }
        return new Inode(nid, raw, mode, size, links, inline, advise, pino, ownName);
    }

    /// <summary>
    /// The address region of an inode block: starts at i_addr[] (after the extra attributes of a
    /// large inode), and ends at the first i_nid slot, less the space of inline xattrs.
    /// </summary>
    private static (int Start, int Count) AddrRegion(Inode i)
    {
        int extra = 0;
        if (i.Extra)
        {
            extra = U16(i.Raw, IAddrBase);
            // When the value is rejected the region falls back to a plain inode's layout, so a
            // damaged extra size never moves addresses past INidBase.
            if (extra is < 0 or > 512 || extra % 4 != 0) { extra = 0; } // a damaged value cannot move the region
        }
        int start = IAddrBase + extra;
        // The region always ends at the first i_nid slot. A larger extra area therefore shrinks
        // the slot count and does not shift the end.
        int slots = (INidBase - start) / 4;
        if ((i.Inline & 0x01) != 0) { slots -= InlineXattrAddrs; } // space reserved for inline xattrs
        return (start, Math.Max(0, slots));
    }

    /// <summary>
    /// This file's data blocks in order. A missing node block is padded with empty addresses so the
    /// blocks after it keep their positions, and a node block reached twice is not followed again.
    /// </summary>
    private List<uint> DataBlocks(Inode i, out string? damage)
    {
        damage = null;
        var result = new List<uint>();
        // The rounding gives a size of 1 byte one block and a size of 4097 bytes two blocks.
        long need = (i.Size + BlockSize - 1) / BlockSize;
        if (need > MaxBlocksPerFile)
        {
            need = MaxBlocksPerFile; // a damaged size cannot send the walk across the whole volume
            damage = "the file is too large to map in full; only its first part is listed";
        }

        (int start, int count) = AddrRegion(i);
        var visited = new HashSet<long>();
        // Direct addresses are taken first and stop at `need`, so a small file never reads its
        // node-block pointers.
        for (int k = 0; k < count && result.Count < need; k++) { result.Add(U32(i.Raw, start + k * 4)); }

        // two direct node blocks, two indirect ones, one double-indirect one
        int[] depth = [1, 1, 2, 2, 3];
        for (int k = 0; k < NidsPerInode && result.Count < need; k++)
        {
            uint nid = U32(i.Raw, INidBase + k * 4);
            if (nid != 0) { WalkNode(nid, depth[k], result, need, visited, ref damage); }
        }
        // Only padding can push the list past `need`, since every add loop checks `need`. Trimming
        // here keeps the list equal to the block count the size asks for.
        if (result.Count > need) { result.RemoveRange((int)need, result.Count - (int)need); }
        return result;
    }

    private void WalkNode(uint nid, int depth, List<uint> list, long need, HashSet<long> seen, ref string? damage)
    {
        if (list.Count >= need) return;
        var e = NatEntry(nid, current: true);
        if (e is null || !ValidDataAddr(e.Value.BlockAddress)) { e = NatEntry(nid, current: false) ?? e; }
        if (e is null || !ValidDataAddr(e.Value.BlockAddress))
        {
            damage ??= "a node block is missing";
            // keep positional alignment so the blocks after this node still fall on the right offsets
            Pad(list, Math.Min(need, list.Count + Span(depth)), depth);
            return;
        }
        // The set holds block addresses, not nids, so two nids that point at one node block are
        // also caught.
        if (!seen.Add(e.Value.BlockAddress))
        {
            damage ??= "a node block loops";
            return;
        }
        byte[] block = ReadBlock(e.Value.BlockAddress);
        if (depth == 1)
        {
            for (int k = 0; k < AddrsPerBlock && list.Count < need; k++) { list.Add(U32(block, k * 4)); }
            return;
        }
        for (int k = 0; k < AddrsPerBlock && list.Count < need; k++)
        {
            uint child = U32(block, k * 4);
            // A zero child slot in an indirect block is a hole covering Span(depth - 1) blocks,
            // which is 1018 for a depth-2 parent.
            if (child == 0) { Pad(list, Math.Min(need, list.Count + Span(depth - 1)), depth - 1); }
            else { WalkNode(child, depth - 1, list, need, seen, ref damage); }
        }
    }

    /// <summary>
    /// Span(1) is 1018, Span(2) is 1,036,324 and Span(3) is about 1.05 billion. The long cast keeps
    /// depth 3 from overflowing int.
    /// </summary>
    private static long Span(int depth) => depth == 1 ? AddrsPerBlock : AddrsPerBlock * (long)Span(depth - 1);

    private static void Pad(List<uint> list, long upTo, int depth)
    {
        while (list.Count < upTo) { list.Add(NullAddr); }
    }

    /// <summary>
    /// The ranges a block list refers to. A present file (<paramref name="live"/>) registers its
    /// blocks; a deleted file's block that a present file already registered is left out as gone and
    /// reported as shared.
    /// </summary>
    private (List<ByteRange> Ranges, long HoleBytes, bool Shared) Layout(List<uint> blocks, long size, bool live)
    {
        var ranges = new List<ByteRange>();
        long hole = 0;
        long remaining = size;
        bool shared = false;
        foreach (uint a in blocks)
        {
            // The last block contributes only what remains of the size. For a 5000-byte file the
            // blocks contribute 4096 and then 904 bytes.
            long len = Math.Min(BlockSize, remaining);
            if (len <= 0) { break; }
            // NullAddr, NewAddr, CompressAddr and out-of-area addresses still use up their share
            // of the size, so the blocks after them keep their offsets.
            if (!ValidDataAddr(a)) { hole += len; remaining -= len; continue; }

            // This relies on order: every live file is laid out in the walk before any deleted
            // one, so a deleted file sees the full live set.
            if (live) { _liveDataBlocks.Add(a); }
            else if (_liveDataBlocks.Contains(a)) { shared = true; hole += len; remaining -= len; continue; }

            long pos = _base + a * (long)BlockSize;
            // Neighbouring blocks merge only when the previous range ends exactly where this one
            // starts, so a file written in one run comes out as a single range.
            if (ranges.Count > 0 && ranges[^1].Offset + ranges[^1].Length == pos)
            {
                ranges[^1] = ranges[^1] with { Length = ranges[^1].Length + len };
            }
            else { ranges.Add(new ByteRange(pos, len)); }
            remaining -= len;
        }
        return (ranges, hole, shared);
    }

    /// <summary>An inline-data file's bytes are in its own block, right after the reserved address
    /// slot (after the extra-attribute words of a large inode block).</summary>
    private List<ByteRange> InlineRanges(Inode i, out string? problem)
    {
        problem = null;
        (int start, int count) = AddrRegion(i);
        // The first address slot is reserved, so inline bytes start 4 bytes in. For a plain inode
        // that is byte 364.
        int dataAt = start + InlineReservedSlots * 4;                         // first byte after the reserved slot
        // For a plain inode with inline xattrs this is (873 - 1) * 4 = 3488 bytes.
        long space = (count - InlineReservedSlots) * 4L;                  // bytes inline data may use
        // An empty inline file with no data flag yields no ranges, while a zero-size file with the
        // flag still yields an empty range.
        if ((i.Inline & DataExist) == 0 && i.Size == 0) return [];
        if (i.Size > space)
        {
            problem = "its inline content is shorter than its size";
            // The offset is relative to _currentInodeBlk, so ToEntry must set that field before
            // Content runs.
            return [new ByteRange(InodeByteOffset(dataAt), space)];
        }
        return [new ByteRange(InodeByteOffset(dataAt), i.Size)];
    }

    private long InodeByteOffset(int inodeOffset) => _base + _currentInodeBlk * BlockSize + inodeOffset;

    // set by ToEntry before each file's content is laid out: the block of the inode being read
    private long _currentInodeBlk;

    private List<Child> Children(Inode dir, out string? damage)
    {
        damage = null;
        var list = new List<Child>();
        if (dir.HasInlineDentry)
        {
            ParseInlineDentry(dir, list);
            return list;
        }
        foreach (uint a in DataBlocks(dir, out damage))
        {
            if (!ValidDataAddr(a)) continue;
            ParseDentryBlock(ReadBlock(a), list);
            // The check runs once per block, so a directory can end slightly over the cap, by at
            // most one block's 214 entries.
            if (list.Count > MaxEntriesPerDir) return list; // a damaged directory
        }
        return list;
    }

    private static void ParseDentryBlock(byte[] block, List<Child> list)
    {
        int bitmap = 0;
        int dentry = bitmap + DentryBitmapBytes + DentryReserved;
        int filename = dentry + NrDentryInBlock * DentrySize;
        Slots(block, bitmap, dentry, filename, NrDentryInBlock, list);
    }

    private static void ParseInlineDentry(Inode dir, List<Child> list)
    {
        // the address slots after the reserved one serve as the bitmap, the entries and the names
        (int start, int count) = AddrRegion(dir);
        int bitmap = start + InlineReservedSlots * 4;
        int bytes = (count - InlineReservedSlots) * 4;
        if (bytes <= 0) return;
        // This uses the same 153 as NrDentryInBlock, meaning 19 bytes times 8 plus one bitmap bit.
        // For 3488 inline bytes it gives 182 entries, a 23-byte bitmap and 7 reserved bytes.
        int nr = (int)((long)bytes * 8 / 153); // NR_INLINE_DENTRY
        if (nr <= 0) return;
        int bitmapBytes = (nr + 7) / 8;
        int reserved = bytes - (bitmapBytes + nr * (DentrySize + SlotLen));
        int dentry = bitmap + bitmapBytes + reserved;
        int filename = dentry + nr * DentrySize;
        // The last name slot must end inside the inline area. Otherwise names would be read from
        // the i_nid slots or the footer.
        if (filename + nr * SlotLen > bitmap + bytes) return; // inconsistent shifts, do not read past
        Slots(dir.Raw, bitmap, dentry, filename, nr, list);
    }

    private static void Slots(byte[] buf, int bitmap, int dentry, int filename, int nr, List<Child> list)
    {
        for (int k = 0; k < nr; k++)
        {
            // A clear bitmap bit marks a freed slot. Its entry bytes are still parsed, because a
            // deleted name keeps its inode number and name there until the slot is reused.
            bool free = (buf[bitmap + (k >> 3)] & (1 << (k & 7))) == 0;
            int d = dentry + k * DentrySize;
            uint ino = U32(buf, d + 4);
            int nameLen = U16(buf, d + 8);
            byte type = buf[d + 10];
            // A name of up to 8 bytes uses one slot, and 9 to 16 bytes use two. Long names span
            // consecutive 8-byte name slots.
            int slots = nameLen <= 0 ? 1 : (nameLen + SlotLen - 1) / SlotLen;
            // A zero ino, a length over 255, or a name that runs past the slot count or the buffer
            // means the slot holds no complete entry. Only this one slot is passed over.
            if (ino == 0 || nameLen <= 0 || nameLen > 255 || k + slots > nr
                || filename + (k + slots) * SlotLen > buf.Length)
            { continue; }
            string? name = CleanName(buf, filename + k * SlotLen, nameLen);
            if (name is null) { continue; }
            list.Add(new Child(name, ino, type, free));
            // Skipping the extra slots of a long name stops its continuation bytes from being read
            // as entries. A rejected slot advances by only one.
            k += slots - 1;
        }
    }

    public IEnumerable<VolumeFileEntry> Files(ICollection<string> notes, CancellationToken ct)
    {
        byte[]? rootBlock = InodeBlock(_g.RootIno);
        if (rootBlock is null)
        {
            notes.Add($"{VolumeName}: its root folder could not be read (the NAT or root inode is damaged); that volume was not listed.");
            yield break;
        }

        var c = new Counts();
        var pending = new Stack<DirWork>();
        pending.Push(new DirWork(Parse(_g.RootIno, rootBlock), "", 0));
        var seenDirs = new HashSet<uint> { _g.RootIno };
        var liveInodes = new HashSet<uint> { _g.RootIno };
        // Deleted names are the self-contained way to reach their inodes, but a folder only turns a
        // name back into a file while its slot is still free, so a slot that has since been re-used
        // silently names another file. The walk below is the ownership check: a name whose inode is
        // encountered via a live folder is dropped entirely, even when the inode as seen here was the
        // name's original owner (it may have been freed and re-used since, and the name is no longer
        // evidence about it).
        var deletedNames = new Dictionary<uint, (string Path, byte Type)>();

        var emitted = new List<VolumeFileEntry>();
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            DirWork job = pending.Pop();
            if (job.Inode.Encrypted) { c.EncryptedDirs++; continue; } // Android file-based encryption: scrambled names

            List<Child> children = Children(job.Inode, out string? brokenBlock);
            if (brokenBlock is not null) { c.DamagedDirs++; }
            foreach (Child ch in children)
            {
                if (ch.Name is "." or "..") continue;
                string path = job.Path + "/" + ch.Name;

                if (ch.Deleted)
                {
                    // Only the first deleted name seen for an inode is kept, so a second stale
                    // slot with the same ino does not replace the path.
                    if (ch.Ino >= _g.RootIno && ch.Ino < _g.MaxNid) { deletedNames.TryAdd(ch.Ino, (path, ch.Type)); }
                    continue;
                }

                byte[]? target = InodeBlock(ch.Ino);
                if (target is null) { c.BadRefs++; continue; }
                Inode ti = Parse(ch.Ino, target);
                if (ti.Type == ModeDir)
                {
                    if (ti.Encrypted) { c.EncryptedDirs++; continue; }
                    // seenDirs stops a directory reached twice, through a loop or a hard-linked
                    // folder, from being walked again. The depth cap bounds a deep chain.
                    if (job.Depth < MaxDirDepth && seenDirs.Add(ch.Ino)) { liveInodes.Add(ch.Ino); _dirPaths[ch.Ino] = path; pending.Push(new DirWork(ti, path, job.Depth + 1)); }
                }
                else if (ti.Type == ModeFile)
                {
                    if (ti.Encrypted) { c.EncryptedFiles++; continue; }
                    if (ti.Size is < 0 or > MaxFileBytes) { c.BadRefs++; continue; }
                    liveInodes.Add(ch.Ino);
                    emitted.Add(ToEntry(ti, path, deleted: false, c));
                }
            }
        }

        // Live entries are held back until the whole walk ends, so every live block is in
        // _liveDataBlocks before any deleted file is laid out.
        foreach (VolumeFileEntry e in emitted) { yield return e; }

        foreach ((uint ino, (string path, byte type)) in deletedNames)
        {
            ct.ThrowIfCancellationRequested();
            // An inode that any live folder reaches owns that number now. Its freed name is
            // dropped instead of showing the live file a second time as deleted.
            if (liveInodes.Contains(ino)) { continue; } // re-used: the live file owns this inode number now
            // A dentry type of 2 is a folder. The F2FS file-type code matches this value.
            if (type == 2) { continue; } // folders carry no file content
            // A deleted name whose inode is gone or is not a regular file still comes out as a
            // name-only entry.
            Inode? ti = ReadDeletedInode(ino);
            if (ti is null || ti.Type != ModeFile)
            {
                c.Deleted++;
                yield return NameOnly(path);
                continue;
            }
            c.Deleted++;
            yield return ToEntry(ti, path, deleted: true, c);
        }

        // Files whose folder link is gone but whose inode survives in the previous checkpoint's NAT.
        // The inode's own recorded name is used, placed by its recorded folder's inode number.
        if (_altNatUsable)
        {
            // Inodes already reached through a deleted name are excluded here, so one inode never
            // appears as both a named and an orphan entry.
            foreach (VolumeFileEntry e in Orphans(liveInodes, deletedNames.Keys.ToHashSet(), seenDirs, c, ct)) { yield return e; }
        }

        Report(notes, c);
    }

    /// <summary>The inode of a folder slot that names it. The current NAT entry is used when the inode
    /// still resolves, otherwise the alternate (previous) one.</summary>
    private Inode? ReadDeletedInode(long nid)
    {
        foreach (bool current in new[] { true, false })
        {
            var e = NatEntry(nid, current);
            if (e is null || !ValidDataAddr(e.Value.BlockAddress)) continue;
            byte[] block = ReadBlock(e.Value.BlockAddress);
            if (U32(block, FooterNid) != (uint)nid || U32(block, FooterIno) != (uint)nid) continue;
            Inode i = Parse((uint)nid, block);
            if (i.Type is ModeFile or ModeDir or ModeLink) return i;
        }
        return null;
    }

    /// <summary>
    /// A bounded scan of the NAT for inodes that no live folder references and no deleted name
    /// reached, and whose current entry is gone. Those exist only in the previous checkpoint's half
    /// of the NAT.
    /// </summary>
    private IEnumerable<VolumeFileEntry> Orphans(HashSet<uint> liveInodes, HashSet<uint> named,
        HashSet<uint> liveDirs, Counts c, CancellationToken ct)
    {
        long scan = Math.Min(_g.MaxNid, MaxNidScan);
        var paths = new Dictionary<uint, string>();
        for (long nid = _g.RootIno; nid < scan; nid++)
        {
            // Cancellation is checked once every 16,384 nids so the check does not cost more than
            // the scan.
            if ((nid & 0x3FFF) == 0) { ct.ThrowIfCancellationRequested(); }
            if (liveInodes.Contains((uint)nid) || named.Contains((uint)nid)) continue;
            var curr = NatEntry(nid, current: true);
            // A current entry that still resolves belongs to a live inode even if no walked folder
            // named it. This covers an encrypted folder's children.
            if (curr is not null && ValidDataAddr(curr.Value.BlockAddress)) continue; // still a live inode
            Inode? ti = ReadDeletedInode(nid);
            // Without its own recorded name an orphan has no path, so it is skipped rather than
            // emitted with a blank name. A size of zero has no content to offer.
            if (ti is null || ti.Type != ModeFile || ti.OwnName is null || ti.Size is <= 0 or > MaxFileBytes) continue;
            string path = ParentPath(ti.Pino, liveDirs, paths);
            c.Deleted++;
            yield return ToEntry(ti, path + "/" + ti.OwnName, deleted: true, c);
        }
    }

    private string ParentPath(uint pino, HashSet<uint> liveDirs, Dictionary<uint, string> cache)
    {
        if (pino == _g.RootIno) return "";          // volume root
        // Nothing adds to the cache in the code shown, so every call falls through to the
        // walked-folder path lookup.
        if (cache.TryGetValue(pino, out string? known)) return known;
        if (liveDirs.Contains(pino) && _dirPaths.TryGetValue(pino, out string? dirPath)) return dirPath;
        // A recorded parent that is not a live folder has no known path; mark the file as orphaned
        // rather than pretending it still lived where it did.
        return liveDirs.Contains(pino) ? "" : "/(deleted folder)";
    }

    private VolumeFileEntry NameOnly(string path)
    {
        return new VolumeFileEntry
        {
            Volume = VolumeName, Path = path, IsDeleted = true, SizeBytes = 0,
            State = VolumeFileState.OnlyNameLeft, Extents = [],
            Note = "only the deleted name survived in the folder; its file record was already freed, so its size and content location are gone"
        };
    }

    private VolumeFileEntry ToEntry(Inode i, string path, bool deleted, Counts c)
    {
        var curr = NatEntry(i.Nid, current: true);
        // The alternate entry is only consulted when the current one no longer resolves. A live
        // file's inode block always comes from the current NAT.
        var alt = curr is null || !ValidDataAddr(curr.Value.BlockAddress) ? NatEntry(i.Nid, current: false) : null;
        _currentInodeBlk = curr is not null && ValidDataAddr(curr.Value.BlockAddress)
            ? curr.Value.BlockAddress : (alt?.BlockAddress ?? 0);

        (List<ByteRange> ranges, VolumeFileState state, string? note) = Content(i, deleted);
        return new VolumeFileEntry
        {
            Volume = VolumeName, Path = path, IsDeleted = deleted,
            SizeBytes = i.Size, Created = null, Modified = Time(i, IMtime), Accessed = Time(i, IAtime), TimesWithoutZone = false,
            State = state, Extents = ranges, Note = note
        };
    }

    private (List<ByteRange> Ranges, VolumeFileState State, string? Note) Content(Inode i, bool deleted)
    {
        if (i.HasInlineData)
        {
            List<ByteRange> inline = InlineRanges(i, out string? problem);
            return (inline, deleted ? VolumeFileState.Recoverable : VolumeFileState.Intact, problem);
        }
        // A deleted empty file has nothing to recover, so it is reported as name-only instead of
        // recoverable.
        if (i.Size == 0) return ([], deleted ? VolumeFileState.OnlyNameLeft : VolumeFileState.Intact, null);

        List<uint> blocks = DataBlocks(i, out string? mapDamage);
        (List<ByteRange> ranges, long holes, bool shared) = Layout(blocks, i.Size, live: !deleted);

        var notes = new List<string>();
        if (mapDamage is not null) { notes.Add($"its block list is damaged ({mapDamage})"); }
        // Holes are noted only for live files. For deleted files they are folded into the recovery
        // note below.
        if (holes > 0 && !deleted)
        {
            notes.Add($"it is a sparse file: {holes:N0} byte(s) are holes that were never written (read as zeros) and are left out of the listed content");
        }

        if (!deleted) return (ranges, VolumeFileState.Intact, notes.Count == 0 ? null : string.Join("; ", notes));
        // A shared result goes first, so even an otherwise whole map is reported as partly
        // overwritten once one block is claimed by a live file.
        if (shared)
        {
            return (ranges, VolumeFileState.Overwritten,
                ranges.Count == 0
                    ? "every data block it used now belongs to another file, so its content is gone"
                    : "some of its data blocks now belong to another file, so that part of the content is gone; the rest is offered"
                      + (mapDamage is null ? "" : "; " + mapDamage));
        }
        if (ranges.Count == 0) { return ([], VolumeFileState.OnlyNameLeft, "its data block list is gone, so where its content was is no longer known"); }

        return (ranges, VolumeFileState.Recoverable,
            "its data block list survived in the previous file-system state and no listed block is used by a current file; "
            + "F2FS cannot prove a freed block was not reused by a since-deleted file, so verify the content"
            + (holes > 0 ? $"; {holes:N0} byte(s) were holes" : ""));
    }

    /// <summary>
    /// Only the whole-second part of an inode timestamp is used. Zero and absurd values are reported
    /// as "no time" rather than surfaced as 1970.
    /// </summary>
    private static DateTimeOffset? Time(Inode i, int field)
    {
        long sec = (long)U64(i.Raw, field);
        // Zero, negative values read through the ulong cast, and values past 15 billion seconds
        // all give null. That rejects both an unset field and a field read from damaged bytes.
        return sec > 0 && sec <= 15_000_000_000 ? DateTimeOffset.FromUnixTimeSeconds(sec) : null;
    }

    private void Report(ICollection<string> notes, Counts c)
    {
        notes.Add($"{VolumeName}: read as F2FS (Android userdata). Present files are listed with their names and folders; "
                  + "deleted files are recovered from freed directory slots and the previous file-system state where those traces survive.");
        if (c.EncryptedDirs + c.EncryptedFiles > 0)
        {
            notes.Add($"{VolumeName}: {c.EncryptedDirs:N0} folder(s) and {c.EncryptedFiles:N0} file(s) use Android file-based "
                      + "encryption — scrambled names and contents that need the phone's keys — so they were not listed; a forensic tool that decrypted the image already turned these into plain names.");
        }
        if (c.Deleted > 0)
        {
            notes.Add($"{VolumeName}: {c.Deleted:N0} deleted item(s) were recovered. A deleted file's content is only intact while its freed blocks have not been reused; check each one.");
        }
        if (c.BadRefs > 0)
        {
            notes.Add($"{VolumeName}: {c.BadRefs:N0} folder entr(y/ies) point at inodes that could not be read and were skipped.");
        }
        if (c.DamagedDirs > 0)
        {
            notes.Add($"{VolumeName}: {c.DamagedDirs:N0} folder(s) have a damaged block list; some files may be missing from the list.");
        }
    }

    private sealed record DirWork(Inode Inode, string Path, int Depth);

    private sealed class Counts
    {
        public int EncryptedDirs, EncryptedFiles, BadRefs, DamagedDirs, BigDirs, Deleted;
    }

    /// <summary>A dentry name: UTF-8, no path separators, no embedded NULs or control characters. A
    /// non-UTF-8 or slashed slot is taken to be scribble and skipped rather than shown.</summary>
    private static string? CleanName(byte[] buf, int at, int length)
    {
        if (at < 0 || length <= 0 || at + length > buf.Length) return null;
        string name;
        // The throwing decoder turns invalid UTF-8 into an exception and so into null, rather than
        // into replacement characters.
        try { name = new UTF8Encoding(false, true).GetString(buf, at, length); }
        catch (DecoderFallbackException) { return null; }
        if (name.Length == 0 || name.Contains('/') || name.Contains('\0')) return null;
        // "." and ".." are let through so that Files can skip them by name. They never become path
        // components.
        if (name is "." or "..") return name;                  // structural parent links
        if (name.Any(ch => ch < ' ')) return null;
        return name;
    }

    /// <summary>The UTF-16LE label, trimmed at the first NUL and stripped of padding.</summary>
    private static string? Utf16(byte[] buf, int at, int maxBytes)
    {
        int end = at;
        // The scan moves in 2-byte code units and stops at the first 00 00 pair, the end of
        // maxBytes or the end of the buffer, whichever comes first.
        while (end + 1 < at + maxBytes && end + 1 < buf.Length && !(buf[end] == 0 && buf[end + 1] == 0))
        {
            end += 2;
        }
        string s = Encoding.Unicode.GetString(buf, at, end - at).Trim();
        // A label with control characters is treated as damage and gives null. Open then falls
        // back to the partition name.
        return s.Length == 0 || s.Any(char.IsControl) ? null : s;
    }

    private static uint U32(byte[] b, int at) =>
        at + 4 > b.Length ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));

    private static int U16(byte[] b, int at) =>
        at + 2 > b.Length ? 0 : BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));

    private static ulong U64(byte[] b, int at) =>
        at + 8 > b.Length ? 0 : BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at));
}
