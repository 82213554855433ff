using GalteNia.Core.Recovery;

namespace GalteNia.Engine.Carving;

public static partial class IntegrityValidator
{
    // ---------------------------------------------------------------- JPEG

    /// <summary>Walks the marker segments from SOI, through each scan's entropy-coded data (stuffed 0xFF00
    /// bytes and restart markers are part of it), to EOI.</summary>
    private static IntegrityScore ValidateJpeg(Stream fs, long len)
    {
        fs.Position = 0;
        var s = new BufferedStream(fs, 64 * 1024);
        if (len < 4 || s.ReadByte() != 0xFF || s.ReadByte() != 0xD8)
            return IntegrityScore.Corrupt("no SOI marker");
        int segments = 0;
        long pos = 2;
        while (pos + 2 <= len)
        {
            s.Position = pos;
            if (s.ReadByte() != 0xFF)
                return IntegrityScore.Partial(0.35, $"marker chain broken after {segments} segments (likely fragmented)");
            int marker;
            // Any number of 0xFF fill bytes may come before a marker code.
            while ((marker = s.ReadByte()) == 0xFF) { }
            if (marker < 0) break;
            if (marker == 0xD9) return IntegrityScore.Good(0.85, $"SOI to EOI, {segments} segments");
            // RSTn and TEM stand alone with no length field.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01) { pos = s.Position; continue; }
            int hi = s.ReadByte(), lo = s.ReadByte();
            if (lo < 0) break;
            long segmentEnd = s.Position + (hi << 8 | lo);
            if ((hi << 8 | lo) < 2 || segmentEnd - 2 > len)
                return IntegrityScore.Partial(0.4, $"segment 0x{marker:X2} runs past end (truncated)");
            segments++;
            pos = segmentEnd - 2;
            if (marker != 0xDA) continue;
            // After SOS comes entropy-coded data up to the next marker that is not a stuffed byte or RSTn.
            s.Position = pos;
            int b, prev = 0;
            while ((b = s.ReadByte()) >= 0)
            {
                if (prev == 0xFF && b != 0x00 && b != 0xFF && b is < 0xD0 or > 0xD7) break;
                prev = b;
            }
            if (b < 0) break;
            pos = s.Position - 2;
        }
        return IntegrityScore.Partial(0.45, $"EOI missing after {segments} segments (truncated)");
    }
}
