using System.IO;
using System.Security.Cryptography;

namespace GalteNia.Devices.Storage;

/// <summary>
/// Byte copy with a SHA-256 hash and a map of unreadable areas. A single read
/// error in the middle of a large image would otherwise throw away the whole
/// pass.
/// </summary>
public static class RawImager
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes (4 MiB). The sector size must divide it evenly so the
    /// sector-by-sector retry never straddles a chunk boundary.
    /// </summary>
    public const int Chunk = 4 << 20;

    /// <summary>
    /// Consecutive sectors that could not be read before the copy stops
    /// looking for individual holes inside a chunk. Isolated damage is re-read
    /// sector by sector; after a run like this the rest of the chunk is
    /// recorded as one unreadable extent instead.
    /// </summary>
    public const int DeadRun = 64;

    /// <summary>
    /// Copies <paramref name="length"/> bytes from <paramref name="read"/>
    /// (absolute offsets) into <paramref name="destination"/>, filling
    /// unreadable spans with zeros and recording them.
    /// </summary>
    public static RawImageResult Copy(Func<long, Memory<byte>, int> read, long length,
        int sectorSize, Stream destination, Func<bool> stop, Action<long>? progress = null)
    {
        // A sector size that is zero, negative or does not divide Chunk falls back to 512, which
        // keeps every sector step inside the chunk.
        if (sectorSize <= 0 || Chunk % sectorSize != 0) sectorSize = 512;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[Chunk];
        var bad = new List<(long Offset, long Length)>();
        long pos = 0;
        bool truncated = false;
        // A length of zero or less means the size is unknown, so reading goes on until a
        // zero-length read or a read error past the start.
        while (length <= 0 || pos < length)
        {
            // A stopped copy reports the bytes written so far but an empty hash, since the hash
            // covers only part of the device.
            if (stop()) return new RawImageResult(pos, "", bad, true, false);
            // For a known length the last chunk is shorter. For example, 10 MiB is read as 4, 4
            // and 2 MiB.
            int want = length > 0 ? (int)Math.Min(Chunk, length - pos) : Chunk;
            int got;
            try { got = read(pos, buf.AsMemory(0, want)); }
            catch (IOException) when (length > 0) { got = BySector(read, pos, buf, want, sectorSize, bad); }
            // With no known length, a read error past the start is taken as
            // the end of the device.
            catch (IOException) when (pos > 0) { break; }
            // A zero-length read before a known length is reached marks the image as truncated.
            // With an unknown length it is the normal end.
            if (got <= 0) { truncated = length > 0; break; }
            destination.Write(buf, 0, got);
            // The hash includes the zero-filled spans, so it matches the image file as written
            // rather than the device.
            sha.AppendData(buf, 0, got);
            pos += got;
            progress?.Invoke(pos);
        }
        destination.Flush();
        return new RawImageResult(pos, Convert.ToHexString(sha.GetHashAndReset()), bad, false, truncated);
    }

    /// <summary>Retry damaged areas down to single sectors and zero-fill the failures.</summary>
    static int BySector(Func<long, Memory<byte>, int> read, long offset, byte[] buf,
        int want, int sectorSize, List<(long Offset, long Length)> bad)
    {
        int consecutiveBad = 0;
        for (int i = 0; i < want; i += sectorSize)
        {
            int n = Math.Min(sectorSize, want - i);
            // With 512-byte sectors, 64 failures in a row is 32 KiB. The rest of the chunk is then
            // recorded as one extent and not retried.
            if (consecutiveBad >= DeadRun)
            {
                Array.Clear(buf, i, want - i);
                AddBad(bad, offset + i, want - i);
                break;
            }
            int got;
            try { got = read(offset + i, buf.AsMemory(i, n)); }
            catch (IOException) { got = -1; }
            // A short read counts as a failure too. The whole sector is zeroed, so no partial data
            // is kept.
            if (got == n) consecutiveBad = 0;
            else { Array.Clear(buf, i, n); AddBad(bad, offset + i, n); consecutiveBad++; }
        }
        // Always the full request: failed sectors are zero-filled, so the image keeps the device's
        // offsets.
        return want;
    }

    static void AddBad(List<(long Offset, long Length)> bad, long offset, long length)
    {
        // Merges only with the last extent. Offsets arrive in increasing order, so adjacent
        // failures become one entry.
        if (bad.Count > 0 && bad[^1].Offset + bad[^1].Length == offset)
            bad[^1] = (bad[^1].Offset, bad[^1].Length + length);
        else bad.Add((offset, length));
    }

    /// <summary>
    /// One line per unreadable area, so the zero-filled gaps of an image are
    /// written down next to it.
    /// </summary>
    public static string UnreadableNote(RawImageResult r, int sectorSize) =>
        string.Join(Environment.NewLine,
            [$"Unreadable areas: {r.Unreadable.Count}, {r.UnreadableBytes} bytes " +
             $"({r.UnreadableBytes / Math.Max(1, sectorSize)} sectors of {sectorSize} bytes).",
             "They are filled with zeros in the image. Offset and length in bytes:",
             .. r.Unreadable.Select(u => $"{u.Offset}\t{u.Length}")]) + Environment.NewLine;

    /// <summary>
    /// True/false: the whole image read again matches its .sha256 sidecar or not.
    /// Null: no sidecar or no usable checksum in it.
    /// </summary>
    public static async Task<bool?> VerifyAsync(string imagePath, IProgress<double>? progress, CancellationToken ct)
    {
        string sidecar = imagePath + ".sha256";
        if (!File.Exists(sidecar)) return null;
        string line = await File.ReadAllTextAsync(sidecar, ct).ConfigureAwait(false);
        string expected = line.Trim().Split([' ', '\t'])[0];
        // A SHA-256 digest is 32 bytes, which is 64 hex characters. Any other first token is
        // treated as no checksum.
        if (expected.Length != 64) return null;
        await using var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, Chunk, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[Chunk];
        // Max(1) keeps the progress fraction defined for an empty image.
        long done = 0, total = Math.Max(1, fs.Length);
        int n;
        while ((n = await fs.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(buf, 0, n);
            done += n;
            progress?.Report((double)done / total);
        }
        // ToHexString gives upper case, while the sidecar may hold lower case.
        return string.Equals(Convert.ToHexString(sha.GetHashAndReset()), expected, StringComparison.OrdinalIgnoreCase);
    }
}
