using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Engine.Dumps;
using GalteNia.Engine.Util;

namespace GalteNia.Engine.Carving;

/// <summary>
/// Signature carving: finds file headers anywhere in a raw stream, works out each file's length
/// the way its format records it (<see cref="FooterStrategy"/>), writes it out and checks it with
/// <see cref="IntegrityValidator"/>. A carved file is stepped over as a whole, so pictures embedded
/// in it are not listed again on their own.
/// </summary>
public sealed class FileCarver : IFileCarver
{
    private const int Block = 1 << 20;
    // Enough bytes past a header's first byte to see its magic and the form or brand after it.
    private const int Overlap = 32;

    private sealed record Signature(string Id, byte[] Magic, int MagicOffset, FooterStrategy Strategy, byte[]? Footer = null);

    private static readonly Signature[] Signatures =
    [
        new("jpeg", [0xFF, 0xD8, 0xFF], 0, FooterStrategy.Segments),
        new("png", [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A], 0, FooterStrategy.Chunks),
        // A GIF's 00 3B trailer also turns up inside its image data, so its blocks are walked instead.
        new("gif", "GIF8"u8.ToArray(), 0, FooterStrategy.Segments),
        new("pdf", "%PDF-"u8.ToArray(), 0, FooterStrategy.Footer, "%%EOF"u8.ToArray()),
        new("zip", "PK\x03\x04"u8.ToArray(), 0, FooterStrategy.Footer, "PK\x05\x06"u8.ToArray()),
        new("vcf", "BEGIN:VCARD"u8.ToArray(), 0, FooterStrategy.Footer, "END:VCARD"u8.ToArray()),
        new("ics", "BEGIN:VCALENDAR"u8.ToArray(), 0, FooterStrategy.Footer, "END:VCALENDAR"u8.ToArray()),
        // The ISO-BMFF family (mp4, mov, 3gp, heic, avif, m4a) is told apart by the ftyp brand.
        new("mp4", "ftyp"u8.ToArray(), 4, FooterStrategy.BoxLength),
        // RIFF: webp or wav by the form after the size field.
        new("riff", "RIFF"u8.ToArray(), 0, FooterStrategy.HeaderLength),
        new("sqlite", "SQLite format 3\0"u8.ToArray(), 0, FooterStrategy.Pages),
        new("ogg", "OggS"u8.ToArray(), 0, FooterStrategy.Pages),
    ];

    private static readonly SearchValues<byte> FirstBytes = SearchValues.Create(Signatures.Select(s => s.Magic[0]).Distinct().ToArray());

    // Top-level ISO-BMFF boxes; a box of any other type ends the file.
    private static readonly HashSet<string> TopLevelBoxes =
        ["ftyp", "moov", "mdat", "free", "skip", "wide", "meta", "uuid", "moof", "mfra", "sidx", "styp", "pdin", "iinf", "idat"];

    public IReadOnlyCollection<string> SupportedTypes { get; } =
        ["jpeg", "png", "gif", "pdf", "zip", "vcf", "ics", "mp4", "mov", "3gp", "heic", "avif", "m4a", "webp", "wav", "sqlite", "ogg"];

    public async IAsyncEnumerable<CarvedFile> CarveAsync(Stream source, string outputDirectory, CarveOptions options,
        IProgress<long>? bytesScanned = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        Directory.CreateDirectory(outputDirectory);
        long length = source.Length;
        long pos = options.StartOffset;
        var window = new Window();
        while (await FindHeaderAsync(source, window, pos, length, options.TypeFilter, bytesScanned, ct).ConfigureAwait(false) is { } hit)
        {
            ct.ThrowIfCancellationRequested();
            var (start, type, strategy) = hit;
            long available = Math.Min(options.MaxFileBytes, length - start);
            // RangeStream closes the stream it reads from when disposed, so these views are not.
            var view = new RangeStream(source, start, available);
            long? size = Measure(view, available, type, strategy, out bool scanStarted);

            // A JPEG cut off inside its image data ends where the next file starts.
            bool repair = size is null && type == "jpeg" && scanStarted && options.RepairTruncated;
            if (repair)
                size = (await FindHeaderAsync(source, window, start + 3, start + available, null, null, ct).ConfigureAwait(false))?.Start - start
                       ?? available;
            if (size is not > 0)
            {
                pos = start + 1;
                continue;
            }

            string output = Path.Combine(outputDirectory, $"carved_{start:X12}.{(type == "jpeg" ? "jpg" : type)}");
            await using (var file = File.Create(output))
                await new RangeStream(source, start, size.Value).CopyToAsync(file, ct).ConfigureAwait(false);

            var integrity = options.ValidateStructure ? IntegrityValidator.Validate(output, type) : IntegrityScore.Partial();
            if (integrity.Level == IntegrityLevel.Corrupt)
            {
                File.Delete(output);
                pos = start + 1;
                continue;
            }

            string? repaired = null;
            if (repair)
            {
                // The copy gets the end-of-image marker the carve lacks, so a viewer decodes what is there.
                repaired = Path.ChangeExtension(output, ".repaired.jpg");
                File.Copy(output, repaired, overwrite: true);
                await using var w = new FileStream(repaired, FileMode.Append);
                w.Write([0xFF, 0xD9]);
            }

            yield return new CarvedFile
            {
                OutputPath = output,
                Type = type,
                Offset = start,
                SizeBytes = size.Value,
                Sha256 = options.ComputeHash ? await Hashing.Sha256FileAsync(output, ct).ConfigureAwait(false) : null,
                Integrity = integrity,
                RepairedPath = repaired,
                RepairNote = repair ? "No end-of-image marker: the carve ends at the next file header; the repaired copy has the marker added." : null,
            };
            pos = start + size.Value;
        }
        bytesScanned?.Report(length);
    }

    /// <summary>The block of the source last read, kept so the search after a find does not read it again.</summary>
    private sealed class Window
    {
        public readonly byte[] Buffer = new byte[Block + Overlap];
        public long Start = -1;
        public int Count;
    }

    /// <summary>
    /// The first header that starts at or after <paramref name="from"/> and before
    /// <paramref name="limit"/>, with its type and length rule; null when there is none.
    /// </summary>
    private static async Task<(long Start, string Type, FooterStrategy Strategy)?> FindHeaderAsync(Stream s, Window w, long from,
        long limit, ISet<string>? filter, IProgress<long>? progress, CancellationToken ct)
    {
        // Blocks are aligned, so a search that starts inside the block just searched reuses it.
        for (long blockStart = from - from % Block; blockStart < limit; blockStart += Block)
        {
            ct.ThrowIfCancellationRequested();
            if (w.Start != blockStart)
            {
                s.Position = blockStart;
                w.Count = await s.ReadAtLeastAsync(w.Buffer, w.Buffer.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
                w.Start = blockStart;
            }
            byte[] buf = w.Buffer;
            int n = w.Count;
            int scan = Math.Min(n, Block);
            for (int j = (int)Math.Max(0, from - blockStart); j < scan; j++)
            {
                int k = buf.AsSpan(j, scan - j).IndexOfAny(FirstBytes);
                if (k < 0) break;
                j += k;
                foreach (var sig in Signatures)
                {
                    long start = blockStart + j - sig.MagicOffset;
                    if (start < from || !buf.AsSpan(j, n - j).StartsWith(sig.Magic)) continue;
                    if (start >= limit) return null;
                    string? type = Identify(sig, buf.AsSpan(j, n - j));
                    if (type is not null && (filter is null || filter.Contains(type))) return (start, type, sig.Strategy);
                }
            }
            progress?.Report(blockStart + scan);
        }
        return null;
    }

    /// <summary>The type a matched magic stands for, from the brand or form after it; null when it is none carved.</summary>
    private static string? Identify(Signature sig, ReadOnlySpan<byte> at)
    {
        if (sig.Id == "mp4")
        {
            if (at.Length < 8) return null;
            string brand = Encoding.ASCII.GetString(at.Slice(4, 4));
            return brand switch
            {
                "qt  " => "mov",
                "heic" or "heix" or "mif1" or "msf1" or "hevc" => "heic",
                "avif" or "avis" => "avif",
                "M4A " => "m4a",
                _ when brand.StartsWith("3g", StringComparison.Ordinal) => "3gp",
                _ when brand.All(c => c is >= ' ' and <= '~') => "mp4",
                _ => null,
            };
        }
        if (sig.Id == "riff")
        {
            if (at.Length < 12) return null;
            return Encoding.ASCII.GetString(at.Slice(8, 4)) switch { "WEBP" => "webp", "WAVE" => "wav", _ => null };
        }
        return sig.Id;
    }

    /// <summary>The file's length by its format's rule, or null when no end is found within the view.</summary>
    private static long? Measure(Stream view, long available, string type, FooterStrategy strategy, out bool scanStarted)
    {
        scanStarted = false;
        Span<byte> h = stackalloc byte[32];
        view.Position = 0;
        int got = view.ReadAtLeast(h, h.Length, throwOnEndOfStream: false);
        h = h[..got];
        switch (strategy)
        {
            case FooterStrategy.Segments:
                return type == "gif" ? GifEnd(view) : JpegEnd(view, out scanStarted);
            case FooterStrategy.Chunks:
                var png = IntegrityValidator.PngWalk(view, available);
                return png.SawIend ? png.LastGoodEnd : null;
            case FooterStrategy.Footer:
                var sig = Signatures.First(x => x.Id == type);
                long? at = Find(view, sig.Magic.Length, sig.Footer!);
                if (at is null) return null;
                long end = at.Value + sig.Footer!.Length;
                if (type != "zip")
                {
                    // The line break that ends the footer line belongs to the file.
                    view.Position = end;
                    int eol = view.ReadByte();
                    return eol == '\r' && view.ReadByte() == '\n' ? end + 2 : eol is '\r' or '\n' ? end + 1 : end;
                }
                // The end-of-central-directory record: 18 more bytes, the last two the comment's length.
                Span<byte> eocd = stackalloc byte[18];
                view.Position = end;
                if (view.ReadAtLeast(eocd, 18, throwOnEndOfStream: false) < 18) return null;
                end += 18 + BinaryPrimitives.ReadUInt16LittleEndian(eocd[16..]);
                return end <= available ? end : null;
            case FooterStrategy.HeaderLength:
                // The RIFF size counts everything after the 8-byte "RIFF" + size prefix.
                long riff = BinaryPrimitives.ReadUInt32LittleEndian(h[4..]) + 8L;
                return riff <= available ? riff : null;
            case FooterStrategy.BoxLength:
                return BoxesEnd(view, available);
            case FooterStrategy.Pages when type == "sqlite":
                if (h.Length < 32) return null;
                int pageSize = BinaryPrimitives.ReadUInt16BigEndian(h[16..]);
                if (pageSize == 1) pageSize = 65536;
                long pages = BinaryPrimitives.ReadUInt32BigEndian(h[28..]);
                long total = pageSize * pages;
                return total > 0 && total <= available ? total : null;
            case FooterStrategy.Pages:
                return OggEnd(view, available);
            default:
                return null;
        }
    }

    /// <summary>Where <paramref name="needle"/> starts at or after <paramref name="from"/>; null when it is not in the view.</summary>
    private static long? Find(Stream view, long from, byte[] needle)
    {
        byte[] buf = new byte[Block + needle.Length];
        for (long p = from; p < view.Length; p += Block)
        {
            view.Position = p;
            int n = view.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
            int i = buf.AsSpan(0, n).IndexOf(needle);
            if (i >= 0) return p + i;
        }
        return null;
    }

    /// <summary>
    /// Walks a JPEG's marker segments and each scan's entropy-coded data to the end-of-image
    /// marker and returns the length through it; null when the file stops or breaks before one.
    /// </summary>
    private static long? JpegEnd(Stream view, out bool scanStarted)
    {
        scanStarted = false;
        var s = new BufferedStream(view, 1 << 16);
        s.Position = 2;
        while (true)
        {
            if (s.ReadByte() != 0xFF) return null;
            int m;
            while ((m = s.ReadByte()) == 0xFF) { }
            if (m == 0xD9) return s.Position;
            // A second start-of-image: this file was cut off where another begins.
            if (m is < 0 or 0xD8) return null;
            if (m is >= 0xD0 and <= 0xD7 or 0x01) continue;
            int hi = s.ReadByte(), lo = s.ReadByte();
            if (lo < 0 || (hi << 8 | lo) < 2) return null;
            s.Position += (hi << 8 | lo) - 2;
            if (m != 0xDA) continue;
            scanStarted = true;
            // Entropy-coded data runs to the next marker that is neither a stuffed 0xFF00 nor a restart.
            int b, prev = 0;
            while ((b = s.ReadByte()) >= 0)
            {
                if (prev == 0xFF && b != 0x00 && b != 0xFF && b is < 0xD0 or > 0xD7) break;
                prev = b;
            }
            if (b < 0) return null;
            s.Position -= 2;
        }
    }

    /// <summary>Walks a GIF's blocks (extensions and images, each ending in a run of sub-blocks) to its trailer.</summary>
    private static long? GifEnd(Stream view)
    {
        var s = new BufferedStream(view, 1 << 16);
        s.Position = 10;
        int flags = s.ReadByte();
        // The logical screen descriptor, then the global colour table when its flag is set.
        s.Position = 13 + ((flags & 0x80) != 0 ? 3 << ((flags & 7) + 1) : 0);
        while (true)
        {
            switch (s.ReadByte())
            {
                case 0x3B:
                    return s.Position;
                case 0x21:
                    s.ReadByte(); // extension label
                    break;
                case 0x2C:
                    // Image descriptor, its local colour table when flagged, then the LZW code size.
                    s.Position += 8;
                    int local = s.ReadByte();
                    s.Position += ((local & 0x80) != 0 ? 3 << ((local & 7) + 1) : 0) + 1;
                    break;
                default:
                    return null;
            }
            int n;
            while ((n = s.ReadByte()) > 0) s.Position += n;
            if (n < 0) return null;
        }
    }

    /// <summary>The end of the last of a run of top-level boxes, when it holds media (moov, mdat or meta).</summary>
    private static long? BoxesEnd(Stream view, long available)
    {
        Span<byte> hdr = stackalloc byte[16];
        long pos = 0;
        bool media = false;
        while (pos + 8 <= available)
        {
            view.Position = pos;
            if (view.ReadAtLeast(hdr, 16, throwOnEndOfStream: false) < 8) break;
            long size = BinaryPrimitives.ReadUInt32BigEndian(hdr);
            string box = Encoding.ASCII.GetString(hdr.Slice(4, 4));
            if (size == 1) size = (long)BinaryPrimitives.ReadUInt64BigEndian(hdr[8..]);
            if (!TopLevelBoxes.Contains(box) || size < 8) break;
            if (pos + size > available) return null;
            media |= box is "moov" or "mdat" or "meta";
            pos += size;
        }
        return media ? pos : null;
    }

    /// <summary>The end of the Ogg page that carries the end-of-stream flag.</summary>
    private static long? OggEnd(Stream view, long available)
    {
        byte[] hdr = new byte[27];
        byte[] table = new byte[255];
        long pos = 0;
        while (pos + 27 <= available)
        {
            view.Position = pos;
            if (view.ReadAtLeast(hdr, 27, throwOnEndOfStream: false) < 27 || !hdr.AsSpan(0, 4).SequenceEqual("OggS"u8)) return null;
            if (view.ReadAtLeast(table.AsSpan(0, hdr[26]), hdr[26], throwOnEndOfStream: false) < hdr[26]) return null;
            pos += 27 + hdr[26] + table.Take(hdr[26]).Sum(b => (long)b);
            if ((hdr[5] & 0x04) != 0) return pos <= available ? pos : null;
        }
        return null;
    }
}
