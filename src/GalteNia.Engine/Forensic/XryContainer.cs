using GalteNia.Core.Common;

namespace GalteNia.Engine.Forensic;

/// <summary>
/// What can be seen of an XRY phone forensic container from its header and a bounded scan,
/// without any of its contents being decrypted.
/// </summary>
/// <param name="Valid">True when the file opens with the XRY magic.</param>
/// <param name="CaseId">The container's identifier: the 16 bytes at offset 14 of the header, read
/// verbatim as a GUID. Null when the header is shorter than 30 bytes.</param>
/// <param name="SizeBytes">The file's length on disk.</param>
/// <param name="SegmentsSeen">How many segment tags were seen while scanning. See
/// <see cref="CountCapped"/>.</param>
/// <param name="SectionsSeen">How many section tags were seen while scanning. See
/// <see cref="CountCapped"/>.</param>
/// <param name="PayloadEncrypted">Whether a 4 KB sample from the middle of the file looks
/// encrypted. A heuristic, not a cryptographic test, and not a statement that the whole
/// container is protected.</param>
/// <param name="CountCapped">True when the file was larger than the bytes scanned here,
/// so <see cref="SegmentsSeen"/> and <see cref="SectionsSeen"/> only cover that prefix.</param>
/// <param name="Problem">Why this is not a container, or null when it is.</param>
public sealed record XryContainerInfo(
    bool Valid,
    Guid? CaseId,
    long SizeBytes,
    int SegmentsSeen,
    int SectionsSeen,
    bool PayloadEncrypted,
    bool CountCapped,
    string? Problem);

/// <summary>
/// Recognises an XRY phone forensic container and reads its header, read only.
/// </summary>
/// <remarks>
/// The file opens with a 30 byte header that starts with <c>XRY\0</c> and holds the container's
/// case id as 16 bytes at offset 14. After that, four byte tags are counted: <c>SEG\0</c> or
/// <c>sEG\0</c> as segments, <c>SEC\0</c> or <c>sEC\0</c> as sections.
///
/// <para>The work done is bounded whatever the file's size: a 30 byte read at offset 0, at most
/// <see cref="ScanCap"/> bytes scanned for tags, and one 4 KB sample scored for entropy.</para>
/// </remarks>
public static class XryContainer
{
    /// <summary>The offset of the 16 byte case id within the header.</summary>
    private const int HeaderPrefix = 14;

    /// <summary>How much of a file is scanned for tags; larger files are counted only over this
    /// prefix.</summary>
    private const long ScanCap = 8L * 1024 * 1024;

    /// <summary>The XRY magic: ASCII "XRY" then a NUL.</summary>
    public static ReadOnlySpan<byte> Magic => "XRY\0"u8;

    /// <summary>True when the first four bytes of the file be the XRY magic.</summary>
    public static bool HasMagic(string path)
    {
        try
        {
            Span<byte> head = stackalloc byte[4];
            using var stream = File.OpenRead(path);
            return stream.ReadAtLeast(head, 4, throwOnEndOfStream: false) == 4
                && head.SequenceEqual(Magic);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Reads the header and counts the segment and section tags, read only.</summary>
    public static Result<XryContainerInfo> Read(string path)
    {
        try
        {
            long size = new FileInfo(path).Length;
            using var stream = File.OpenRead(path);

            var head = new byte[30];
            int got = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            // Too short or wrong magic is a successful result with Valid false, not a failure, so
            // callers can report it.
            if (got < 4 || !head.AsSpan(0, 4).SequenceEqual(Magic))
                return Result.Ok(new XryContainerInfo(false, null, size, 0, 0, false, false,
                    "not an XRY container (magic missing)"));

            // A header of 4 to 29 bytes is still accepted as a container, just without a case id.
            Guid? caseId = got < 30 ? null : new Guid(head.AsSpan(HeaderPrefix, 16));

            long scan = Math.Min(size, ScanCap);
            bool capped = size > ScanCap;
            // Capped at 4 MB so an 8 MB scan takes two reads; a small file gets a buffer only as
            // big as itself.
            var buffer = new byte[(int)Math.Min(scan, 4 * 1024 * 1024)];
            int segs = 0, secs = 0;
            long at = 0;
            // Carried across reads so a tag that straddles a buffer boundary is counted once.
            byte c0 = 0, c1 = 0, c2 = 0;

            // Rescans from offset 0, so tag bytes inside the 30 byte header are counted too.
            stream.Position = 0;
            while (at < scan)
            {
                int want = (int)Math.Min(buffer.Length, scan - at);
                int n = stream.ReadAtLeast(buffer.AsSpan(0, want), want, throwOnEndOfStream: false);
                // Stops if the file shrank after its length was taken, leaving counts over what
                // was actually read.
                if (n <= 0) break;

                (segs, secs) = Tally(buffer.AsSpan(0, n), c0, c1, c2, first: at == 0, segs, secs);
                // A read shorter than 3 bytes leaves the previous carry in place; a tag spanning
                // it could be missed.
                if (n >= 3) { c0 = buffer[n - 3]; c1 = buffer[n - 2]; c2 = buffer[n - 1]; }

                at += n;
            }

            // Runs after the scan and moves the stream itself, so it must stay last.
            bool encrypted = SampleIsHighEntropy(stream, size);
            return Result.Ok(new XryContainerInfo(true, caseId, size, segs, secs, encrypted, capped, null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Fail<XryContainerInfo>($"'{Path.GetFileName(path)}' could not be read: {ex.Message}");
        }
    }

    // Tags are four bytes. c*, the three bytes carried from the previous buffer, are stitched to
    // the fresh bytes once at the start so a tag across a boundary is neither missed nor counted
    // twice. On the first buffer nothing is carried.
    private static (int segs, int secs) Tally(
        ReadOnlySpan<byte> b, byte c0, byte c1, byte c2, bool first, int segs, int secs)
    {
        Span<byte> joined = stackalloc byte[6];
        if (!first)
        {
            joined[0] = c0; joined[1] = c1; joined[2] = c2;
            // If the new buffer holds fewer than 3 bytes, the rest of joined stays zero and can
            // only form tags ending in a NUL.
            for (int k = 0; k < 3 && k < b.Length; k++) joined[3 + k] = b[k];
            // Offsets 0 to 2 of the joined six bytes are exactly the tags that start in the carry
            // and end in the new buffer; offset 3 is skipped so the main loop does not recount it.
            for (int i = 0; i + 4 <= 6; i++) Bump(joined.Slice(i, 4), ref segs, ref secs);
        }

        // Covers only tags wholly inside this buffer; boundary tags were handled above.
        for (int i = 0; i + 4 <= b.Length; i++)
            Bump(b.Slice(i, 4), ref segs, ref secs);

        return (segs, secs);
    }

    private static void Bump(ReadOnlySpan<byte> t, ref int segs, ref int secs)
    {
        // 'S' or 's', then 'E', then 'G' (segment) or 'C' (section), then a NUL.
        if (t[3] != 0) return;
        // Only the first byte accepts lower case; 'e', 'g' and 'c' do not match.
        if (t[0] is (byte)'S' or (byte)'s' && t[1] == (byte)'E')
        {
            if (t[2] == (byte)'G') segs++;
            else if (t[2] == (byte)'C') secs++;
        }
    }

    /// <summary>A 4 KB sample from about the middle of the file, aligned down to 256 bytes, scored
    /// for Shannon entropy. Random data is near 8; plain text is well below; this is a heuristic,
    /// not a cryptographic test.</summary>
    private static bool SampleIsHighEntropy(FileStream f, long size)
    {
        // Files under 8 KB are never scored and always report not encrypted.
        if (size < 8 * 1024) return false;
        // For a 10,000 byte file: min(5000, 5904) is 5000, aligned down to 4864, so the window
        // covers 4864 to 8959.
        long start = Math.Min(size / 2, size - 4096) & ~0xFFL;

        var window = new byte[4096];
        f.Position = start;
        int n = f.ReadAtLeast(window, window.Length, throwOnEndOfStream: false);
        // A read under 1 KB gives too few bytes for a stable score, so it reports not encrypted.
        if (n < 1024) return false;

        Span<int> freq = stackalloc int[256];
        for (int i = 0; i < n; i++) freq[window[i]]++;

        double entropy = 0;
        for (int v = 0; v < 256; v++)
        {
            if (freq[v] == 0) continue;
            double p = (double)freq[v] / n;
            entropy -= p * Math.Log2(p);
        }
        // Compressed data also scores above 7.5, so a true result can mean compressed rather than
        // encrypted.
        return entropy > 7.5;
    }
}
