/*
 * Scores recovered files for structural completeness by type. A path or stream is opened, up to 64
 * leading bytes are read into a head buffer, and the type string picks one checker. That checker
 * either inspects the head alone or walks the stream itself. Most checkers tell a missing trailer
 * (truncation) apart from a broken chain or an out-of-range pointer (fragmentation), and return a
 * Corrupt, Partial, Good or Verified IntegrityScore with a confidence fraction. Stream position is
 * shared state: the dispatcher rewinds to zero and each walker seeks absolutely. Only the PNG walk
 * uses the Crc32 class, once per chunk.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.Carving;

/// <summary>
/// Structural validation of recovered files: lightweight header/chunk-chain checks that prove a
/// file is internally complete. Used by carve validation to catch "right extension, wrong
/// bytes" fragments.
/// </summary>
public static partial class IntegrityValidator
{
    /// <summary>Only types we can prove something about. Everything else gets a neutral partial score.</summary>
    public static IntegrityScore Validate(string path, string type)
    {
        // Only I/O, access and argument exceptions are turned into a Corrupt score; any other
        // exception propagates to the caller.
        try
        {
            using FileStream fs = File.OpenRead(path);
            // The using disposes the file only after the stream overload has produced its score.
            return Validate(fs, type);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return IntegrityScore.Corrupt("validation error: " + ex.Message);
        }
    }

    public static IntegrityScore Validate(Stream fs, string type)
    {
        // EndOfStreamException derives from IOException, so a ReadExactly that hits end of file
        // mid-walk also ends here as Corrupt.
        try
        {
            // The caller's stream may be at any position, and Length and Position are both used,
            // so the stream must be seekable.
            fs.Position = 0;
            long len = fs.Length;
            if (len == 0) return IntegrityScore.Corrupt("empty file");

            // A 10-byte file yields a 10-byte head, which is why checkers that read the head guard
            // on head.Length before indexing.
            byte[] head = new byte[(int)Math.Min(64, len)];
            fs.ReadExactly(head);
            fs.Position = 0;

            // Matching is exact and case-sensitive, so "JPEG" falls through to the neutral 0.5.
            // For flac, masking 0x7F drops the last-block bit, so byte 4 must give metadata block
            // type 0 (STREAMINFO).
            return type switch
            {
                "jpeg" => ValidateJpeg(fs, len),
                "png" => ValidatePng(fs, len),
                "gif" => ValidateGif(fs, head, len),
                "pdf" => ValidatePdf(fs, head, len),
                "heic" or "avif" or "mp4" or "mov" or "m4a" or "3gp" => ValidateIsoBmff(fs, len),
                "zip" => ValidateZip(fs, len),
                "webp" or "wav" => ValidateRiff(head, len, type),
                "sqlite" => ValidateSqlite(head, len),
                "flac" => head.Length >= 8 && Ascii(head, 0, 4) == "fLaC" && (head[4] & 0x7F) == 0
                    ? IntegrityScore.Good(0.75, "fLaC + STREAMINFO")
                    : IntegrityScore.Corrupt("no fLaC/STREAMINFO"),
                "ogg" => ValidateOgg(fs, len),
                "mp3" => ValidateMp3(head),
                "tiff" or "cr2" => ValidateTiff(head, len),
                "vcf" or "ics" => ValidateText(fs, len, type == "vcf" ? "END:VCARD" : "END:VCALENDAR"),
                "gzip" or "rar" or "amr" or "7z" => IntegrityScore.Partial(0.5, "signature only (no structural check)"),
                _ => IntegrityScore.Partial(0.5, "no validator for type")
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Same mapping as the path overload, covering failures raised by the checkers
            // themselves.
            return IntegrityScore.Corrupt("validation error: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- PNG

    private static IntegrityScore ValidatePng(Stream fs, long len)
    {
        // Order matters: a bad signature wins, then a reached IEND, then CRC failure versus plain
        // truncation.
        PngResult r = PngWalk(fs, len);
        if (r.BadSignature) return IntegrityScore.Corrupt("no PNG signature");
        if (r.SawIend) return IntegrityScore.Verified($"all {r.Chunks} chunk CRCs valid, IEND present");
        // IEND missing: a CRC error anywhere is the fragmentation tell; a clean walk that just
        // ran out of data is plain truncation (writer kill, disk-full, partial WhatsApp sync).
        return r.CrcError
            ? IntegrityScore.Partial(0.35, $"CRC mismatch after {r.Chunks} valid chunks (likely fragmented)")
            : IntegrityScore.Partial(0.45, $"IEND missing after {r.Chunks} valid chunks (truncated)");
    }

    /// <summary>
    /// LastGoodEnd is the offset just past the last chunk whose CRC matched; it starts at 8, the
    /// end of the signature.
    /// </summary>
    internal readonly record struct PngResult(bool BadSignature, bool SawIend, bool CrcError,
        int Chunks, long LastGoodEnd);

    internal static PngResult PngWalk(Stream fs, long len)
    {
        Span<byte> sig = stackalloc byte[8];
        fs.Position = 0;
        // Anything shorter than the 8-byte signature is reported as a bad signature.
        if (len < 8) return new PngResult(true, false, false, 0, 0);
        fs.ReadExactly(sig);
        // Only the first four signature bytes are compared.
        if (sig[0] != 0x89 || sig[1] != 'P' || sig[2] != 'N' || sig[3] != 'G')
            return new PngResult(true, false, false, 0, 0);

        long pos = 8;
        long lastGood = 8;
        int chunks = 0;
        Span<byte> hdr = stackalloc byte[8];
        // Each chunk carries 12 bytes of overhead (4 length, 4 type, 4 CRC), so the walk stops
        // when fewer remain.
        while (pos + 12 <= len)
        {
            fs.Position = pos;
            fs.ReadExactly(hdr);
            uint chunkLen = BinaryPrimitives.ReadUInt32BigEndian(hdr);
            // A length larger than the remaining room counts as truncation, not a CRC error. For
            // example, with len 100 and pos 33 the limit is 55, so a declared 60 stops the walk.
            if (chunkLen > len - pos - 12) return new PngResult(false, false, false, chunks, lastGood);

            // PNG's CRC covers the type and data but not the length field, so the buffer is the
            // type bytes followed by the data.
            byte[] body = new byte[4 + (int)chunkLen]; // type + data
            hdr.Slice(4).CopyTo(body);
            fs.ReadExactly(body.AsSpan(4));

            Span<byte> crcBuf = stackalloc byte[4];
            // The stored CRC is big-endian and follows the data directly.
            fs.ReadExactly(crcBuf);
            if (Crc32.Compute(body) != BinaryPrimitives.ReadUInt32BigEndian(crcBuf))
                return new PngResult(false, false, true, chunks, lastGood);

            chunks++;
            // For example, an IHDR chunk of length 13 advances pos from 8 to 33.
            pos += 12 + chunkLen;
            lastGood = pos;
            // IEND returns at once, so any bytes after it are never examined.
            if (hdr[4] == 'I' && hdr[5] == 'E' && hdr[6] == 'N' && hdr[7] == 'D')
                return new PngResult(false, true, false, chunks, lastGood);
        }
        // The data ran out with every chunk's CRC intact and no IEND, so this is reported as
        // truncation.
        return new PngResult(false, false, false, chunks, lastGood);
    }

    // ---------------------------------------------------------------- GIF / TIFF / PDF / zip

    private static IntegrityScore ValidateGif(Stream fs, byte[] head, long len)
    {
        // Only the "GIF" magic is checked, not the version digits.
        if (head.Length < 6 || Ascii(head, 0, 3) != "GIF") return IntegrityScore.Corrupt("no GIF header");
        // The very last byte must be the 0x3B trailer, so even a single trailing junk byte scores
        // as truncated.
        fs.Seek(-1, SeekOrigin.End);
        return fs.ReadByte() == 0x3b
            ? IntegrityScore.Good(0.85, "header + trailer present")
            : IntegrityScore.Partial(0.45, "trailer missing (truncated)");
    }

    private static IntegrityScore ValidateTiff(byte[] head, long len)
    {
        if (head.Length < 8) return IntegrityScore.Corrupt("too short");
        // "II" means little-endian and "MM" means big-endian; every later field is read in that
        // byte order.
        bool le = head[0] == 'I' && head[1] == 'I';
        bool be = head[0] == 'M' && head[1] == 'M';
        if (!le && !be) return IntegrityScore.Corrupt("no byte-order mark");
        uint off = le ? BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4))
                      : BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4));
        // An offset below 8 would overlap the header. For example, with len 5000 an offset of 8
        // scores Good 0.7.
        if (off < 8 || off >= len)
            return IntegrityScore.Partial(0.35, "first IFD points past end (truncated)");
        return IntegrityScore.Good(0.7, "first IFD inside file");
    }

    private static IntegrityScore ValidatePdf(Stream fs, byte[] head, long len)
    {
        if (head.Length < 5 || Ascii(head, 0, 5) != "%PDF-") return IntegrityScore.Corrupt("no %PDF");
        // Both markers are searched only in the last 2 KB, or the whole file if it is shorter.
        int tailLen = (int)Math.Min(2048, len);
        fs.Seek(-tailLen, SeekOrigin.End);
        byte[] tail = new byte[tailLen];
        fs.ReadExactly(tail);
        string s = Encoding.ASCII.GetString(tail);
        bool hasEof = s.Contains("%%EOF", StringComparison.Ordinal);
        bool hasXref = s.Contains("startxref", StringComparison.Ordinal);
        if (hasEof && hasXref) return IntegrityScore.Good(0.85, "%PDF + startxref + %%EOF");
        return hasEof
            ? IntegrityScore.Partial(0.55, "%%EOF present but no startxref")
            : IntegrityScore.Partial(0.45, "%%EOF missing (truncated)");
    }

    private static IntegrityScore ValidateZip(Stream fs, long len)
    {
        // End-of-central-directory record, last 22+64KB.
        int tailLen = (int)Math.Min(len, 22 + 65535);
        fs.Seek(-tailLen, SeekOrigin.End);
        byte[] tail = new byte[tailLen];
        fs.ReadExactly(tail);
        // The scan runs backwards from the last offset where a full 22-byte record fits, so the
        // match nearest the end wins. A file under 22 bytes skips the loop and scores as
        // truncated.
        for (int i = tailLen - 22; i >= 0; i--)
        {
            if (tail[i] == 'P' && tail[i + 1] == 'K' && tail[i + 2] == 0x05 && tail[i + 3] == 0x06)
            {
                // Record layout: total entries at +10, directory size at +12, directory offset at
                // +16.
                uint cdSize = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i + 12));
                uint cdOffset = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i + 16));
                int entries = BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(i + 10));
                // The long cast keeps the sum from wrapping. For example, offset 900 plus size 200
                // exceeds len 1000.
                if ((long)cdOffset + cdSize > len)
                    return IntegrityScore.Partial(0.35, "central directory points outside file (likely fragmented)");
                return IntegrityScore.Good(0.85, $"central directory valid ({entries} entries)");
            }
        }
        return IntegrityScore.Partial(0.4, "end of central directory missing (truncated)");
    }

    // ---------------------------------------------------------------- ISO-BMFF

    private static IntegrityScore ValidateIsoBmff(Stream fs, long len)
    {
        long pos = 0;
        bool sawFtyp = false, sawMoov = false, sawMdat = false;
        bool sawMeta = false; // HEIF/AVIF keep their image item in a top-level meta box, not moov
        int boxes = 0;
        // 16 bytes covers the 8-byte header plus a 64-bit largesize.
        Span<byte> hdr = stackalloc byte[16];
        while (pos + 8 <= len)
        {
            fs.Position = pos;
            // Read is used instead of ReadExactly, so a short header near the end breaks the loop
            // rather than throwing.
            int got = fs.Read(hdr);
            if (got < 8) break;
            long size = BinaryPrimitives.ReadUInt32BigEndian(hdr);
            string type = Encoding.ASCII.GetString(hdr.Slice(4, 4));
            // A size of 1 means a 64-bit size follows; if fewer than 16 bytes were read, size
            // stays 1 and fails the minimum check below.
            if (size == 1 && got >= 16) size = (long)BinaryPrimitives.ReadUInt64BigEndian(hdr.Slice(8));
            else if (size == 0) size = len - pos; // box extends to EOF
            // A size below the 8-byte header, or a type with non-printable characters, means the
            // chain has run into foreign bytes.
            if (size < 8 || !type.All(c => c >= 32 && c <= 126))
                return IntegrityScore.Partial(0.3, $"box chain broken after {boxes} boxes (likely fragmented)");
            if (pos + size > len)
            {
                // A final mdat is the normal live/truncated tail: header present, data cut off at
                // EOF. Keep what we have and let the moov-index check decide the verdict.
                if (type == "mdat") { sawMdat = true; boxes++; break; }
                // A box other than mdat that runs past the end counts as truncation, not as a live
                // tail.
                return IntegrityScore.Partial(0.35, $"'{type}' box runs past end (truncated)");
            }
            sawFtyp |= type == "ftyp";
            sawMoov |= type == "moov";
            sawMdat |= type == "mdat";
            sawMeta |= type == "meta";
            boxes++;
            // After a truncated mdat the loop breaks before this step, so pos stays below len and
            // the complete-file verdicts are skipped.
            pos += size;
        }
        if (!sawFtyp) return IntegrityScore.Partial(0.3, "no ftyp box");
        // Requiring pos >= len means the last box ended exactly at end of file.
        if (sawMoov && sawMdat && pos >= len) return IntegrityScore.Good(0.85, "ftyp + moov + mdat, box sizes consistent");
        // HEIF: no moov (that's a movie concept) — image lives in ftyp/meta/mdat.
        if (!sawMoov && sawMeta && sawMdat && pos >= len)
            return IntegrityScore.Good(0.85, "HEIF image: ftyp + meta + mdat, box sizes consistent");
        // Valid ftyp + mdat but no moov index at all: the recording was interrupted (or the box
        // map that would point at it was lost — fragmentation). Structurally a header is present,
        // but without a reference file there is nothing to play; report neutral partial, not bad.
        if (!sawMoov)
            return IntegrityScore.Partial(0.25, "moov index missing: not playable without a reference file (recording interrupted or fragmented)");
        // Reached when moov exists but the chain did not end cleanly at end of file.
        return IntegrityScore.Partial(0.45, sawMdat ? "media data truncated" : "no mdat box");
    }

    // ---------------------------------------------------------------- RIFF / sqlite / misc

    private static IntegrityScore ValidateRiff(byte[] head, long len, string type)
    {
        if (head.Length < 12 || Ascii(head, 0, 4) != "RIFF") return IntegrityScore.Corrupt("no RIFF header");
        // The size field excludes the 8-byte RIFF header. For example, a field of 1000 gives 1008:
        // 0.85 if the file is 1008 bytes, truncated if 900, and 0.75 if 1100.
        long declared = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4)) + 8;
        string form = Ascii(head, 8, 4);
        // The form type is checked only for wav and webp; this method is not called for any other
        // type.
        if ((type == "wav" && form != "WAVE") || (type == "webp" && form != "WEBP"))
            return IntegrityScore.Corrupt($"RIFF form '{form}'");
        if (declared != len)
            return declared > len
                ? IntegrityScore.Partial(0.45, $"RIFF declares {declared:N0} bytes, file has {len:N0} (truncated)")
                : IntegrityScore.Good(0.75, "RIFF complete (trailing bytes after it)");
        return IntegrityScore.Good(0.85, "RIFF size matches file");
    }

    private static IntegrityScore ValidateSqlite(byte[] head, long len)
    {
        if (head.Length < 18 || Ascii(head, 0, 15) != "SQLite format 3")
            return IntegrityScore.Corrupt("bad header");
        // In the SQLite header, the page size is a big-endian 16-bit value at offset 16, and the
        // value 1 stands for 65536.
        int pageSize = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(16));
        if (pageSize == 1) pageSize = 65536;
        // The page size must be a power of two of at least 512; x & (x - 1) is zero only for
        // powers of two.
        if (pageSize < 512 || (pageSize & (pageSize - 1)) != 0) return IntegrityScore.Corrupt("invalid page size");
        // For example, a 4096-byte page with len 8192 gives 2 pages, while len 8200 scores as
        // truncated.
        if (len % pageSize != 0)
            return IntegrityScore.Partial(0.45, "not a whole number of pages (truncated)");
        return IntegrityScore.Good(0.8, $"header valid, {len / pageSize:N0} whole pages");
    }

    private static IntegrityScore ValidateOgg(Stream fs, long len)
    {
        long pos = 0;
        int pages = 0;
        byte[] hdr = new byte[27];
        // The walk is capped at 10,000 pages; hitting the cap is reported the same way as a
        // missing end-of-stream.
        while (pos + 27 <= len && pages < 10_000)
        {
            fs.Position = pos;
            fs.ReadExactly(hdr);
            if (Ascii(hdr, 0, 4) != "OggS")
                return pages == 0 ? IntegrityScore.Corrupt("no OggS") : IntegrityScore.Partial(0.35, $"page chain broken after {pages} pages");
            // Byte 26 is the segment count, and that many lacing bytes follow the 27-byte header.
            int segs = hdr[26];
            byte[] table = new byte[segs];
            fs.ReadExactly(table);
            // For example, 2 segments with lacing values 255 and 10 give a page of 27 + 2 + 265 =
            // 294 bytes.
            pos += 27 + segs + table.Sum(b => (long)b);
            pages++;
            // Bit 0x04 of header byte 5 is the end-of-stream flag; the first page carrying it ends
            // the walk.
            if ((hdr[5] & 0x04) != 0)
                return IntegrityScore.Good(0.8, $"{pages} pages, end-of-stream flag set");
        }
        return IntegrityScore.Partial(0.45, $"{pages} pages, end-of-stream missing (truncated)");
    }

    private static IntegrityScore ValidateMp3(byte[] head)
    {
        if (head.Length >= 3 && Ascii(head, 0, 3) == "ID3") return IntegrityScore.Good(0.65, "ID3 tag present");
        // Frame sync is eleven set bits: 0xFF, then the top three bits of the next byte.
        return head.Length >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0
            ? IntegrityScore.Good(0.6, "MPEG frame sync")
            : IntegrityScore.Partial(0.35, "no frame sync");
    }

    private static IntegrityScore ValidateText(Stream fs, long len, string terminator)
    {
        // Only the last 4 KB is searched, and the match ignores case.
        int n = (int)Math.Min(len, 4096);
        fs.Seek(-n, SeekOrigin.End);
        byte[] tail = new byte[n];
        fs.ReadExactly(tail);
        string s = Encoding.UTF8.GetString(tail);
        return s.Contains(terminator, StringComparison.OrdinalIgnoreCase)
            ? IntegrityScore.Good(0.85, $"{terminator} present")
            : IntegrityScore.Partial(0.45, $"{terminator} missing (truncated)");
    }

    /// <summary>
    /// Returns empty when the range overruns the array, so callers' comparisons fail instead of
    /// throwing.
    /// </summary>
    private static string Ascii(byte[] b, int at, int n)
    {
        if (b.Length < at + n) return "";
        return Encoding.ASCII.GetString(b, at, n);
    }
}

/// <summary>
/// Table-driven CRC-32 with the reflected polynomial 0xEDB88320, the variant PNG chunk CRCs use.
/// </summary>
internal static class Crc32
{
    private static readonly uint[] Table = Build();

    private static uint[] Build()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            // Each table entry is the CRC of one byte value after eight shift-and-conditional-xor
            // steps.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // The register starts at all ones and is inverted at the end, as CRC-32 requires.
        uint c = 0xFFFFFFFF;
        foreach (byte b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }
}
