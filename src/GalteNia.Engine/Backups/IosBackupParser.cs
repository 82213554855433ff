using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using Microsoft.Data.Sqlite;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace GalteNia.Engine.Backups;

/// <summary>
/// iTunes / Finder backup folders. Manifest.db (iOS 10 and later) or Manifest.mbdb (iOS 5 to 9)
/// lists every file by domain and path; its content is stored under its 40-hex id (in a folder
/// named for the id's first two digits from iOS 10 on). An encrypted backup carries its keybag in
/// Manifest.plist: the password unlocks the class keys, which unwrap each file's own AES key
/// (and, from iOS 10.2, the key of Manifest.db itself). The backup is never changed.
/// </summary>
public sealed class IosBackupParser : IBackupParser
{
    private const string PasswordNeeded =
        "Encrypted iOS backup — enter the owner's backup password in the scan options to decrypt it.";

    public string FormatName => "iTunes/Finder backup (iOS)";

    public bool CanParse(string backupPath) =>
        Directory.Exists(backupPath)
        && (File.Exists(Path.Combine(backupPath, "Manifest.db")) || File.Exists(Path.Combine(backupPath, "Manifest.mbdb")));

    /// <summary>
    /// Lists every regular file. An encrypted backup without its password still lists (with no
    /// per-file keys) when only its files are encrypted; from iOS 10.2 the list itself is
    /// encrypted and needs the password.
    /// </summary>
    public async Task<Result<IReadOnlyList<BackupEntry>>> EnumerateAsync(
        string backupPath, string? password = null, CancellationToken ct = default)
    {
        string? decryptedDb = null;
        try
        {
            var plistPath = Path.Combine(backupPath, "Manifest.plist");
            var manifest = File.Exists(plistPath)
                ? await PropertyList.ParseFileAsync(plistPath, ct).ConfigureAwait(false) as Dictionary<string, object?>
                : null;
            bool encrypted = manifest?.GetValueOrDefault("IsEncrypted") is true;

            Dictionary<uint, byte[]>? classKeys = null;
            if (encrypted && password is not null)
            {
                if (manifest!.GetValueOrDefault("BackupKeyBag") is not byte[] keybag)
                    return Result.Fail<IReadOnlyList<BackupEntry>>("Manifest.plist holds no keybag");
                classKeys = UnlockKeybag(keybag, password);
                if (classKeys is null) return Result.Fail<IReadOnlyList<BackupEntry>>("The backup password is incorrect.");
            }

            var db = Path.Combine(backupPath, "Manifest.db");
            if (!File.Exists(db))
                return Result.Ok<IReadOnlyList<BackupEntry>>(Mbdb(await File.ReadAllBytesAsync(Path.Combine(backupPath, "Manifest.mbdb"), ct).ConfigureAwait(false),
                    encrypted, classKeys, ct));

            // From iOS 10.2 Manifest.db is itself encrypted under ManifestKey.
            if (encrypted && manifest!.GetValueOrDefault("ManifestKey") is byte[] manifestKey)
            {
                if (classKeys is null) return Result.Fail<IReadOnlyList<BackupEntry>>(PasswordNeeded);
                var key = FileKey(manifestKey, classKeys);
                if (key is null) return Result.Fail<IReadOnlyList<BackupEntry>>("the key of Manifest.db could not be unwrapped");
                decryptedDb = SecureTemp.NewFilePath("manifest-", ".db");
                await DecryptAsync(db, decryptedDb, key, 0, ct).ConfigureAwait(false);
                db = decryptedDb;
            }
            return Result.Ok<IReadOnlyList<BackupEntry>>(await ManifestDbAsync(db, encrypted, classKeys, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result.Fail<IReadOnlyList<BackupEntry>>("iOS backup parse failed: " + ex.Message);
        }
        finally
        {
            if (decryptedDb is not null) File.Delete(decryptedDb);
        }
    }

    public async Task<Result> ExtractEntryAsync(
        string backupPath, BackupEntry entry, string localPath, string? password = null, CancellationToken ct = default)
        => (await ExtractManyAsync(backupPath, [(entry, localPath)], password, ct).ConfigureAwait(false))[0];

    /// <summary>
    /// Copies each entry out, decrypting encrypted ones with their recorded key or, when none was
    /// recorded, with the key found by listing the backup once with the password.
    /// </summary>
    public async Task<IReadOnlyList<Result>> ExtractManyAsync(
        string backupPath, IReadOnlyList<(BackupEntry Entry, string LocalPath)> items, string? password = null,
        CancellationToken ct = default)
    {
        Dictionary<string, BackupEntry>? keyed = null;
        if (password is not null && items.Any(i => i.Entry.IsEncrypted && i.Entry.DecryptionKey is null))
        {
            var listed = await EnumerateAsync(backupPath, password, ct).ConfigureAwait(false);
            if (listed.IsFailure) return items.Select(_ => Result.Fail(listed.Error!)).ToList();
            keyed = new Dictionary<string, BackupEntry>(StringComparer.Ordinal);
            foreach (var e in listed.Value!) keyed.TryAdd(e.LogicalPath, e);
        }

        var results = new List<Result>(items.Count);
        foreach (var (entry, localPath) in items)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var source = ContentPath(backupPath, entry);
                if (source is null)
                {
                    results.Add(Result.Fail("entry not found in backup: " + entry.LogicalPath));
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                if (!entry.IsEncrypted)
                {
                    File.Copy(source, localPath, overwrite: true);
                    results.Add(Result.Ok());
                    continue;
                }
                var key = entry.DecryptionKey ?? keyed?.GetValueOrDefault(entry.LogicalPath)?.DecryptionKey;
                if (key is null)
                {
                    results.Add(Result.Fail(password is null ? PasswordNeeded : "no key for " + entry.LogicalPath));
                    continue;
                }
                await DecryptAsync(source, localPath, key, entry.SizeBytes, ct).ConfigureAwait(false);
                results.Add(Result.Ok());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                results.Add(Result.Fail("extract failed: " + ex.Message));
            }
        }
        return results;
    }

    /// <summary>The stored file of an entry: by its id, else by the SHA-1 of "domain-path" every version names it by.</summary>
    private static string? ContentPath(string backupPath, BackupEntry entry)
    {
        // The logical path is "domain/relative path"; no domain holds a '/'.
        var parts = entry.LogicalPath.Split('/', 2);
        var id = entry.FileId ?? FileId(parts[0], parts.ElementAtOrDefault(1) ?? "");
        if (id.Length < 2) return null;
        return new[] { Path.Combine(backupPath, id[..2], id), Path.Combine(backupPath, id) }.FirstOrDefault(File.Exists);
    }

    private static string FileId(string domain, string relativePath) =>
        Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(domain + "-" + relativePath)));

    private static async Task<List<BackupEntry>> ManifestDbAsync(string db, bool encrypted, Dictionary<uint, byte[]>? classKeys,
        CancellationToken ct)
    {
        var b = new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        await using var conn = new SqliteConnection(b.ToString());
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // flags 1 is a regular file; 2 a folder, 4 a link.
        cmd.CommandText = "SELECT fileID, domain, relativePath, file FROM Files WHERE flags = 1";
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<BackupEntry>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            long size = 0;
            byte[]? wrapped = null;
            // The file column is a keyed archive of the file's properties.
            if (!r.IsDBNull(3) && NsKeyedArchive.TryOpen(PropertyList.Parse((byte[])r.GetValue(3))) is { } props)
            {
                size = props.Get("Size") as long? ?? 0;
                var key = props.Get("EncryptionKey");
                wrapped = key as byte[] ?? (key is Dictionary<string, object?> data ? props.Resolve(data.GetValueOrDefault("NS.data")) as byte[] : null);
            }
            var domain = r.GetString(1);
            list.Add(new BackupEntry
            {
                LogicalPath = domain + "/" + r.GetString(2),
                Domain = domain,
                SizeBytes = size,
                FileId = r.GetString(0),
                IsEncrypted = encrypted,
                DecryptionKey = wrapped is null || classKeys is null ? null : FileKey(wrapped, classKeys),
            });
        }
        return list;
    }

    /// <summary>Manifest.mbdb: "mbdb" 5 0, then one record per file, domain, path and link first.</summary>
    private static List<BackupEntry> Mbdb(byte[] d, bool encrypted, Dictionary<uint, byte[]>? classKeys, CancellationToken ct)
    {
        if (d.Length < 6 || !d.AsSpan(0, 4).SequenceEqual("mbdb"u8)) throw new FormatException("not a Manifest.mbdb");
        int p = 6;
        // Strings are a 16-bit big-endian length, 0xFFFF for none.
        byte[]? Bytes()
        {
            int n = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p, 2));
            p += 2;
            if (n == 0xFFFF) return null;
            var v = d.AsSpan(p, n).ToArray();
            p += n;
            return v;
        }
        string Text() => Bytes() is { } b ? Encoding.UTF8.GetString(b) : "";

        var list = new List<BackupEntry>();
        while (p < d.Length)
        {
            ct.ThrowIfCancellationRequested();
            string domain = Text(), path = Text();
            Bytes(); // link target
            Bytes(); // data hash
            var wrapped = Bytes();
            int mode = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p, 2));
            // mode, inode, uid, gid, three times, then the size.
            long size = (long)BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(p + 30, 8));
            int properties = d[p + 39];
            p += 40;
            for (int i = 0; i < properties; i++) { Bytes(); Bytes(); }
            if ((mode & 0xF000) != 0x8000) continue;
            list.Add(new BackupEntry
            {
                LogicalPath = domain + "/" + path,
                Domain = domain,
                SizeBytes = size,
                FileId = FileId(domain, path),
                IsEncrypted = encrypted,
                DecryptionKey = wrapped is null || classKeys is null ? null : FileKey(wrapped, classKeys),
            });
        }
        return list;
    }

    /// <summary>A file's AES key: 4 bytes little-endian protection class, then the key wrapped with that class's key.</summary>
    private static byte[]? FileKey(byte[] wrapped, Dictionary<uint, byte[]> classKeys) =>
        wrapped.Length > 4 && classKeys.TryGetValue(BinaryPrimitives.ReadUInt32LittleEndian(wrapped), out var classKey)
            ? Unwrap(classKey, wrapped[4..])
            : null;

    /// <summary>
    /// The keybag's class keys, unwrapped with the key derived from the password; null when the
    /// password is wrong. From iOS 10.2 the password goes through PBKDF2-SHA256 (DPSL, DPIC)
    /// before PBKDF2-SHA1 (SALT, ITER).
    /// </summary>
    private static Dictionary<uint, byte[]>? UnlockKeybag(byte[] keybag, string password)
    {
        var top = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var classes = new List<Dictionary<string, byte[]>>();
        Dictionary<string, byte[]>? current = null;
        // Tag, 32-bit big-endian length, value. The first UUID is the keybag's own; each later one starts a class.
        for (int p = 0; p + 8 <= keybag.Length;)
        {
            string tag = Encoding.ASCII.GetString(keybag, p, 4);
            int n = (int)BinaryPrimitives.ReadUInt32BigEndian(keybag.AsSpan(p + 4));
            var value = keybag.AsSpan(p + 8, n).ToArray();
            p += 8 + n;
            if (tag == "UUID" && top.ContainsKey("UUID")) classes.Add(current = new Dictionary<string, byte[]>(StringComparer.Ordinal));
            (current ?? top)[tag] = value;
        }
        static int Int(byte[] v) => (int)BinaryPrimitives.ReadUInt32BigEndian(v);

        byte[] secret = Encoding.UTF8.GetBytes(password);
        if (top.TryGetValue("DPSL", out var dpsl))
            secret = BackupCrypto.Pbkdf2(secret, dpsl, Int(top["DPIC"]), HashAlgorithmName.SHA256, 32);
        var passcodeKey = BackupCrypto.Pbkdf2(secret, top["SALT"], Int(top["ITER"]), HashAlgorithmName.SHA1, 32);

        var keys = new Dictionary<uint, byte[]>();
        foreach (var c in classes)
        {
            // Only keys wrapped with the passcode alone (WRAP 2) can be opened off the device.
            if (!c.TryGetValue("CLAS", out var clas) || !c.TryGetValue("WPKY", out var wpky)
                || !c.TryGetValue("WRAP", out var wrap) || Int(wrap) != 2) continue;
            var key = Unwrap(passcodeKey, wpky);
            if (key is null) return null;
            keys[(uint)Int(clas)] = key;
        }
        return keys;
    }

    /// <summary>RFC 3394 AES key unwrap; null when the integrity check fails (a wrong key).</summary>
    private static byte[]? Unwrap(byte[] kek, byte[] wrapped)
    {
        var engine = new AesWrapEngine();
        engine.Init(false, new KeyParameter(kek));
        try { return engine.Unwrap(wrapped, 0, wrapped.Length); }
        catch (InvalidCipherTextException) { return null; }
    }

    /// <summary>AES-256-CBC with a zero IV and PKCS7 padding, cut to the recorded size when there is one.</summary>
    private static async Task DecryptAsync(string source, string target, byte[] key, long size, CancellationToken ct)
    {
        await using (var input = File.OpenRead(source))
        await using (var plain = new CryptoStream(input, BackupCrypto.CbcDecryptor(key, new byte[16], PaddingMode.PKCS7), CryptoStreamMode.Read))
        await using (var output = File.Create(target))
            await plain.CopyToAsync(output, ct).ConfigureAwait(false);
        if (size > 0 && new FileInfo(target).Length > size)
        {
            await using var output = new FileStream(target, FileMode.Open);
            output.SetLength(size);
        }
    }
}
