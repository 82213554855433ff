using System.IO.Compression;
using System.Text;
using GalteNia.Core.Devices;

namespace GalteNia.Tests.Core;

public class ImportedSourceDetectorTests
{
    /// <summary>
    /// One temp folder is shared by every row and helper; Sources writes its files into it.
    /// </summary>
    private static readonly string Dir = Directory.CreateTempSubdirectory("gn-detect-").FullName;

    private static string File(string name, byte[] bytes)
    {
        var path = Path.Combine(Dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// GetBytes writes no byte-order mark, so magic text such as "ANDROID BACKUP" starts at byte 0.
    /// </summary>
    private static string Text(string name, string text) => File(name, Encoding.UTF8.GetBytes(text));

    private static string Zip(string name, params string[] entries)
    {
        var path = Path.Combine(Dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Every entry gets the same vCard body; only entry names tell the archives apart.
        foreach (var entry in entries)
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write("BEGIN:VCARD\nFN:Ann\nEND:VCARD\n");
        return path;
    }

    /// <summary>
    /// Offsets follow the FAT BIOS Parameter Block, and the 0x55AA signature must sit at 510 for a
    /// disk image to be recognised.
    /// </summary>
    private static byte[] FatBootSector()
    {
        var b = new byte[512];
        b[0] = 0xEB; b[1] = 0x3C; b[2] = 0x90;
        Encoding.ASCII.GetBytes("MSDOS5.0").CopyTo(b, 3);
        b[11] = 0x00; b[12] = 0x02; // 512 bytes per sector
        b[13] = 4; b[14] = 1; b[16] = 2; b[19] = 0x00; b[20] = 0x40; b[21] = 0xF8; b[22] = 8;
        Encoding.ASCII.GetBytes("FAT16   ").CopyTo(b, 54);
        b[510] = 0x55; b[511] = 0xAA;
        return b;
    }

    public static TheoryData<string, ImportedSourceKind> Sources()
    {
        var ios = Path.Combine(Dir, "iosbackup");
        // Made before the rows: the iosbackup and Takeout folders are only told apart by these
        // files, and phone.zip is the dump the .ufd row names.
        File("iosbackup/Manifest.db", [1]);
        File("Takeout/archive_browser.html", [1]);
        Zip("phone.zip", "data/data/com.example/files/a.txt");
        return new()
        {
            { Text("phone.ab", "ANDROID BACKUP\n5\n1\nnone\n"), ImportedSourceKind.AndroidBackup },
            { Zip("case.ufdr", "report.xml"), ImportedSourceKind.CellebriteReport },
            { Path.Combine(Dir, "Takeout"), ImportedSourceKind.GoogleTakeout },
            { Zip("takeout-20240101.zip", "Takeout/Contacts/all.vcf"), ImportedSourceKind.GoogleTakeout },
            { File("case.xry", [.. "XRY\0"u8, .. new byte[60]]), ImportedSourceKind.XryContainer },
            { File("sdcard.dat", FatBootSector()), ImportedSourceKind.DiskImage },
            { Text("contacts.vcf", "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Ann\r\nEND:VCARD\r\n"), ImportedSourceKind.LegacyPhoneBackup },
            { Zip("phone.nbf", "contacts/1.vcf"), ImportedSourceKind.LegacyPhoneBackup },
            { ios, ImportedSourceKind.IosBackup },
            { Text("oxygen.xml", "<?xml version=\"1.0\"?>\n<OxygenForensicExport><Contacts/></OxygenForensicExport>"), ImportedSourceKind.OxygenReport },
            { Text("xry.xml", "<?xml version=\"1.0\"?>\n<XRYExport><Contacts/></XRYExport>"), ImportedSourceKind.XryReport },
            { Text("phone.ufd", "[General]\r\nVendor=Phone\r\n[Dumps]\r\nFileDump=phone.zip\r\n"), ImportedSourceKind.FileSystemDump },
        };
    }

    [Theory]
    [MemberData(nameof(Sources), DisableDiscoveryEnumeration = true)]
    public void EachSourceOpensAsItsKind(string path, ImportedSourceKind kind)
    {
        var resolved = ImportedSourceDetector.Resolve(path);

        Assert.True(resolved.IsSuccess, resolved.Error);
        var device = ImportedSourceDetector.ToDevice(resolved.Value.Path, resolved.Value.Kind);
        Assert.Equal(kind, device.ImportedKind);
        // A .ufd must resolve to the dump it names, not to itself.
        if (path.EndsWith(".ufd")) Assert.Equal("phone.zip", Path.GetFileName(device.ImportedPath));
    }

    [Fact]
    public void EmptyUnknownAndClosedFilesAreRefusedWithTheirReason()
    {
        Assert.Contains("is empty", ImportedSourceDetector.Resolve(File("empty.bin", [])).Error);
        Assert.Contains("is not a backup", ImportedSourceDetector.Resolve(Text("notes.txt", "shopping list")).Error);
        // A known but unsupported format gets a message naming it rather than the generic "is not
        // a backup".
        Assert.Contains("Oxygen Forensic backups", ImportedSourceDetector.Resolve(File("case.ofb", [1, 2, 3])).Error);
    }
}
