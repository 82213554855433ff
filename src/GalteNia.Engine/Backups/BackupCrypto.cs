/*
 * Holds the key derivation, AES-CBC transforms and RFC 3394 key wrap used by the backup parsers.
 * AndroidAbParser uses Pbkdf2 to stretch the password and to compute the master-key checksum, and
 * uses CbcDecryptor first on the wrapped key blob and then on the backup body.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace GalteNia.Engine.Backups;

/// <summary>
/// Shared cryptography primitives for the archive backup formats — PBKDF2-HMAC-SHA1,
/// AES-CBC and RFC 3394 key wrap, expressed over the BCL.
/// </summary>
internal static class BackupCrypto
{
    // RFC 3394 default initial value.
    private const ulong KeyWrapIv = 0xA6A6A6A6A6A6A6A6UL;

    /// <summary>
    /// RFC 3394 AES key wrap: returns the 8-byte integrity value followed by the wrapped
    /// <paramref name="key"/>, all big-endian.
    /// </summary>
    public static byte[] AesKeyWrap(byte[] kek, ReadOnlySpan<byte> key)
    {
        // Wrapping needs at least two 64-bit blocks, so 8 bytes fails and so does 20; a 32-byte
        // key gives n = 4.
        if (key.Length < 16 || key.Length % 8 != 0)
        {
            throw new ArgumentException("key length must be a multiple of 8, ≥ 16", nameof(key));
        }

        int n = key.Length / 8;
        ulong a = KeyWrapIv;
        var r = key.ToArray();

        using var aes = Aes.Create();
        aes.Key = kek;

        Span<byte> block = stackalloc byte[16];
        Span<byte> enc = stackalloc byte[16];
        // Each of the six rounds walks every block: A and R[i] are encrypted together as one ECB
        // block, the high half becomes the new A and the low half replaces R[i].
        for (var j = 0; j <= 5; j++)
        {
            for (var i = 1; i <= n; i++)
            {
                BinaryPrimitives.WriteUInt64BigEndian(block, a);
                r.AsSpan((i - 1) * 8, 8).CopyTo(block[8..]);
                aes.EncryptEcb(block, enc, PaddingMode.None);
                // The step counter t = n*j + i grows across rounds, so with n = 4 the last step
                // XORs in 24.
                a = BinaryPrimitives.ReadUInt64BigEndian(enc) ^ (ulong)(n * j + i);
                enc[8..].CopyTo(r.AsSpan((i - 1) * 8, 8));
            }
        }

        // The result is one block longer than the key: 32 bytes in, 40 bytes out.
        var output = new byte[8 + r.Length];
        BinaryPrimitives.WriteUInt64BigEndian(output, a);
        r.CopyTo(output, 8);
        return output;
    }

    /// <summary>
    /// AndroidAbParser calls this with SHA1 and 32 bytes of output, which gives an AES-256 key.
    /// </summary>
    public static byte[] Pbkdf2(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt,
        int iterations, HashAlgorithmName hash, int length = 32)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, hash, length);

    public static ICryptoTransform CbcDecryptor(byte[] key, byte[] iv, PaddingMode padding)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = padding;
        return aes.CreateDecryptor(key, iv);
    }

    public static ICryptoTransform CbcEncryptor(byte[] key, byte[] iv, PaddingMode padding)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = padding;
        return aes.CreateEncryptor(key, iv);
    }
}
