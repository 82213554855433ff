using System.Security.Cryptography;

namespace GalteNia.Engine.Util;

/// <summary>Streaming cryptographic digests used to verify every byte this system copies or places.</summary>
public static class Hashing
{
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var bytes = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
        // Returns the digest as 64 lowercase hex characters, so two results can be compared as
        // plain strings.
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// Returns the same lowercase hex form as Sha256FileAsync, so a file's hash and a buffer's hash
    /// compare directly.
    /// </summary>
    public static string Sha256Bytes(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
