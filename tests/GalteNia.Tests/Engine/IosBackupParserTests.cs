using System.Security.Cryptography;
using System.Text;
using GalteNia.Core.Abstractions;
using GalteNia.Engine.Backups;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace GalteNia.Tests.Engine;

public class IosBackupParserTests
{
    /// <summary>
    /// This picks the parser the same way the program does: the first registered one that accepts
    /// the folder.
    /// </summary>
    private static IBackupParser Parser(string backup) =>
        EngineServices.Build()
            .GetRequiredService<IEnumerable<IBackupParser>>().First(p => p.CanParse(backup));

    /// <summary>
    /// The {0} placeholder takes the plist body. Braces inside the body are safe because only this
    /// template is parsed as a format string.
    /// </summary>
    private const string Plist = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\">{0}</plist>";

    /// <summary>
    /// A backup folder: Info.plist, Manifest.plist, Manifest.db, and each file under its id's first two hex digits.
    /// With a password, the files and Manifest.db are encrypted as from iOS 10.2: a keybag whose class 3 key is
    /// wrapped with the password's key, which in turn wraps each file's key.
    /// </summary>
    internal static string MakeBackup(string? password, params (string Domain, string Path, byte[] Content)[] files)
    {
        var dir = EngineServices.TempDir();
        File.WriteAllText(Path.Combine(dir, "Info.plist"), string.Format(Plist, "<dict><key>Product Type</key><string>iPhone14,2</string></dict>"));
        // The class 3 key wraps the manifest key and every file key. It is itself wrapped with the
        // password's key in the keybag.
        byte[] classKey = RandomNumberGenerator.GetBytes(32);
        // Protection class 3, little-endian, then the key wrapped with the class key.
        byte[] WrapForClass(byte[] key) => [3, 0, 0, 0, .. Wrap(classKey, key)];
        byte[] Encrypt(byte[] plain, byte[] key)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            // CBC with a zero IV and the default PKCS7 padding. Size in the file properties
            // records the plain length.
            return aes.EncryptCbc(plain, new byte[16]);
        }

        // With a password, the database is built outside the backup. Only its encrypted copy goes
        // in as Manifest.db.
        var dbPath = Path.Combine(password is null ? dir : EngineServices.TempDir(), "Manifest.db");
        // Pooling=False makes sure the file is closed on dispose. The file is read back afterwards
        // to be encrypted.
        using (var db = new SqliteConnection($"Data Source={dbPath};Pooling=False"))
        {
            db.Open();
            using var create = db.CreateCommand();
            create.CommandText = "CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB)";
            create.ExecuteNonQuery();
            foreach (var (domain, path, content) in files)
            {
                // The file id is the lower-case SHA-1 hex of "domain-path". Its first two
                // characters name the subfolder.
                var id = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(domain + "-" + path)));
                var fileKey = RandomNumberGenerator.GetBytes(32);
                Directory.CreateDirectory(Path.Combine(dir, id[..2]));
                // Each file gets its own random key, and the wrapped key is stored in the file's
                // properties.
                File.WriteAllBytes(Path.Combine(dir, id[..2], id), password is null ? content : Encrypt(content, fileKey));
                // The file's properties as a keyed archive: $top.root points at the MBFile object.
                var props = string.Format(Plist, "<dict><key>$archiver</key><string>NSKeyedArchiver</string><key>$top</key><dict><key>root</key>"
                    + "<dict><key>CF$UID</key><integer>1</integer></dict></dict><key>$objects</key><array><string>$null</string>"
                    + $"<dict><key>Size</key><integer>{content.Length}</integer><key>ProtectionClass</key><integer>3</integer>"
                    + "<key>EncryptionKey</key><dict><key>CF$UID</key><integer>2</integer></dict></dict>"
                    + $"<dict><key>NS.data</key><data>{Convert.ToBase64String(WrapForClass(fileKey))}</data></dict></array></dict>");
                using var insert = db.CreateCommand();
                insert.CommandText = "INSERT INTO Files VALUES ($id, $domain, $path, 1, $file)";
                insert.Parameters.AddWithValue("$id", id);
                insert.Parameters.AddWithValue("$domain", domain);
                insert.Parameters.AddWithValue("$path", path);
                insert.Parameters.AddWithValue("$file", Encoding.UTF8.GetBytes(props));
                insert.ExecuteNonQuery();
            }
        }
        // An unencrypted backup carries no keybag and no manifest key.
        if (password is null)
        {
            File.WriteAllText(Path.Combine(dir, "Manifest.plist"), string.Format(Plist, "<dict><key>IsEncrypted</key><false/></dict>"));
            return dir;
        }

        var manifestKey = RandomNumberGenerator.GetBytes(32);
        // The whole database is encrypted with the manifest key, which is stored wrapped under
        // class 3 as ManifestKey.
        File.WriteAllBytes(Path.Combine(dir, "Manifest.db"), Encrypt(File.ReadAllBytes(dbPath), manifestKey));
        byte[] salt = RandomNumberGenerator.GetBytes(20), dpsl = RandomNumberGenerator.GetBytes(20);
        // The password goes through PBKDF2-SHA256 with DPSL and then PBKDF2-SHA1 with SALT. Both
        // use 10 rounds, matching the DPIC and ITER tags.
        var passcodeKey = Rfc2898DeriveBytes.Pbkdf2(
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), dpsl, 10, HashAlgorithmName.SHA256, 32),
            salt, 10, HashAlgorithmName.SHA1, 32);
        var keybag = new MemoryStream();
        // Each keybag tag is four ASCII characters, a 4-byte big-endian length, then the value.
        void Tag(string tag, byte[] value)
        {
            keybag.Write(Encoding.ASCII.GetBytes(tag));
            keybag.Write(BitConverter.GetBytes(value.Length).Reverse().ToArray());
            keybag.Write(value);
        }
        byte[] Int(int v) => BitConverter.GetBytes(v).Reverse().ToArray();
        // The header tags come first. The second UUID opens the class key record, whose WPKY holds
        // the class key wrapped with the password's key.
        Tag("VERS", Int(4)); Tag("TYPE", Int(1)); Tag("UUID", new byte[16]); Tag("WRAP", Int(0));
        Tag("SALT", salt); Tag("ITER", Int(10)); Tag("DPIC", Int(10)); Tag("DPSL", dpsl);
        Tag("UUID", new byte[16]); Tag("CLAS", Int(3)); Tag("WRAP", Int(2)); Tag("KTYP", Int(0)); Tag("WPKY", Wrap(passcodeKey, classKey));
        File.WriteAllText(Path.Combine(dir, "Manifest.plist"), string.Format(Plist, "<dict><key>IsEncrypted</key><true/>"
            + $"<key>BackupKeyBag</key><data>{Convert.ToBase64String(keybag.ToArray())}</data>"
            + $"<key>ManifestKey</key><data>{Convert.ToBase64String(WrapForClass(manifestKey))}</data></dict>"));
        return dir;
    }

    /// <summary>
    /// This is the AES key wrap from BouncyCastle, whose output is 8 bytes longer than the key.
    /// </summary>
    private static byte[] Wrap(byte[] kek, byte[] key)
    {
        var engine = new AesWrapEngine();
        engine.Init(true, new KeyParameter(kek));
        return engine.Wrap(key, 0, key.Length);
    }

    [Fact]
    public async Task Lists_a_backup_folder_and_extracts_a_file()
    {
        // The bytes only look like a SQLite header. Extraction must copy them unchanged.
        var sms = Encoding.UTF8.GetBytes("SQLite format 3\0 not really");
        var backup = MakeBackup(null, ("HomeDomain", "Library/SMS/sms.db", sms), ("CameraRollDomain", "Media/DCIM/100APPLE/IMG_0001.JPG", [1, 2, 3]));
        var parser = Parser(backup);
        Assert.IsType<IosBackupParser>(parser);

        var listed = await parser.EnumerateAsync(backup);

        Assert.True(listed.IsSuccess, listed.Error);
        var entry = Assert.Single(listed.Value!, e => e.LogicalPath == "HomeDomain/Library/SMS/sms.db");
        Assert.Equal(sms.Length, entry.SizeBytes);
        Assert.False(entry.IsEncrypted);
        // Both files are listed, not only the one matched above.
        Assert.Equal(2, listed.Value!.Count);

        var local = Path.Combine(EngineServices.TempDir(), "out", "sms.db");
        var extracted = await parser.ExtractEntryAsync(backup, entry, local);

        Assert.True(extracted.IsSuccess, extracted.Error);
        Assert.Equal(sms, File.ReadAllBytes(local));
    }

    [Fact]
    public async Task An_encrypted_backup_opens_only_with_its_password()
    {
        var notes = Encoding.UTF8.GetBytes("meeting moved to friday");
        var backup = MakeBackup("secret", ("HomeDomain", "Library/Notes/notes.sqlite", notes));
        var parser = Parser(backup);

        // Without a password, listing fails. A wrong password must give exactly this message.
        Assert.True((await parser.EnumerateAsync(backup)).IsFailure);
        Assert.Equal("The backup password is incorrect.", (await parser.EnumerateAsync(backup, "wrong")).Error);
        var listed = await parser.EnumerateAsync(backup, "secret");

        Assert.True(listed.IsSuccess, listed.Error);
        var entry = Assert.Single(listed.Value!);
        Assert.True(entry.IsEncrypted);
        // The entry carries the unwrapped file key, so extraction takes no password.
        Assert.NotNull(entry.DecryptionKey);
        var local = Path.Combine(EngineServices.TempDir(), "notes.sqlite");
        var extracted = await parser.ExtractEntryAsync(backup, entry, local);
        Assert.True(extracted.IsSuccess, extracted.Error);
        Assert.Equal(notes, File.ReadAllBytes(local));
    }
}
