namespace GalteNia.Engine.FileSystems;

internal sealed partial class Ext4Volume
{
    /// <summary>Reads every group descriptor (32 bytes, or the superblock's size with 64bit on) into the
    /// per-group block bitmap, inode table, flags and never-used inode count. The table follows the
    /// superblock's block; with meta_bg, past FirstMetaBg blocks of it, each descriptor block sits at the
    /// start of the first group of its meta group, after that group's superblock backup.</summary>
    private bool ReadDescriptors(ICollection<string> notes)
    {
        var groups = (int)_g.Groups;
        _blockBitmap = new long[groups];
        _inodeTable = new long[groups];
        _bgFlags = new ushort[groups];
        _itableUnused = new int[groups];
        var perBlock = Bs / _g.DescSize;
        var metaBg = (_g.Incompat & IncompatMetaBg) != 0;
        var is64 = (_g.Incompat & Incompat64Bit) != 0 && _g.DescSize >= 64;
        byte[]? block = null;
        long blockIndex = -1;
        for (var group = 0; group < groups; group++)
        {
            long index = group / perBlock;
            if (index != blockIndex)
            {
                long at;
                if (!metaBg || index < _g.FirstMetaBg)
                    at = _g.FirstDataBlock + 1 + index;
                else
                {
                    var first = index * perBlock;
                    at = _g.FirstDataBlock + first * _g.BlocksPerGroup + (HasSuperBackup(first) ? 1 : 0);
                }
                block = CachedRead(Block(at), Bs);
                blockIndex = index;
            }
            var d = block.AsSpan((int)(group % perBlock * _g.DescSize), _g.DescSize);
            _blockBitmap[group] = LeU32(d, 0x00) | (is64 ? (long)LeU32(d, 0x20) << 32 : 0);
            _inodeTable[group] = LeU32(d, 0x08) | (is64 ? (long)LeU32(d, 0x28) << 32 : 0);
            _bgFlags[group] = (ushort)LeU16(d, 0x12);
            _itableUnused[group] = LeU16(d, 0x1C) | (is64 ? LeU16(d, 0x32) << 16 : 0);
        }
        // The root folder's inode lives in group 0; without its inode table nothing can be listed.
        if (groups == 0 || !ValidBlock(_inodeTable[0]))
        {
            notes.Add($"The {VolumeName} has unreadable group descriptors (no inode table for group 0); that volume was not read.");
            return false;
        }
        return true;
    }
}
