using System.IO.Compression;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Tests.Devices;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Extraction;

/// <summary>Scans, fetches and archives of a stand-in Android phone served by stubs/adb.</summary>
[Collection("phones")]
public sealed class PhoneScanTests
{
    private const string Serial = "R58M12345";
    /// <summary>
    /// Bytes of the camera photo; the fetch step expects them back unchanged, along with their
    /// SHA-256.
    /// </summary>
    private static readonly byte[] Photo = [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 0xFF, 0xD9];

    private readonly PhoneFolders _phones = new();

    private static ServiceProvider Services() => ImportedSourceScanTests.Services(PhoneFolders.Stubs);

    private async Task<MobileDevice> PhoneAsync(ServiceProvider sp, bool rooted = false)
    {
        // The ".trashed-<number>-" prefix marks a recycle-bin entry; the deep scan reports it
        // under its path without that prefix.
        var folder = _phones.Android(Serial, files: new Dictionary<string, string>
        {
            ["sdcard/Download/notes.txt"] = "call Ana at five",
            ["sdcard/DCIM/.trashed-1700000000-IMG_0002.jpg"] = "old photo",
        });
        // Written as raw bytes, not through Write, so the photo content stays exactly as given.
        Directory.CreateDirectory(Path.Combine(folder, "fs/sdcard/DCIM/Camera"));
        File.WriteAllBytes(Path.Combine(folder, "fs/sdcard/DCIM/Camera/IMG_0001.jpg"), Photo);
        Db(folder, "contacts2.db", "com.android.providers.contacts", "CREATE TABLE view_data(contact_id, display_name, data1, account_type);" +
            "INSERT INTO view_data VALUES (1, 'Ana', '+15550100', 'com.google')");
        Db(folder, "calllog.db", "com.android.providers.contacts", "CREATE TABLE calls(number, type, date, duration, name);" +
            "INSERT INTO calls VALUES ('+15550100', 1, 1700000000000, 65, 'Ana')");
        Db(folder, "mmssms.db", "com.android.providers.telephony", "CREATE TABLE sms(address, body, type, date, read); CREATE TABLE pdu(_id, msg_box, date, sub);" +
            "INSERT INTO sms VALUES ('+15550100', 'see you at five', 1, 1700000100000, 1)");
        // Without the "rooted" marker, the app database and the block device below should not turn
        // up in any scan.
        if (rooted)
        {
            // su works, and /data is mounted from a block device holding a lost photo.
            PhoneFolders.Write(folder, "rooted", "");
            // Maps /data to dm-0, so a raw scan with image acquisition reads that file as the
            // userdata image.
            PhoneFolders.Write(folder, "fs/proc/mounts", "/dev/block/dm-0 /data f2fs rw 0 0\n");
            Directory.CreateDirectory(Path.Combine(folder, "fs/dev/block"));
            // 8192 zero bytes come before the JPEG, so the carved photo is expected at offset 8192
            // (asserted in the rooted test).
            File.WriteAllBytes(Path.Combine(folder, "fs/dev/block/dm-0"), [.. new byte[8192], .. ImportedSourceScanTests.Jpeg, .. new byte[4096]]);
            Db(folder, "msgstore.db", "com.whatsapp", ImportedSourceScanTests.Msgstore);
        }
        return (await sp.GetRequiredService<IDeviceMonitor>().RefreshAsync()).Single(d => d.DeviceId == Serial);
    }

    /// <summary>An app's database on the phone (the providers' ones are what the stand-in's content query reads).</summary>
    private static void Db(string phone, string name, string package, string sql)
    {
        // Same layout as on a phone: /data/data/<package>/databases.
        var dir = Path.Combine(phone, $"fs/data/data/{package}/databases");
        Directory.CreateDirectory(dir);
        ImportedSourceScanTests.MakeDatabase(Path.Combine(dir, name), sql);
    }

    [Fact]
    public async Task Deep_scan_of_the_phone_lists_its_records_media_storage_and_recycle_bin()
    {
        using var sp = Services();
        var device = await PhoneAsync(sp);
        var scanned = await sp.GetRequiredService<IRecoveryEngine>().ScanAsync(new ScanRequest
        {
            DeviceId = device.DeviceId, Mode = ScanMode.Deep,
            OutputDirectory = Path.Combine(_phones.Root, "out"),
        });
        Assert.True(scanned.IsSuccess, scanned.Error);
        var all = scanned.Value.Artifacts;
        Assert.Contains(all, a => a.Type == ArtifactType.DeviceSystemInfo && a.Title == "Google Pixel 7");
        Assert.Contains(all, a => a.Type == ArtifactType.Contact && a.Title == "Ana");
        Assert.Contains(all, a => a.Type == ArtifactType.CallLog && a.Title == "Call · Ana (+15550100)");
        Assert.Contains(all, a => a.Type == ArtifactType.Message && a.Title == "+15550100: see you at five");
        // Only one artifact may come from the recycle bin, and its OriginalPath is the name
        // without the trash prefix.
        var binned = Assert.Single(all, a => a.Source == ArtifactSource.RecycleBin);
        Assert.Equal("/sdcard/DCIM/IMG_0002.jpg", binned.OriginalPath);
        // Single, not Contains: the camera photo must not be listed twice (for example once as
        // media and once as storage).
        Assert.Single(all, a => a.OriginalPath == "/sdcard/DCIM/Camera/IMG_0001.jpg");

        // A Quick scan only lists the photo; the fetcher copies it off the phone and hashes it.
        var listed = await sp.GetRequiredService<IRecoveryEngine>().ScanAsync(new ScanRequest
        {
            DeviceId = device.DeviceId, Mode = ScanMode.Quick,
            OutputDirectory = Path.Combine(_phones.Root, "quick"),
        });
        Assert.True(listed.IsSuccess, listed.Error);
        var photo = Assert.Single(listed.Value.Artifacts, a => a.OriginalPath == "/sdcard/DCIM/Camera/IMG_0001.jpg");
        // Fetching needs only the listed artifact, so a Quick scan is enough; the copy goes to a
        // separate staging folder.
        var fetched = await sp.GetRequiredService<IArtifactFetcher>().FetchAsync(device.DeviceId, [photo], Path.Combine(_phones.Root, "staged"));
        Assert.True(fetched.IsSuccess, fetched.Error);
        var copy = Assert.Single(fetched.Value);
        Assert.Equal(Photo, File.ReadAllBytes(copy.OutputPath!));
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Photo)), copy.Sha256);
    }

    [Fact]
    public async Task Archiver_writes_the_phone_into_a_zip()
    {
        using var sp = Services();
        var device = await PhoneAsync(sp);
        var zipPath = Path.Combine(_phones.Root, "phone.zip");
        var made = await sp.GetRequiredService<IDeviceArchiver>().CreateAsync(new ArchiveRequest(device.DeviceId, zipPath));
        Assert.True(made.IsSuccess, made.Error);
        using var zip = ZipFile.OpenRead(zipPath);
        Assert.Contains(zip.Entries, e => e.FullName == "MANIFEST.json");
        // Matched by suffix, since the folder prefix above DCIM inside the archive is not fixed
        // here.
        Assert.Contains(zip.Entries, e => e.FullName.EndsWith("DCIM/Camera/IMG_0001.jpg", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Rooted_phone_gives_its_app_databases_in_a_deep_scan_and_its_userdata_image_in_a_raw_one()
    {
        using var sp = Services();
        var device = await PhoneAsync(sp, rooted: true);
        var engine = sp.GetRequiredService<IRecoveryEngine>();
        var deep = await engine.ScanAsync(new ScanRequest { DeviceId = device.DeviceId, Mode = ScanMode.Deep, OutputDirectory = Path.Combine(_phones.Root, "deep") });
        Assert.True(deep.IsSuccess, deep.Error);
        var chat = Assert.Single(deep.Value.Artifacts, a => a.SourceApp == "WhatsApp" && a.Source == ArtifactSource.AppDatabase);
        Assert.Equal("See you at noon", chat.TextContent);

        var raw = await engine.ScanAsync(new ScanRequest
        {
            DeviceId = device.DeviceId, Mode = ScanMode.Raw, AcquireDeviceImage = true,
            OutputDirectory = Path.Combine(_phones.Root, "raw"),
        });
        Assert.True(raw.IsSuccess, raw.Error);
        // The raw scan must carve exactly one item; its offset is where the JPEG starts inside
        // dm-0.
        var carved = Assert.Single(raw.Value.Artifacts, a => a.Method == RecoveryMethod.CarvedContent);
        Assert.Equal(ArtifactType.Photo, carved.Type);
        Assert.Equal(8192L, carved.Locator?.Offset);
    }
}
