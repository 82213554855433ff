using System.Security.Cryptography;
using System.Text;
using GalteNia.Core.Abstractions;
using GalteNia.Engine;
using GalteNia.Engine.Backups;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Engine;

public class IosBackupParserTests
{
    private static IBackupParser Parser(string backup) =>
        new ServiceCollection().AddLogging().AddGalteNiaEngine().BuildServiceProvider()
            .GetRequiredService<IEnumerable<IBackupParser>>().First(p => p.CanParse(backup));

    private const string Plist = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\">{0}</plist>";

    /// <summary>A backup folder: Info.plist, Manifest.plist, Manifest.db, and each file under its id's first two hex digits.</summary>
    private static string MakeBackup(params (string Domain, string Path, byte[] Content)[] files)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "Info.plist"), string.Format(Plist, "<dict><key>Product Type</key><string>iPhone14,2</string></dict>"));
        File.WriteAllText(Path.Combine(dir, "Manifest.plist"), string.Format(Plist, "<dict><key>IsEncrypted</key><false/></dict>"));
        using var db = new SqliteConnection($"Data Source={Path.Combine(dir, "Manifest.db")};Pooling=False");
        db.Open();
        using var create = db.CreateCommand();
        create.CommandText = "CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB)";
        create.ExecuteNonQuery();
        foreach (var (domain, path, content) in files)
        {
            var id = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(domain + "-" + path)));
            Directory.CreateDirectory(Path.Combine(dir, id[..2]));
            File.WriteAllBytes(Path.Combine(dir, id[..2], id), content);
            // The file's properties as a keyed archive: $top.root points at the MBFile object.
            var props = string.Format(Plist, "<dict><key>$archiver</key><string>NSKeyedArchiver</string><key>$top</key><dict><key>root</key>"
                + "<dict><key>CF$UID</key><integer>1</integer></dict></dict><key>$objects</key><array><string>$null</string>"
                + $"<dict><key>Size</key><integer>{content.Length}</integer><key>ProtectionClass</key><integer>3</integer></dict></array></dict>");
            using var insert = db.CreateCommand();
            insert.CommandText = "INSERT INTO Files VALUES ($id, $domain, $path, 1, $file)";
            insert.Parameters.AddWithValue("$id", id);
            insert.Parameters.AddWithValue("$domain", domain);
            insert.Parameters.AddWithValue("$path", path);
            insert.Parameters.AddWithValue("$file", Encoding.UTF8.GetBytes(props));
            insert.ExecuteNonQuery();
        }
        return dir;
    }

    [Fact]
    public async Task Lists_a_backup_folder_and_extracts_a_file()
    {
        var sms = Encoding.UTF8.GetBytes("SQLite format 3\0 not really");
        var backup = MakeBackup(("HomeDomain", "Library/SMS/sms.db", sms), ("CameraRollDomain", "Media/DCIM/100APPLE/IMG_0001.JPG", [1, 2, 3]));
        var parser = Parser(backup);
        Assert.IsType<IosBackupParser>(parser);

        var listed = await parser.EnumerateAsync(backup);

        Assert.True(listed.IsSuccess, listed.Error);
        var entry = Assert.Single(listed.Value!, e => e.LogicalPath == "HomeDomain/Library/SMS/sms.db");
        Assert.Equal(sms.Length, entry.SizeBytes);
        Assert.False(entry.IsEncrypted);
        Assert.Equal(2, listed.Value!.Count);

        var local = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out", "sms.db");
        var extracted = await parser.ExtractEntryAsync(backup, entry, local);

        Assert.True(extracted.IsSuccess, extracted.Error);
        Assert.Equal(sms, File.ReadAllBytes(local));
    }
}
