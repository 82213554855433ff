using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using GalteNia.Core.Abstractions;

namespace GalteNia.Engine.Backups;

/// <summary>
/// Android Debug Bridge backups (<c>adb backup</c>). Plain <c>.ab</c> is an ASCII header
/// followed by an (optionally zlib-compressed) tar stream — that stream IS a tar, so
/// SharpZipLib parses it in place. Unencrypted archives work fully; AES-256
/// (<c>ENCRYPTION=AES-256</c>) is decrypted given the owner's password via
/// <see cref="OpenTar"/>.
/// </summary>
public sealed class AndroidAbParser : IBackupParser
{
    public string FormatName => "Android ADB Backup (.ab)";

    public bool CanParse(string backupPath)
    {
        if (!File.Exists(backupPath))
        {
            return false;
        }

        try
        {
            using var fs = File.OpenRead(backupPath);
            Span<byte> magic = stackalloc byte[14]; // "ANDROID BACKUP"
            // A file shorter than 14 bytes fails here, before any string comparison.
            return fs.Read(magic) >= 14
                && Encoding.ASCII.GetString(magic).StartsWith("ANDROID BACKUP", StringComparison.Ordinal);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists every non-directory tar entry; an encrypted archive with no or the wrong password
    /// fails here rather than returning an empty list.
    /// </summary>
    public async Task<Core.Common.Result<IReadOnlyList<BackupEntry>>> EnumerateAsync(
        string backupPath, string? password = null, CancellationToken ct = default)
    {
        try
        {
            // The header is read, and the password checked if needed, before any tar entry is
            // touched.
            var opened = OpenTar(backupPath, password);
            if (opened.IsFailure)
            {
                return Core.Common.Result.Fail<IReadOnlyList<BackupEntry>>(opened.Error);
            }

            await using var tarStream = opened.Value;
            using var tar = new TarInputStream(tarStream, Encoding.UTF8);

            var list = new List<BackupEntry>();
            TarEntry? te;
            while ((te = tar.GetNextEntry()) != null)
            {
                // Cancellation is checked per entry, so a huge archive can be stopped between
                // entries but not inside one.
                ct.ThrowIfCancellationRequested();
                if (te.IsDirectory)
                {
                    continue; // directories are implied by file paths and carry no content
                }

                // FileId holds the tar path, the key the extractor uses to locate the entry again.
                list.Add(new BackupEntry
                {
                    LogicalPath = te.Name,
                    SizeBytes = te.Size,
                    FileId = te.Name
                });
            }

            return Core.Common.Result.Ok<IReadOnlyList<BackupEntry>>(list);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Corrupt tar, inflate or decrypt errors all become a failed result; only cancellation
            // propagates.
            return Core.Common.Result.Fail<IReadOnlyList<BackupEntry>>(".ab parse failed: " + ex.Message);
        }
    }

    public async Task<Core.Common.Result> ExtractEntryAsync(
        string backupPath, BackupEntry entry, string localPath, string? password = null,
        CancellationToken ct = default)
        => (await ExtractManyAsync(backupPath, [(entry, localPath)], password, ct).ConfigureAwait(false))[0];

    // One full tar pass for the whole batch instead of one pass (and one decompress /
    // decrypt setup) per file.
    public async Task<IReadOnlyList<Core.Common.Result>> ExtractManyAsync(
        string backupPath,
        IReadOnlyList<(BackupEntry Entry, string LocalPath)> items,
        string? password = null,
        CancellationToken ct = default)
    {
        // Null means "not yet decided"; every slot still null at the end becomes "not found".
        var results = new Core.Common.Result?[items.Count];

        // Several items can share one tar path. Map tar path -> indices so each is
        // read ONCE and then copied to every wanted location.
        var wanted = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var i = 0; i < items.Count; i++)
        {
            // Keyed on LogicalPath, which for this parser equals the tar name that EnumerateAsync
            // stored.
            if (!wanted.TryGetValue(items[i].Entry.LogicalPath, out var slots))
            {
                wanted[items[i].Entry.LogicalPath] = slots = new List<int>();
            }

            slots.Add(i);
        }

        try
        {
            var opened = OpenTar(backupPath, password);
            if (opened.IsFailure)
            {
                return items.Select(_ => Core.Common.Result.Fail(opened.Error)).ToList();
            }

            await using var tarStream = opened.Value;
            using var tar = new TarInputStream(tarStream, Encoding.UTF8);

            // Counts distinct tar paths, not items, because duplicates are served by one read.
            var remaining = wanted.Count; // early exit once every wanted entry is handled
            TarEntry? te;
            while (remaining > 0 && (te = tar.GetNextEntry()) != null)
            {
                ct.ThrowIfCancellationRequested();
                // Remove makes a later duplicate tar entry of the same name be ignored; only the
                // first occurrence is extracted.
                if (!wanted.Remove(te.Name, out var indices))
                {
                    continue;
                }

                remaining--;
                // The first destination receives the streamed bytes; the others are file copies of
                // it, since the tar stream cannot be rewound.
                var first = items[indices[0]].LocalPath;
                try
                {
                    // The null-forgiving operator assumes localPath has a directory part; a bare
                    // root path would throw here.
                    Directory.CreateDirectory(Path.GetDirectoryName(first)!);
                    await using (var w = File.Create(first))
                    {
                        tar.CopyEntryContents(w);
                    }

                    foreach (var i in indices.Skip(1))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(items[i].LocalPath)!);
                        File.Copy(first, items[i].LocalPath, overwrite: true);
                    }

                    foreach (var i in indices)
                    {
                        results[i] = Core.Common.Result.Ok();
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    foreach (var i in indices)
                    {
                        results[i] = Core.Common.Result.Fail("extract failed: " + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            for (var i = 0; i < results.Length; i++)
            {
                // Items already extracted keep their Ok result; only undecided ones take the
                // stream error.
                results[i] ??= Core.Common.Result.Fail("extract failed: " + ex.Message);
            }
        }

        for (var i = 0; i < results.Length; i++)
        {
            results[i] ??= Core.Common.Result.Fail("entry not found in backup: " + items[i].Entry.LogicalPath);
        }

        return results.Select(r => r!.Value).ToList();
    }

    /// <summary>
    /// Streams the tar out of the .ab file: reads the 4-line ASCII header, decrypts if
    /// needed (AES-256 with the owner's password — PBKDF2-HMAC-SHA1 + AES-CBC/PKCS7),
    /// then zlib-inflates if the body is compressed. The caller owns the returned stream.
    /// </summary>
    private static Core.Common.Result<Stream> OpenTar(string abPath, string? password)
    {
        // The file stream is handed to the caller on success, so it is disposed here only on
        // failure paths.
        FileStream fs = File.OpenRead(abPath);
        try
        {
            // All four header lines are read before the magic is checked, so a non-backup file is
            // consumed but then rejected.
            var magic = ReadLine(fs);
            var version = ReadLine(fs);
            var compressed = ReadLine(fs);
            var enc = ReadLine(fs);
            if (!magic.StartsWith("ANDROID BACKUP", StringComparison.Ordinal))
            {
                fs.Dispose();
                return Core.Common.Result.Fail<Stream>("not an Android backup (bad header)");
            }

            // An unparsable version leaves 0, which selects the v1 (low-byte) password handling.
            _ = int.TryParse(version, out var verInt);

            Stream body = fs;
            // "none" is matched case-insensitively, but "AES-256" only exactly.
            if (!enc.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                if (!enc.Equals("AES-256", StringComparison.Ordinal))
                {
                    fs.Dispose();
                    return Core.Common.Result.Fail<Stream>($"unsupported .ab encryption '{enc}'");
                }

                var decrypted = OpenDecrypted(fs, password, verInt);
                if (decrypted.IsFailure)
                {
                    fs.Dispose();
                    return decrypted;
                }

                body = decrypted.Value;
            }

            // Compression wraps the decrypted stream: the body was compressed before it was
            // encrypted.
            return Core.Common.Result.Ok(compressed.Trim() == "1" ? new InflaterInputStream(body) : body);
        }
        catch
        {
            fs.Dispose();
            throw;
        }
    }

    /// <summary>
    /// AES-256 .ab: hex user salt + hex checksum salt + rounds + hex IV + hex-wrapped
    /// master key, CBC body. The user password is stretched by PBKDF2 (version ≥ 2 uses
    /// UTF-8; v1 keeps only the low byte of each char). The wrapped master key carries a
    /// trailing checksum of the master key, so a wrong password is detected before a
    /// single byte of tar is read.
    /// </summary>
    private static Core.Common.Result<Stream> OpenDecrypted(Stream fs, string? password, int version)
    {
        // Empty and null passwords are both rejected before any key derivation.
        if (string.IsNullOrEmpty(password))
        {
            return Core.Common.Result.Fail<Stream>(
                "Encrypted .ab backup — enter the owner's backup password in the scan options to decrypt it.");
        }

        byte[] salt, checksumSalt, iv, blob;
        int rounds;
        try
        {
            salt = Convert.FromHexString(ReadLine(fs));
            checksumSalt = Convert.FromHexString(ReadLine(fs));
            rounds = int.Parse(ReadLine(fs), CultureInfo.InvariantCulture);
            iv = Convert.FromHexString(ReadLine(fs));
            blob = Convert.FromHexString(ReadLine(fs));
        }
        catch (FormatException)
        {
            return Core.Common.Result.Fail<Stream>("encrypted .ab header is malformed");
        }

        // Zero or negative rounds would make PBKDF2 throw; a 16-byte IV is the AES block size.
        if (rounds <= 0 || iv.Length != 16)
        {
            return Core.Common.Result.Fail<Stream>("encrypted .ab header is malformed");
        }

        var utf8 = version >= 2;
        var pwChars = utf8
            ? Encoding.UTF8.GetBytes(password)
            : password.Select(c => (byte)c).ToArray(); // only valid for low-Latin passwords — v1 quirk

        // 32 bytes from PBKDF2 gives an AES-256 key.
        var aesKey = BackupCrypto.Pbkdf2(pwChars, salt, rounds, HashAlgorithmName.SHA1, 32);
        CryptographicOperations.ZeroMemory(pwChars);

        byte[] plainBlob;
        try
        {
            using var keyDec = BackupCrypto.CbcDecryptor(aesKey, iv, PaddingMode.PKCS7);
            plainBlob = keyDec.TransformFinalBlock(blob, 0, blob.Length);
        }
        catch (CryptographicException)
        {
            // A PKCS7 padding failure here is the usual sign of a wrong password.
            return Core.Common.Result.Fail<Stream>("The backup password is incorrect.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(aesKey);
        }

        try
        {
            // blob: byte ivLen|iv, byte mkLen|mk, byte cksumLen|cksum
            var p = 0;
            // Each field is one length byte then that many bytes, so a field is at most 255 bytes.
            byte[] Next()
            {
                if (p >= plainBlob.Length)
                {
                    throw new FormatException();
                }

                var n = plainBlob[p++];
                // Bounds check stops a garbage blob, e.g. from a wrong password that happened to
                // pad correctly, from reading past the end.
                if (p + n > plainBlob.Length)
                {
                    throw new FormatException();
                }

                var chunk = plainBlob.AsSpan(p, n).ToArray();
                p += n;
                return chunk;
            }

            byte[] mkIv, mk, checksum;
            try
            {
                mkIv = Next();
                mk = Next();
                checksum = Next();
            }
            catch (FormatException)
            {
                return Core.Common.Result.Fail<Stream>("The backup password is incorrect.");
            }

            var expected = MasterKeyChecksum(mk, checksumSalt, rounds, utf8);
            // Constant-time comparison; a mismatch is reported the same way as a padding failure.
            if (mkIv.Length != 16 || !CryptographicOperations.FixedTimeEquals(expected, checksum))
            {
                return Core.Common.Result.Fail<Stream>("The backup password is incorrect.");
            }

            // The CryptoStream owns fs from here, so disposing the returned stream also closes the
            // file.
            var bodyStream = new CryptoStream(fs, BackupCrypto.CbcDecryptor(mk, mkIv, PaddingMode.PKCS7),
                CryptoStreamMode.Read);
            return Core.Common.Result.Ok<Stream>(bodyStream);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBlob);
        }
    }

    /// <summary>
    /// The checksum stored with the wrapped master key: PBKDF2-HMAC-SHA1 of the master key
    /// (for version ≥ 2 each byte is widened as a signed char and UTF-8 encoded; v1 uses
    /// the raw bytes) with the given salt and rounds.
    /// </summary>
    internal static byte[] MasterKeyChecksum(byte[] mk, byte[] salt, int rounds, bool utf8)
    {
        // The cast to sbyte then char maps 0x80..0xFF to U+FF80..U+FFFF, e.g. byte 0x90 becomes
        // U+FF90, encoded as three UTF-8 bytes.
        var mkChars = utf8
            ? Encoding.UTF8.GetBytes(mk.Select(b => (char)(sbyte)b).ToArray())
            : (byte[])mk.Clone();
        try
        {
            return BackupCrypto.Pbkdf2(mkChars, salt, rounds, HashAlgorithmName.SHA1, 32);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(mkChars);
        }
    }

    /// <summary>
    /// Reads byte by byte so the stream stays positioned just after the newline for the body; each
    /// byte is taken as one char and a trailing '\r' would be kept.
    /// </summary>
    private static string ReadLine(Stream s)
    {
        var sb = new StringBuilder();
        int b;
        while ((b = s.ReadByte()) != -1 && b != '\n')
        {
            sb.Append((char)b);
        }

        return sb.ToString();
    }
}
