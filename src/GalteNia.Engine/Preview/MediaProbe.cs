using System.Buffers.Binary;
using System.Globalization;

namespace GalteNia.Engine.Preview;

/// <summary>
/// Reads the facts a media preview shows - length, picture size, sound format - from the file's
/// own headers, without decoding it: the ISO media family (mp4, m4a, mov, 3gp) through its movie
/// and track headers, and WAV through its format and data chunks. Anything else gives null.
/// </summary>
public static class MediaProbe
{
    /// <summary>What was found; a fact the header did not give stays null.</summary>
    public sealed record Facts(TimeSpan? Duration, int? Width, int? Height, int? SampleRate, int? Channels)
    {
        /// <summary>For example "1:23 · 1920×1080" or "0:05 · 44.1 kHz · 2 ch".</summary>
        public string Summary()
        {
            var parts = new List<string>();
            // Under an hour the length reads m:ss, otherwise h:mm:ss. 83 s reads "1:23".
            if (Duration is { } d) parts.Add(d.TotalHours >= 1 ? d.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : d.ToString(@"m\:ss", CultureInfo.InvariantCulture));
            if (Width is > 0 && Height is > 0) parts.Add($"{Width}×{Height}");
            // 44100 reads "44.1 kHz" and 48000 reads "48 kHz", with the user's decimal separator.
            if (SampleRate is > 0) parts.Add((SampleRate.Value / 1000.0).ToString("0.#", CultureInfo.CurrentCulture) + " kHz");
            if (Channels is > 0) parts.Add($"{Channels} ch");
            return string.Join(" · ", parts);
        }
    }

    public static Facts? Read(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var head = new byte[12];
            if (f.Read(head, 0, 12) < 12) return null;
            f.Position = 0;
            if (head.AsSpan(0, 4).SequenceEqual("RIFF"u8) && head.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return Wave(f);
            // An ISO file's first box names itself "ftyp" at offset 4.
            if (head.AsSpan(4, 4).SequenceEqual("ftyp"u8)) return Iso(f);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static Facts? Wave(Stream f)
    {
        // Chunks start after the 12-byte RIFF header.
        f.Position = 12;
        int? rate = null, channels = null;
        uint byteRate = 0;
        var h = new byte[8];
        while (f.Read(h, 0, 8) == 8)
        {
            // Each chunk is a 4-byte id and a little-endian size that excludes the 8-byte header.
            var size = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(4));
            if (h.AsSpan(0, 4).SequenceEqual("fmt "u8) && size >= 16)
            {
                var fmt = new byte[16];
                if (f.Read(fmt, 0, 16) < 16) break;
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(4));
                byteRate = BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(8));
                // This skips any format bytes past the first 16, plus the pad byte that follows an
                // odd-sized chunk.
                f.Position += size - 16 + (size & 1);
            }
            else if (h.AsSpan(0, 4).SequenceEqual("data"u8))
            {
                // The length is data bytes over bytes per second: 882000 bytes at 176400 B/s is 5
                // s. Without a format chunk before the data, there is no duration.
                TimeSpan? d = byteRate > 0 ? TimeSpan.FromSeconds((double)size / byteRate) : null;
                return new Facts(d, null, null, rate, channels);
            }
            else f.Position += size + (size & 1);
        }
        // Without a data chunk only the format is reported, and without a format chunk nothing is.
        return rate is null ? null : new Facts(null, null, null, rate, channels);
    }

    private static Facts? Iso(Stream f)
    {
        TimeSpan? duration = null;
        int? width = null, height = null;
        // Only the container boxes on the way to mvhd and tkhd are entered.
        void Walk(long start, long end, int depth)
        {
            var h = new byte[16];
            var at = start;
            // The depth limit stops nesting at eight levels.
            while (at + 8 <= end && depth < 8)
            {
                f.Position = at;
                if (f.Read(h, 0, 8) < 8) return;
                // Box sizes are big-endian and include the header. A size of 1 means a 64-bit size
                // follows, and 0 means the box runs to the end of its parent.
                long size = BinaryPrimitives.ReadUInt32BigEndian(h);
                var type = System.Text.Encoding.ASCII.GetString(h, 4, 4);
                var body = at + 8;
                if (size == 1)
                {
                    if (f.Read(h, 8, 8) < 8) return;
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8));
                    body = at + 16;
                }
                else if (size == 0) size = end - at;
                // A size too small, or one that runs past the parent, ends the walk of this level
                // and drops its remaining boxes.
                if (size < 8 || at + size > end) return;
                switch (type)
                {
                    case "moov" or "trak":
                        Walk(body, at + size, depth + 1);
                        break;
                    case "mvhd":
                        // The timescale and duration sit at 12 and 16 in a version 0 body, and at
                        // 20 and 24 in version 1. 83000 units at scale 1000 is 83 s.
                        var mv = ReadBody(body, Math.Min(size - (body - at), 32));
                        if (mv.Length >= 20)
                        {
                            var v1 = mv[0] == 1;
                            var scale = BinaryPrimitives.ReadUInt32BigEndian(mv.AsSpan(v1 ? 20 : 12));
                            var units = v1 && mv.Length >= 32 ? BinaryPrimitives.ReadUInt64BigEndian(mv.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(mv.AsSpan(16));
                            if (scale > 0) duration = TimeSpan.FromSeconds((double)units / scale);
                        }
                        break;
                    case "tkhd":
                        var tk = ReadBody(body, Math.Min(size - (body - at), 96));
                        // Width and height are 16.16 fixed point at 76 (version 0) or 88 (version
                        // 1). 0x07800000 >> 16 is 1920.
                        var off = tk.Length > 0 && tk[0] == 1 ? 88 : 76;
                        // Only the first track with a non-zero size sets them.
                        if (tk.Length >= off + 8 && width is null)
                        {
                            var w = (int)(BinaryPrimitives.ReadUInt32BigEndian(tk.AsSpan(off)) >> 16);
                            var hgt = (int)(BinaryPrimitives.ReadUInt32BigEndian(tk.AsSpan(off + 4)) >> 16);
                            if (w > 0 && hgt > 0) { width = w; height = hgt; }
                        }
                        break;
                }
                at += size;
            }
        }
        byte[] ReadBody(long at, long n)
        {
            f.Position = at;
            var b = new byte[Math.Max(0, n)];
            // This returns only the bytes actually read, so a short file gives a short body.
            return b[..f.Read(b, 0, b.Length)];
        }
        Walk(0, f.Length, 0);
        return duration is null && width is null ? null : new Facts(duration, width, height, null, null);
    }
}
