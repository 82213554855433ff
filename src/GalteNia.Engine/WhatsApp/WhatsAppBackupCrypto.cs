using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using GalteNia.Core.Common;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace GalteNia.Engine.WhatsApp;

/// <summary>
/// Turns a <c>msgstore.db.crypt15</c> / <c>crypt14</c> / <c>crypt12</c> backup
/// into a <c>msgstore.db</c> SQLite file, given the backup's 32-byte key.
///
/// <para><b>Format.</b> The ciphertext is AES-256-GCM; the plaintext is the
/// database, usually zlib-compressed. A crypt15 archive starts with a small
/// protobuf header holding the IV; older archives keep the IV at fixed
/// offsets. The file may end with an MD5 of its own body.</para>
///
/// <para>The backup's layout (IV and data offsets, the trailer's length) is
/// probed rather than assumed.</para>
/// </summary>
public static class WhatsAppBackupCrypto
{
    private static readonly byte[] SqliteMagic = "SQLite format 3\0"u8.ToArray();

    /// <summary>
    /// Decrypts <paramref name="cryptPath"/> with the first key of
    /// <paramref name="keys"/> that opens it, writing the plaintext database to
    /// <paramref name="outPath"/>. The result must pass the GCM check and open
    /// as an SQLite database.
    /// </summary>
    public static async Task<Result<WhatsAppDecryptResult>> DecryptAsync(
        string cryptPath, IReadOnlyList<byte[]> keys, string outPath, CancellationToken ct = default)
    {
        long length;
        byte[] head;
        try
        {
            length = new FileInfo(cryptPath).Length;
            await using var fs = File.OpenRead(cryptPath);
            // The head is at most 1 KiB, and every layout's IV and header are read from it. A
            // short file gives a shorter head, and the length check below rejects files under 128
            // bytes.
            head = new byte[Math.Min(length, 1024)];
            await fs.ReadExactlyAsync(head, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Fail<WhatsAppDecryptResult>($"The backup could not be read ({ex.Message}).");
        }

        const long trailerNone = 16;            // a GCM tag, and nothing after the ciphertext
        if (length < 128)
            return Result.Fail<WhatsAppDecryptResult>("The file is too small to be a WhatsApp backup.");
        if (keys.Count == 0)
            return Result.Fail<WhatsAppDecryptResult>("No WhatsApp key was given.");

        // ---- probe: which layout this archive uses, and which key opens it ----
        (byte[] Key, Layout Layout)? found = null;
        // The loop runs layouts on the outside and keys on the inside, so the first layout that
        // any key opens wins. Keys that are not exactly 32 bytes long are never tried.
        foreach (var layout in Layouts(head, length))
        {
            foreach (var key in keys.Where(k => k.Length == 32))
                if (Probe(head, length, cryptPath, key, layout)) { found = (key, layout); break; }
            if (found is not null) break;
        }
        if (found is null)
            return Result.Fail<WhatsAppDecryptResult>(
                "This key does not open the backup (a key of another phone or another backup, "
                + "or a backup protected by a password, which only WhatsApp can unlock).");

        // ---- full decryption; a key that passed the probe must also pass the MAC ----
        var trailers = new List<int>();
        // When the last 16 bytes are an MD5 of the rest, the trailer is taken to be that MD5 plus
        // a 16-byte tag, so 32 is tried first. The other lengths are still tried after it, without
        // duplicates.
        if (await Md5TrailerMatchesAsync(cryptPath, length, ct).ConfigureAwait(false))
            trailers.Add(32);
        foreach (var t in new[] { 16, 32, 20 })
            if (!trailers.Contains(t)) trailers.Add(t);

        var compressed = outPath + ".z";
        try
        {
            foreach (var trailer in trailers)
            {
                ct.ThrowIfCancellationRequested();
                // The trailer lengths count the 16-byte GCM tag, so the ciphertext with its tag
                // ends at length minus the trailer plus 16. With length 1000 and a 32-byte
                // trailer, it ends at 984, and the last 16 of those bytes are the tag.
                var cipherEnd = length - trailer + trailerNone;
                // Skips a trailer that would leave no ciphertext at all between the data offset
                // and the tag.
                if (cipherEnd <= found.Value.Layout.DataOffset + trailerNone) continue;
                if (await GcmDecryptAsync(cryptPath, found.Value.Key, found.Value.Layout,
                        cipherEnd, compressed, ct).ConfigureAwait(false))
                {
                    var inflate = await InflateAsync(compressed, outPath, ct).ConfigureAwait(false);
                    if (inflate.IsFailure) return Result.Fail<WhatsAppDecryptResult>(inflate.Error);
                    return Result.Ok(new WhatsAppDecryptResult(found.Value.Layout.Format, inflate.Value));
                }
            }
            return Result.Fail<WhatsAppDecryptResult>(
                "The key is right, but the backup's integrity check failed: the file is damaged or incomplete.");
        }
        finally
        {
            // The compressed intermediate file is always removed, whether decryption succeeds,
            // fails or is cancelled.
            try { File.Delete(compressed); } catch (IOException) { }
        }
    }

    // ---- layout detection ------------------------------------------------

    private sealed record Layout(byte[] Iv, long DataOffset, string Format);

    /// <summary>
    /// Returns null for an offset past the end of the file, or for an IV and offset pair already
    /// yielded. This way a layout that is reached by more than one route is probed only once.
    /// </summary>
    private static Layout? UnseenLayout(byte[] iv, long offset, string format, ref LayoutState state)
        => offset >= state.Length || !state.Seen.Add(Convert.ToHexString(iv) + "@" + offset)
            ? null : new Layout(iv, offset, format);

    private struct LayoutState { public long Length; public HashSet<string> Seen; }

    private static IEnumerable<Layout> Layouts(byte[] head, long length)
    {
        var state = new LayoutState { Length = length, Seen = new HashSet<string>(StringComparer.Ordinal) };

        // crypt15: the first ProtoBuf message is the header; every 16-byte
        // field in it, at any depth up to 3, is a candidate IV.
        foreach (var (field, start) in new[] { (2, 2), (1, 1) })
        {
            // For the (2, 2) reading, byte 0 is the header's length and byte 1 must be 1. For the
            // (1, 1) reading, the header follows the length byte directly.
            if (field == 2 && head[1] != 1) continue;
            int len = head[0];
            // A header shorter than 18 bytes cannot hold a 16-byte field together with its tag and
            // length bytes.
            if (start + len > head.Length || len < 18) continue;
            var msg = head.AsSpan(start, len).ToArray();
            // The label becomes "crypt15" only when the header carries a field 3. It does not
            // change how the data is decrypted.
            var hasField3 = Fields(msg).Any(f => f.Field == 3);
            foreach (var blob in SixteenByteFields(msg, 0))
                if (UnseenLayout(blob, start + len, hasField3 ? "crypt15" : "crypt14", ref state) is { } l)
                    yield return l;
        }

        // crypt14 (older app releases): IV at bytes 67..83; every data start
        // from 185 to 200 is tried.
        if (head.Length >= 83)
            for (var dataOffset = 185; dataOffset <= 200; dataOffset++)
                if (UnseenLayout(head[67..83], dataOffset, "crypt14 (older)", ref state) is { } l)
                    yield return l;

        // crypt12: IV at bytes 51..67, data from byte 67.
        if (head.Length >= 67 &&
            UnseenLayout(head[51..67], 67, "crypt12", ref state) is { } crypt12)
            yield return crypt12;
    }

    /// <summary>Every 16-byte length-delimited value in the ProtoBuf message, searching nested messages up to depth 3.</summary>
    private static IEnumerable<byte[]> SixteenByteFields(byte[] msg, int depth)
    {
        foreach (var (field, value) in Fields(msg))
        {
            _ = field;
            if (value.Length == 16) yield return value;
            else if (depth < 3 && value.Length > 16)
                foreach (var inner in SixteenByteFields(value, depth + 1)) yield return inner;
        }
    }

    /// <summary>Every length-delimited field in this message, as {field, value}.</summary>
    private static List<(int Field, byte[] Value)> Fields(byte[] msg)
    {
        var fields = new List<(int, byte[])>();
        int p = 0;
        while (p < msg.Length && Varint(msg, ref p, out var key))
        {
            var wire = (int)(key & 7);
            var field = (int)(key >> 3);
            switch (wire)
            {
                case 0:                       // varint
                    if (!Varint(msg, ref p, out _)) return fields;
                    break;
                // Fixed 64-bit and 32-bit fields are skipped without checking bounds. The loop
                // condition ends parsing when p passes the end.
                case 1: p += 8; break;
                case 5: p += 4; break;
                case 2:                       // length-delimited
                    // Stops at a declared length that runs past the end of the message, so the
                    // slice on the next line stays within bounds.
                    if (!Varint(msg, ref p, out var len) || len > (ulong)(msg.Length - p)) return fields;
                    fields.Add((field, msg[p..(p + (int)len)]));
                    p += (int)len;
                    break;
                default:
                    // Group wire types (3 and 4) and unknown wire types end parsing, and the
                    // fields gathered so far are kept.
                    return fields;
            }
        }
        return fields;
    }

    /// <summary>One ProtoBuf <c>varint</c>, advancing <paramref name="p"/> past it.</summary>
    private static bool Varint(byte[] b, ref int p, out ulong v)
    {
        v = 0;
        // A varint longer than ten bytes, or one cut off at the end of the buffer, returns false.
        for (int shift = 0; shift < 64 && p < b.Length; shift += 7)
        {
            byte x = b[p++];
            v |= (ulong)(x & 0x7f) << shift;
            if ((x & 0x80) == 0) return true;
        }
        return false;
    }

    // ---- GCM -------------------------------------------------------------

    private static GcmBlockCipher Cipher(byte[] key, byte[] iv)
    {
        var g = new GcmBlockCipher(new AesEngine());
        g.Init(false, new AeadParameters(new KeyParameter(key), 128, iv));
        return g;
    }

    /// <summary>Decrypts the first plaintext bytes only — enough to tell a key apart without materialising the database.</summary>
    private static bool Probe(byte[] head, long length, string path, byte[] key, Layout layout)
    {
        // The probe reads 4 KiB of ciphertext plus room for a tag, which is enough for the zlib
        // stream to yield 16 bytes.
        const int decLen = 4096 + 16;
        byte[] enc;
        if (layout.DataOffset + decLen <= head.Length)
            enc = head.AsSpan((int)layout.DataOffset, decLen).ToArray();
        else
        {
            var want = (int)Math.Min(decLen, length - layout.DataOffset);
            // A file-backed probe needs at least 48 bytes, so that after GCM holds back its
            // tag-sized tail, the 32 bytes checked below can still come out.
            if (want < 48) return false;   // too small to be anything
            enc = new byte[want];
            using var fs = File.OpenRead(path);
            fs.Position = layout.DataOffset;
            fs.ReadExactly(enc);
        }

        // the tag is not checked here; the key is told apart by whether the
        // plaintext starts like a database, plain or zlib-compressed.
        var gcm = Cipher(key, layout.Iv);
        var outBuf = new byte[enc.Length + 32];
        // Only ProcessBytes is called, never DoFinal, so the tag goes unchecked. GCM may hold back
        // the last bytes it is given, which is why only the n bytes it reports are used.
        var n = gcm.ProcessBytes(enc, 0, enc.Length, outBuf, 0);
        // The SQLite check below reads plain[0..16] and the zlib check reads plain[0..2], so both
        // need this many bytes.
        if (n < 32) return false;
        var plain = outBuf[..n];
        if (plain.AsSpan().StartsWith(SqliteMagic)) return true;
        // A zlib header starts with 0x78, and its first two bytes, read as a big-endian number,
        // are a multiple of 31. 0x789C is 30876, which is 31 × 996.
        if (plain[0] != 0x78 || (plain[0] << 8 | plain[1]) % 31 != 0) return false;
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(plain), CompressionMode.Decompress);
            var first = new byte[16];
            var got = 0;
            while (got < 16)
            {
                var read = zlib.Read(first, got, 16 - got);
                if (read == 0) break;
                got += read;
            }
            return got == 16 && first.AsSpan().SequenceEqual(SqliteMagic);
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    // ---- the rest --------------------------------------------------------

    /// <summary>
    /// Whether the archive carries an MD5 of its own body in its last 16 bytes.
    /// </summary>
    private static async Task<bool> Md5TrailerMatchesAsync(string path, long length, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        var stored = new byte[16];
        fs.Position = length - 16;
        await fs.ReadExactlyAsync(stored, ct).ConfigureAwait(false);
        fs.Position = 0;
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buf = new byte[1 << 20];
        var left = length - 16;
        while (left > 0)
        {
            var read = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)), ct).ConfigureAwait(false);
            if (read == 0) return false;
            md5.AppendData(buf, 0, read);
            left -= read;
        }
        return md5.GetHashAndReset().AsSpan().SequenceEqual(stored);
    }

    /// <summary>Decrypts the archive's ciphertext with <paramref name="key"/>, writing it — still compressed — to <paramref name="outPath"/>; false on failed verification.</summary>
    private static async Task<bool> GcmDecryptAsync(
        string path, byte[] key, Layout layout, long cipherEnd, string outPath, CancellationToken ct)
    {
        var cipher = Cipher(key, layout.Iv);
        await using var input = File.OpenRead(path);
        await using var output = File.Create(outPath);
        input.Position = layout.DataOffset;
        var remaining = cipherEnd - layout.DataOffset;
        var inBuf = new byte[1 << 20];
        // The extra 64 bytes leave room for output that GCM carries over from earlier calls.
        var outBuf = new byte[inBuf.Length + 64];
        while (remaining > 0)
        {
            ct.ThrowIfCancellationRequested();
            var read = await input.ReadAsync(inBuf.AsMemory(0, (int)Math.Min(inBuf.Length, remaining)), ct).ConfigureAwait(false);
            // A file that ends before cipherEnd is treated as a failed verification.
            if (read == 0) return false;
            remaining -= read;
            var n = cipher.ProcessBytes(inBuf, 0, read, outBuf, 0);
            await output.WriteAsync(outBuf.AsMemory(0, n), ct).ConfigureAwait(false);
        }
        try
        {
            // DoFinal checks the tag, and it writes out the bytes that GCM had held back from the
            // last block.
            var last = cipher.DoFinal(outBuf, 0);
            await output.WriteAsync(outBuf.AsMemory(0, last), ct).ConfigureAwait(false);
            return true;
        }
        catch (InvalidCipherTextException)
        {
            return false;
        }
    }

    /// <summary>Leaves the database at <paramref name="outPath"/>, inflating it when the backup was stored compressed, and checks that it starts with the SQLite header.</summary>
    private static async Task<Result<long>> InflateAsync(string compressed, string outPath, CancellationToken ct)
    {
        try
        {
            await using (var src = File.OpenRead(compressed))
            {
                var first = new byte[16];
                var n = await src.ReadAsync(first, ct).ConfigureAwait(false);
                src.Position = 0;
                await using var dst = File.Create(outPath);
                // A plaintext that already starts with the SQLite header is copied as it is.
                // Anything else is inflated as zlib.
                if (n == 16 && first.AsSpan().SequenceEqual(SqliteMagic))
                {
                    await src.CopyToAsync(dst, ct).ConfigureAwait(false);
                }
                else
                {
                    await using var zlib = new ZLibStream(src, CompressionMode.Decompress);
                    await zlib.CopyToAsync(dst, ct).ConfigureAwait(false);
                }
            }
            var size = new FileInfo(outPath).Length;
            var magic = new byte[16];
            await using (var f = File.OpenRead(outPath))
                if (size < 16 || await f.ReadAsync(magic, ct).ConfigureAwait(false) < 16
                    || !magic.AsSpan().SequenceEqual(SqliteMagic))
                    return Result.Fail<long>("The backup was decrypted, but it does not hold a WhatsApp database.");
            return Result.Ok(size);
        }
        catch (InvalidDataException)
        {
            return Result.Fail<long>("The backup was decrypted, but its compressed content is damaged.");
        }
    }
}
