/*
 * Runs end-to-end scans of imported sources, built with the same service setup the App uses. Most
 * tests write a source into the per-test temp folder (an export file, a backup, an archive, a card
 * image or a plain folder) and pass it to ScanAsync. ScanAsync registers the source through the
 * imported-source host, scans the device id it gets back with the recovery engine, and fails on
 * any error from either step. Helpers build zip, tar, SQLite and FAT card fixtures. The card
 * helpers call mkfs.vfat and the mtools commands through EngineServices.Run, so those tools must
 * be on the path.
 */
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Data;
using GalteNia.Devices;
using GalteNia.Engine;
using GalteNia.Extraction;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalteNia.Tests.Extraction;

/// <summary>Imported sources scanned end to end: opened as the App opens them, scanned by the engine.</summary>
public sealed class ImportedSourceScanTests : IDisposable
{
    /// <summary>
    /// Holds every fixture, every scan output and the tools path for one test. xUnit makes a new
    /// instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("galtenia-import-").FullName;
    private readonly ServiceProvider _services;

    /// <summary>
    /// The tools path points inside the temp root, and this class never creates or fills it.
    /// </summary>
    public ImportedSourceScanTests() => _services = Services(Path.Combine(_dir, "tools"));

    /// <summary>The services as App.xaml.cs fills them for a scan, plus logging, with the given third-party tools folder.</summary>
    internal static ServiceProvider Services(string toolsDir) => new ServiceCollection()
        .AddLogging(b => b.SetMinimumLevel(LogLevel.Warning))
        .AddGalteNiaData()
        .AddGalteNiaDevices(toolsDir)
        .AddGalteNiaEngine()
        .AddGalteNiaExtractors()
        .BuildServiceProvider();

    public void Dispose()
    {
        // The provider is disposed before the folder is deleted.
        _services.Dispose();
        // Only IOException is swallowed, so a file still in use never fails cleanup, while any
        // other exception still propagates.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Null keys and null categories become empty collections. Each call writes to its own output
    /// folder named by a fresh GUID, so two scans in one test never share output.
    /// </summary>
    private async Task<RecoveryResult> ScanAsync(string path, IList<string>? whatsAppKeys = null, string? companionBundle = null,
        HashSet<ArtifactType>? categories = null, ScanMode mode = ScanMode.Deep, string? rawImage = null)
    {
        var added = _services.GetRequiredService<IImportedSourceHost>().AddImportedSource(path);
        // A failed registration stops the test here, with the host's error as the message.
        Assert.True(added.IsSuccess, added.Error);
        var request = new ScanRequest
        {
            DeviceId = added.Value.DeviceId,
            Mode = mode,
            RawImagePath = rawImage,
            OutputDirectory = Path.Combine(_dir, "out-" + Guid.NewGuid().ToString("N")),
            WhatsAppKeys = whatsAppKeys ?? [],
            CompanionBundleDirectory = companionBundle,
            Categories = categories ?? [],
        };
        var scanned = await _services.GetRequiredService<IRecoveryEngine>().ScanAsync(request);
        Assert.True(scanned.IsSuccess, scanned.Error);
        return scanned.Value;
    }

    [Fact]
    public async Task Forensic_xml_exports_yield_their_contacts_and_messages()
    {
        // Each pass writes the same export body under a different generator name and scans it as a
        // new source, so all four must yield the same artifacts.
        foreach (var vendor in new[] { "XRY", "Oxygen", "MOBILedit", "AXIOM" })
        {
            var file = Path.Combine(_dir, vendor + ".xml");
            File.WriteAllText(file, $"""
                <?xml version="1.0"?>
                <!-- {vendor} export -->
                <Export generator="{vendor}">
                  <Contacts><Contact><Name>Ann Lee</Name><Phone>+15551234567</Phone></Contact></Contacts>
                  <SmsMessages><SmsMessage><From>+15557654321</From><Body>See you at noon</Body><Date>2023-05-01 10:00:00</Date></SmsMessage></SmsMessages>
                  <EmailMessages><EmailMessage><From>ann@example.com</From><Subject>Minutes</Subject></EmailMessage></EmailMessages>
                  <DeviceInfo><SimCard><Iccid>8901260000000000001</Iccid><Operator>Acme Mobile</Operator></SimCard></DeviceInfo>
                </Export>
                """);
            var result = await ScanAsync(file);
            // Each pass checks its own scan result, so one generator's artifacts cannot satisfy
            // another's assertions.
            Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Contact && a.Title == "Ann Lee");
            Assert.Contains(result.Artifacts, a => a.TextContent?.Contains("See you at noon") == true);
            // An email message is an email, and a SIM card (a name holding "im") stays in its device record.
            Assert.Single(result.Artifacts, a => a.Type == ArtifactType.Email);
            Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.DeviceSystemInfo && a.TextContent?.Contains("Acme Mobile") == true);
        }
    }

    [Fact]
    public async Task Whatsapp_backup_without_a_key_says_so()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "WhatsApp", "Databases")).FullName;
        // The content is 512 zero bytes under a crypt14 name and no keys are passed. The scan must
        // still succeed and add the warning checked below.
        File.WriteAllBytes(Path.Combine(folder, "msgstore.db.crypt14"), new byte[512]);
        var result = await ScanAsync(folder);
        Assert.Contains(result.Warnings, w => w.Contains("chat backup(s) found, but no key"));
    }

    [Fact]
    public async Task Google_takeout_folder_yields_contacts_calendar_history_and_photo()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "Takeout")).FullName;
        // The marker page sits at the export root beside the service folders. The cut-short case
        // below writes one at its own root in the same way.
        File.WriteAllText(Path.Combine(root, "archive_browser.html"), "<html></html>");
        Directory.CreateDirectory(Path.Combine(root, "Contacts", "All Contacts"));
        File.WriteAllText(Path.Combine(root, "Contacts", "All Contacts", "All Contacts.vcf"),
            "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Ann Lee\r\nTEL:+15551234567\r\nEND:VCARD\r\n");
        Directory.CreateDirectory(Path.Combine(root, "Calendar"));
        File.WriteAllText(Path.Combine(root, "Calendar", "ann@example.com.ics"),
            "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:Dentist\r\nDTSTART:20230501T090000Z\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
        Directory.CreateDirectory(Path.Combine(root, "Chrome"));
        File.WriteAllText(Path.Combine(root, "Chrome", "History.json"),
            """{"Browser History":[{"title":"Example","url":"https://example.com/","time_usec":1682931600000000}]}""");
        var photos = Directory.CreateDirectory(Path.Combine(root, "Google Photos", "Photos from 2023")).FullName;
        // Eight bytes of image content, with a JSON sidecar beside it whose name adds .json to the
        // image's name.
        File.WriteAllBytes(Path.Combine(photos, "IMG_1.jpg"), [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, 0xFF, 0xD9]);
        File.WriteAllText(Path.Combine(photos, "IMG_1.jpg.json"), """{"title":"IMG_1.jpg","photoTakenTime":{"timestamp":"1682931600"}}""");

        var result = await ScanAsync(root);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Contact);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.CalendarEvent);
        // Either the URL in the text or the page title satisfies this, so the test does not fix
        // which field carries the history entry.
        Assert.Contains(result.Artifacts, a => a.TextContent?.Contains("example.com") == true || a.Title.Contains("Example"));
        Assert.Contains(result.Artifacts, a => a.Title == "IMG_1.jpg");

        // A history file cut short keeps what was read before the cut and says so.
        var cut = Directory.CreateDirectory(Path.Combine(_dir, "cut", "Takeout", "Chrome")).FullName;
        // cut is .../cut/Takeout/Chrome, so the ".." puts the marker page in cut/Takeout, the
        // folder scanned below.
        File.WriteAllText(Path.Combine(cut, "..", "archive_browser.html"), "<html></html>");
        // The first history entry is complete. The second stops inside its title string, so the
        // JSON is invalid from that point on.
        File.WriteAllText(Path.Combine(cut, "History.json"), """{"Browser History":[{"title":"Example","url":"https://example.com/"},{"title":"Cut""");
        var partial = await ScanAsync(Path.GetDirectoryName(cut)!);
        Assert.Contains(partial.Artifacts, a => a.Title == "Example");
        // The warning must begin with exactly this prefix, compared ordinally.
        Assert.Contains(partial.Warnings, w => w.StartsWith("Google Takeout export:", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Cellebrite_ufdr_yields_its_records_and_its_files()
    {
        // Each call to Ufdr() writes a fresh archive, so this scan does not share a source with
        // the other archive tests.
        var result = await ScanAsync(Ufdr());
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Contact && a.Title == "Ann Lee");
        var photo = Assert.Single(result.Artifacts, a => a.Type == ArtifactType.Photo);
        Assert.Equal("a.jpg", photo.Title);
        // The photo points into the archive entry, not at an extracted file on disk.
        Assert.Equal(ContentLocatorKind.ArchiveEntry, photo.Locator?.Kind);
    }

    private string Ufdr()
    {
        // Named by a new GUID, so repeated calls make separate files that register as separate
        // sources.
        var ufdr = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".ufdr");
        using (var zip = ZipFile.Open(ufdr, ZipArchiveMode.Create))
        {
            // The report names the photo by a Local Path that matches the entry written below. The
            // contact comes from the decoded-data model.
            using (var w = new StreamWriter(zip.CreateEntry("report.xml").Open()))
                w.Write("""
                    <project><taggedFiles><file id="f1" path="/sdcard/DCIM/a.jpg" deleted="Deleted"><metadata>
                      <item name="Local Path">files/Image/a.jpg</item></metadata></file></taggedFiles>
                    <decodedData><modelType type="Contact"><model type="Contact">
                      <field name="Name"><value>Ann Lee</value></field></model></modelType></decodedData></project>
                    """);
            // The report writer is disposed before this entry opens, because a zip in Create mode
            // allows only one entry stream open at a time.
            using var img = zip.CreateEntry("files/Image/a.jpg").Open();
            img.Write(Jpeg);
        }
        return ufdr;
    }

    [Fact]
    public async Task Fetcher_copies_an_item_out_of_a_zip_with_its_sha256()
    {
        var result = await ScanAsync(Ufdr());
        var photo = Assert.Single(result.Artifacts, a => a.Type == ArtifactType.Photo);
        // The photo artifact from the scan is handed straight to the fetcher, which stages its
        // copy under the staged folder.
        var fetched = await _services.GetRequiredService<IArtifactFetcher>()
            .FetchAsync(result.DeviceId, [photo], Path.Combine(_dir, "staged"));
        Assert.True(fetched.IsSuccess, fetched.Error);
        var copy = Assert.Single(fetched.Value);
        // The staged copy must hold exactly the bytes written into the archive entry.
        Assert.Equal(Jpeg, File.ReadAllBytes(copy.OutputPath!));
        // Convert.ToHexString gives upper case, and the comparison ignores case, so either case is
        // accepted for the reported hash.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Jpeg)), copy.Sha256, ignoreCase: true);
    }

    [Fact]
    public async Task Scan_manager_scans_two_sources_at_once()
    {
        var host = _services.GetRequiredService<IImportedSourceHost>();
        // Each registration result is read with .Value without a check. The two paths are separate
        // archives, so they register as two devices.
        var requests = new[] { Ufdr(), Ufdr() }.Select(path => new ScanRequest
        {
            DeviceId = host.AddImportedSource(path).Value.DeviceId,
            Mode = ScanMode.Deep,
            OutputDirectory = Path.Combine(_dir, "out-" + Guid.NewGuid().ToString("N")),
        }).ToList();
        var results = await _services.GetRequiredService<IScanManager>().ScanAllAsync(requests);
        // One result per request.
        Assert.Equal(2, results.Count);
        Assert.All(results, r => Assert.Contains(r.Value.Artifacts, a => a.Title == "Ann Lee"));
        // The results must come back in request order, checked by matching device ids.
        Assert.Equal(requests.Select(r => r.DeviceId), results.Select(r => r.Value.DeviceId));
    }

    [Fact]
    public async Task Xry_container_is_listed_as_one_encrypted_case()
    {
        var file = Path.Combine(_dir, "case.xry");
        var id = Guid.NewGuid();
        // The layout is a 4-byte magic, 10 zero bytes, the 16 GUID bytes in ToByteArray order, the
        // 8 bytes of the SEG and SEC tags, then the noise. That makes 4 + 10 + 16 + 8 + 16384 =
        // 16422 bytes in all.
        var bytes = new List<byte>("XRY\0"u8.ToArray());
        bytes.AddRange(new byte[10]);
        bytes.AddRange(id.ToByteArray());
        bytes.AddRange("SEG\0SEC\0"u8.ToArray());
        var noise = new byte[16384];
        // A fixed seed makes the noise the same on every run.
        new Random(5).NextBytes(noise);
        bytes.AddRange(noise);
        File.WriteAllBytes(file, bytes.ToArray());
        var result = await ScanAsync(file);
        var item = Assert.Single(result.Artifacts);
        // The title carries the GUID's string form, so the reader must turn the 16 bytes back in
        // the order ToByteArray wrote them.
        Assert.Equal($"XRY case {id}", item.Title);
        // The random body must not be scored as damage; any level except Corrupt passes.
        Assert.NotEqual(IntegrityLevel.Corrupt, item.Integrity.Level);
        Assert.Contains(result.Warnings, w => w.Contains("encrypted"));
    }

    [Fact]
    public async Task Legacy_phone_backup_yields_contact_message_and_event()
    {
        var file = Path.Combine(_dir, "backup.vmg");
        // One file holds a message with its sender card nested inside, a standalone card and a
        // calendar. It is written as UTF-8 without a byte-order mark.
        File.WriteAllText(file, "BEGIN:VMSG\r\nVERSION:1.1\r\nX-IRMC-BOX:INBOX\r\nBEGIN:VCARD\r\nVERSION:2.1\r\nTEL:+15557654321\r\nEND:VCARD\r\n" +
            "BEGIN:VENV\r\nBEGIN:VBODY\r\nDate:01.05.2023 10:00:00\r\nSee you at noon\r\nEND:VBODY\r\nEND:VENV\r\nEND:VMSG\r\n" +
            "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Lee;Ann\r\nFN:Ann Lee\r\nTEL:+15551234567\r\nEND:VCARD\r\n" +
            "BEGIN:VCALENDAR\r\nVERSION:1.0\r\nBEGIN:VEVENT\r\nSUMMARY:Dentist\r\nDTSTART:20230501T090000Z\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n", new UTF8Encoding(false));
        var result = await ScanAsync(file);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Contact && a.Title.Contains("Ann"));
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Message && a.TextContent?.Contains("See you at noon") == true);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.CalendarEvent && a.Title.Contains("Dentist"));
    }

    [Fact]
    public async Task Blackberry_ipd_yields_its_address_book_and_messages()
    {
        // The header text is followed by four bytes, then each database name as a 16-bit length
        // (counting its NUL) and its bytes. For example, "Address Book" plus NUL is 13 bytes.
        var d = new MemoryStream();
        d.Write("Inter@ctive Pager Backup/Restore File\n"u8);
        d.Write([2, 0, 2, 0]);
        foreach (var name in new[] { "Address Book", "SMS Messages" })
        {
            var n = Encoding.UTF8.GetBytes(name + "\0");
            d.Write(BitConverter.GetBytes((ushort)n.Length));
            d.Write(n);
        }
        // Each record is a 16-bit database index, a 32-bit body length, then the body. The body is
        // three zero bytes, the 32-bit record id, and each field as a 16-bit length, a byte 1 and
        // the text. BitConverter writes in the machine's byte order.
        void Record(ushort db, uint id, params string[] fields)
        {
            var body = new MemoryStream();
            body.Write([0, 0, 0]);
            body.Write(BitConverter.GetBytes(id));
            foreach (var f in fields)
            {
                var b = Encoding.UTF8.GetBytes(f);
                body.Write(BitConverter.GetBytes((ushort)b.Length));
                body.WriteByte(1);
                body.Write(b);
            }
            d.Write(BitConverter.GetBytes(db));
            d.Write(BitConverter.GetBytes((uint)body.Length));
            d.Write(body.ToArray());
        }
        // Body length: 3 + 4 + (2 + 1 + 7) + (2 + 1 + 12) = 32 bytes. Indexes 0 and 1 follow the
        // order of the two names above, and the assertions expect a contact from the first and a
        // message from the second.
        Record(0, 7, "Ann Lee", "+15551234567");
        Record(1, 8, "+15557654321", "See you at noon");
        var file = Path.Combine(_dir, "bb.ipd");
        File.WriteAllBytes(file, d.ToArray());
        var result = await ScanAsync(file);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Contact && a.Title == "Ann Lee");
        // The message text must be exactly the second field, with nothing joined to it.
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Message && a.TextContent == "See you at noon");
    }

    [Fact]
    public async Task Whatsapp_backup_with_its_key_yields_chats_and_messages()
    {
        // The plain database is sealed with AES-GCM under a seeded random 32-byte key and 16-byte
        // IV, with a 128-bit tag. GetOutputSize counts the tag, which DoFinal appends after the
        // ciphertext.
        var db = Database("plain.db", Msgstore);
        var key = new byte[32];
        new Random(7).NextBytes(key);
        var iv = new byte[16];
        new Random(8).NextBytes(iv);
        var gcm = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
        gcm.Init(true, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), 128, iv));
        var plain = File.ReadAllBytes(db);
        var sealedBytes = new byte[gcm.GetOutputSize(plain.Length)];
        var n = gcm.ProcessBytes(plain, 0, plain.Length, sealedBytes, 0);
        gcm.DoFinal(sealedBytes, n);
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "WhatsApp", "Databases")).FullName;
        // The file is 51 zero bytes, then the IV, then the ciphertext and tag. The key goes to the
        // scan as a hex string.
        File.WriteAllBytes(Path.Combine(folder, "msgstore.db.crypt12"), [.. new byte[51], .. iv, .. sealedBytes]);

        // As the App's "recover chats with key" scans: Chats only; a chat app's messages are its chats.
        var result = await ScanAsync(folder, [Convert.ToHexString(key)], categories: [ArtifactType.MessengerChat]);
        var message = Assert.Single(result.Artifacts, a => a.Type == ArtifactType.Message);
        // A Message artifact must file under the chat category, which is why asking only for chats
        // still returns it.
        Assert.Equal(ArtifactType.MessengerChat, ResultCategories.Of(message));
        Assert.Equal("See you at noon", message.TextContent);
        Assert.Equal("+15557654321", message.Metadata["Conversation"]);
        Assert.Equal("15557654321@s.whatsapp.net", message.Metadata["Chat ID"]);

        // The copied WhatsApp folder around it opens as a plain folder, and its chat backups are read too.
        var copied = await ScanAsync(Path.GetDirectoryName(folder)!, [Convert.ToHexString(key)], categories: [ArtifactType.MessengerChat]);
        Assert.Equal("See you at noon", Assert.Single(copied.Artifacts, a => a.Type == ArtifactType.Message).TextContent);
    }

    /// <summary>
    /// Shared image bytes used by the card, folder and archive fixtures, and compared byte for byte
    /// after a fetch.
    /// </summary>
    internal static readonly byte[] Jpeg =
    [
        0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0,
        0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x01, 0x00, 0x01, 0x01, 0x01, 0x11, 0x00,
        0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00,
        0x12, 0xFF, 0x00, 0x34, 0xFF, 0xD0, 0x56, 0xFF, 0xD9,
    ];

    /// <summary>An 8 MiB FAT card image of the given name holding <c>gone.jpg</c>.</summary>
    private string Card(string name)
    {
        var card = Path.Combine(_dir, name);
        // 8 << 20 = 8,388,608 bytes. SetLength makes the empty image that mkfs.vfat formats next.
        using (var f = File.Create(card)) f.SetLength(8 << 20);
        Engine.EngineServices.Run("mkfs.vfat", card);
        // The same gone.jpg in the temp root is rewritten on each call, before mcopy puts it in
        // the card's root directory.
        var photo = Path.Combine(_dir, "gone.jpg");
        File.WriteAllBytes(photo, Jpeg);
        Engine.EngineServices.Run("mcopy", "-i", card, photo, "::gone.jpg");
        return card;
    }

    [Fact]
    public async Task Sd_card_image_lists_a_deleted_photo_and_carves_a_lost_one()
    {
        var card = Card("card.img");
        // After mdel the file is no longer listed on the card, so the scan must report it as
        // deleted.
        Engine.EngineServices.Run("mdel", "-i", card, "::gone.jpg");
        // A second copy of the image is written straight into the card at 6 << 20 = 6,291,456
        // bytes, not through the file system.
        using (var f = new FileStream(card, FileMode.Open)) { f.Position = 6 << 20; f.Write(Jpeg); }

        var result = await ScanAsync(card);
        // Exactly one deleted artifact may carry a card path.
        var deleted = Assert.Single(result.Artifacts, a => a.WasDeleted && a.Metadata.ContainsKey("Path on card"));
        Assert.Equal(ArtifactType.Photo, deleted.Type);
        // Exactly one artifact may come from content carving.
        var carved = Assert.Single(result.Artifacts, a => a.Method == RecoveryMethod.CarvedContent);
        Assert.Equal(ArtifactType.Photo, carved.Type);
        // The carved artifact's offset must equal where the bytes were written.
        Assert.Equal(6L << 20, carved.Locator?.Offset);
    }

    [Fact]
    public async Task Card_image_named_as_a_card_dump_lists_its_files()
    {
        // Same card content; only the .mmc name differs from card.img.
        var result = await ScanAsync(Card("card.mmc"));
        Assert.Contains(result.Artifacts, a => a.Title == "gone.jpg" && a.Metadata.ContainsKey("Path on card"));
    }

    [Fact]
    public async Task Card_image_is_searched_in_raw_mode()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "opened")).FullName;
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "card copies");
        // The folder holds only a text file, so the photo found here must come from the raw image
        // passed beside it.
        var result = await ScanAsync(folder, mode: ScanMode.Raw, rawImage: Card("card.img"));
        Assert.Contains(result.Artifacts, a => a.Title == "gone.jpg" && a.Metadata.ContainsKey("Path on card"));
    }

    [Fact]
    public async Task Plain_folder_yields_its_files()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "holiday")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "a.jpg"), Jpeg);
        File.WriteAllBytes(Path.Combine(folder, "b.jpg"), Jpeg);
        File.WriteAllText(Path.Combine(folder, "ticket.pdf"), "%PDF-1.4\n%%EOF\n");
        File.WriteAllText(Path.Combine(folder, "contacts.vcf"), "BEGIN:VCARD\r\nFN:Ann Lee\r\nEND:VCARD\r\n");
        var result = await ScanAsync(folder);
        // Order() sorts the titles, so the scan's own order does not matter. Exactly four
        // artifacts, one per file, are expected.
        Assert.Equal(["a.jpg", "b.jpg", "contacts.vcf", "ticket.pdf"], result.Artifacts.Select(a => a.Title).Order());
        // The vcf file is still one artifact, but it is typed as a contact.
        Assert.Equal(ArtifactType.Contact, result.Artifacts.Single(a => a.Title == "contacts.vcf").Type);
    }

    [Fact]
    public async Task Disk_image_whose_boot_code_looks_like_a_signed_tar_checksum_is_scanned()
    {
        // An MBR whose boot code holds a minus sign where a tar header keeps its octal checksum.
        var image = new byte[1 << 20];
        image[0] = 0xEB; image[1] = 0x63; image[2] = 0x90;
        // Offset 148 is where a ustar header's checksum field begins.
        image[148] = (byte)'-'; image[149] = (byte)'1';
        // 0x55 0xAA at bytes 510 and 511 is the standard MBR boot signature. The rest of the 1 MiB
        // image stays zero.
        image[510] = 0x55; image[511] = 0xAA;
        var file = Path.Combine(_dir, "disk.img");
        File.WriteAllBytes(file, image);
        // There is no assertion on the result: ScanAsync already fails the test if registration or
        // the scan fails.
        await ScanAsync(file);
    }

    [Fact]
    public async Task File_system_dump_yields_a_row_deleted_in_its_databases_wal()
    {
        var dbDir = Directory.CreateDirectory(Path.Combine(_dir, "dump", "data", "data", "com.whatsapp", "databases")).FullName;
        // The dump uses the data/data/<package>/databases layout with an empty data/app beside it,
        // as the other file-system dump test also builds.
        Directory.CreateDirectory(Path.Combine(_dir, "dump", "data", "app"));
        var db = Path.Combine(_dir, "msgstore.db");
        using (var cn = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // In WAL mode the writes land in msgstore.db-wal. The second row is inserted and then
            // deleted, so its text is in the WAL frames, not in the live table.
            cmd.CommandText = "PRAGMA journal_mode=WAL;" + Msgstore +
                "INSERT INTO messages(key_remote_jid, key_from_me, key_id, data, timestamp) VALUES ('15557654321@s.whatsapp.net', 1, 'A2', 'Burn after reading', 1682935300000);" +
                "DELETE FROM messages WHERE key_id = 'A2';";
            cmd.ExecuteNonQuery();
            // Copied while open, so the rows are still only in the WAL.
            File.Copy(db, Path.Combine(dbDir, "msgstore.db"));
            // Both copies are made inside the using block, before the connection closes, since
            // SQLite can checkpoint and remove the WAL when the last connection closes.
            File.Copy(db + "-wal", Path.Combine(dbDir, "msgstore.db-wal"));
        }
        var result = await ScanAsync(Path.Combine(_dir, "dump"));
        // The deleted row's text must come back from the WAL.
        Assert.Contains(result.Artifacts, a => a.TextContent?.Contains("Burn after reading") == true);
    }

    /// <summary>
    /// A shared schema with one row. The text, remote JID and timestamp here are what several
    /// message tests assert.
    /// </summary>
    internal const string Msgstore =
        "CREATE TABLE messages(_id INTEGER PRIMARY KEY, key_remote_jid TEXT, key_from_me INTEGER, key_id TEXT, data TEXT, timestamp INTEGER);" +
        "INSERT INTO messages(key_remote_jid, key_from_me, key_id, data, timestamp) VALUES ('15557654321@s.whatsapp.net', 0, 'A1', 'See you at noon', 1682935200000);";

    /// <summary>An SQLite database made by the given statements.</summary>
    private string Database(string name, string sql) => MakeDatabase(Path.Combine(_dir, Guid.NewGuid().ToString("N") + "-" + name), sql);

    /// <summary>Makes the SQLite database at <paramref name="db"/> by the given statements.</summary>
    internal static string MakeDatabase(string db, string sql)
    {
        // Pooling=False, so disposing the connection closes the file; otherwise the handle could
        // stay open while tests copy or read the file.
        using var cn = new SqliteConnection("Data Source=" + db + ";Pooling=False");
        cn.Open();
        using var cmd = cn.CreateCommand();
        // The text may hold several statements, and ExecuteNonQuery runs them all.
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
        return db;
    }

    [Fact]
    public async Task Android_backup_yields_the_messages_of_the_app_databases_it_holds()
    {
        var tar = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after disposing the writer, which finishes the
        // archive.
        using (var w = new TarWriter(tar, TarEntryFormat.Ustar, leaveOpen: true))
            w.WriteEntry(Database("msgstore.db", Msgstore), "apps/com.whatsapp/db/msgstore.db");
        var ab = Path.Combine(_dir, "phone.ab");
        // The four header lines say compression 0 and encryption none, so the tar bytes follow
        // unchanged.
        File.WriteAllBytes(ab, [.. "ANDROID BACKUP\n5\n0\nnone\n"u8, .. tar.ToArray()]);
        var result = await ScanAsync(ab);
        // OriginalPath must be the entry's name inside the tar.
        Assert.Contains(result.Artifacts, a => a.OriginalPath == "apps/com.whatsapp/db/msgstore.db" && a.TextContent?.Contains("See you at noon") == true);
    }

    [Fact]
    public async Task BlackBerry_10_backup_yields_the_messages_of_the_app_databases_in_its_inner_tars()
    {
        // Writes one file into a new single-entry tar. Disposing the writer also closes the file
        // stream it owns.
        string Tar(string path, string name)
        {
            var tar = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".tar");
            using var w = new TarWriter(File.Create(tar), TarEntryFormat.Ustar);
            w.WriteEntry(path, name);
            return tar;
        }
        var sms = Database("mmssms.db", "CREATE TABLE sms(body TEXT, date INTEGER); INSERT INTO sms VALUES ('See you at noon', 1682935200000);");
        var bbb = Path.Combine(_dir, "q10.bbb");
        // The inner tar holds mmssms.db, the outer tar holds that as Databases.tar, and the outer
        // one is renamed to .bbb. The expected path Databases/mmssms.db is the inner archive's
        // name without .tar, then the entry name.
        File.Move(Tar(Tar(sms, "mmssms.db"), "Databases.tar"), bbb); // an app archive inside the backup's tar
        var result = await ScanAsync(bbb);
        Assert.Contains(result.Artifacts, a => a.OriginalPath == "Databases/mmssms.db" && a.TextContent?.Contains("See you at noon") == true);
    }

    [Fact]
    public async Task File_system_dump_yields_the_messages_of_its_app_databases()
    {
        var root = Path.Combine(_dir, "dump");
        var dbDir = Directory.CreateDirectory(Path.Combine(root, "data", "data", "com.whatsapp", "databases")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "data", "app"));
        File.Copy(Database("msgstore.db", Msgstore), Path.Combine(dbDir, "msgstore.db"));
        var contactsDir = Directory.CreateDirectory(Path.Combine(root, "data", "data", "com.android.providers.contacts", "databases")).FullName;
        // Two call rows, both of which must surface as call-log artifacts.
        File.Copy(Database("calllog.db", "CREATE TABLE calls(_id INTEGER PRIMARY KEY, number TEXT, date INTEGER, duration INTEGER, type INTEGER);" +
            "INSERT INTO calls(number, date, duration, type) VALUES ('+15557654321', 1682935200000, 65, 1), ('+15551234567', 1682935300000, 0, 3);"),
            Path.Combine(contactsDir, "calllog.db"));
        var result = await ScanAsync(root);
        // Only the messages database holds messages, so exactly one Message is expected.
        var message = Assert.Single(result.Artifacts, a => a.Type == ArtifactType.Message);
        Assert.Equal("See you at noon", message.TextContent);
        Assert.Equal(2, result.Artifacts.Count(a => a.Type == ArtifactType.CallLog));
    }

    [Fact]
    public async Task Ios_backup_folder_yields_the_contacts_of_its_address_book_and_its_photo_locations()
    {
        var book = File.ReadAllBytes(Database("AddressBook.sqlitedb",
            "CREATE TABLE ABPerson(ROWID INTEGER PRIMARY KEY, First TEXT, Middle TEXT, Last TEXT, Organization TEXT, Nickname TEXT, ModificationDate REAL);" +
            "CREATE TABLE ABMultiValue(UID INTEGER PRIMARY KEY, record_id INTEGER, property INTEGER, value TEXT);" +
            "INSERT INTO ABPerson VALUES (1, 'Ann', NULL, 'Lee', NULL, NULL, 700000000);" +
            "INSERT INTO ABMultiValue VALUES (1, 1, 3, '+15551234567');"));
        var photos = File.ReadAllBytes(Database("Photos.sqlite",
            "CREATE TABLE ZASSET(ZFILENAME TEXT, ZDIRECTORY TEXT, ZLATITUDE REAL, ZLONGITUDE REAL, ZDATECREATED REAL, ZTRASHEDSTATE INTEGER);" +
            "INSERT INTO ZASSET VALUES ('IMG_0001.HEIC', 'DCIM/100APPLE', 48.8584, 2.2945, 700000000, 0);"));
        // MakeBackup takes null first, then (domain, relative path, bytes) entries. The bytes are
        // read from the databases made above.
        var dir = Engine.IosBackupParserTests.MakeBackup(null, ("HomeDomain", "Library/AddressBook/AddressBook.sqlitedb", book),
            ("CameraRollDomain", "Media/PhotoData/Photos.sqlite", photos));
        var result = await ScanAsync(dir);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Contact && a.Title.Contains("Ann") && a.TextContent?.Contains("+15551234567") == true);
        // A live photo's place is read from the library, not carved from a deleted row.
        var place = Assert.Single(result.Artifacts, a => a.Type == ArtifactType.Location);
        // The latitude comes back as text with six decimals, so 48.8584 reads as "48.858400".
        // ZTRASHEDSTATE 0 leaves the photo not deleted.
        Assert.Equal(("48.858400", false), (place.Metadata["Latitude"], place.WasDeleted));
    }

    [Fact]
    public async Task Companion_bundle_folder_yields_its_contacts_messages_and_calls()
    {
        var bundle = Directory.CreateDirectory(Path.Combine(_dir, "companion-bundle")).FullName;
        File.WriteAllText(Path.Combine(bundle, "contacts.json"), """[{"name":"Ann Lee","numbers":[{"number":"+15551234567","type":"mobile"}]}]""");
        File.WriteAllText(Path.Combine(bundle, "sms.json"), """[{"address":"+15557654321","body":"See you at noon","date":1682935200000,"type":1}]""");
        File.WriteAllText(Path.Combine(bundle, "calllog.json"), """[{"number":"+15557654321","date":1682935200000,"duration":65,"type":2},{"number":"+15550001111","date":1682935200000,"type":6}]""");
        // The blocked number has exactly one call-log row, which is why the blocked-number
        // artifact below counts 1 blocked call.
        File.WriteAllText(Path.Combine(bundle, "blocked.json"), """[{"number":"+15550001111"}]""");
        // The same folder is both the imported source and the companion bundle directory.
        var result = await ScanAsync(bundle, companionBundle: bundle);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Contact && a.Title == "Ann Lee");
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Message && a.TextContent?.Contains("See you at noon") == true);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.CallLog);
        var blocked = Assert.Single(result.Artifacts, a => a.Metadata.GetValueOrDefault("Kind") == "Blocked number");
        Assert.Equal("1", blocked.Metadata["Blocked calls"]);
    }

    private sealed class CancelOnFirstStage(CancellationTokenSource cts) : IProgress<ScanProgress>
    {
        /// <summary>
        /// Cancels the shared token on the first progress report, whatever stage sent it.
        /// </summary>
        public void Report(ScanProgress value) => cts.Cancel();
    }

    [Fact]
    public async Task Paused_scan_resumes_from_its_checkpoint()
    {
        var device = _services.GetRequiredService<IImportedSourceHost>().AddImportedSource(Ufdr()).Value;
        var request = new ScanRequest { DeviceId = device.DeviceId, Mode = ScanMode.Deep, OutputDirectory = Path.Combine(_dir, "out") };
        var engine = _services.GetRequiredService<IRecoveryEngine>();
        using var cts = new CancellationTokenSource();
        // A cancelled scan still returns a success result, read with .Value. It must carry
        // Cancelled and a checkpoint id.
        var paused = (await engine.ScanAsync(request, new CancelOnFirstStage(cts), cts.Token)).Value;
        Assert.True(paused.Cancelled);
        Assert.NotNull(paused.CheckpointId);

        // The second run uses the same device and output folder plus the checkpoint id. It gets no
        // progress or token, so it runs to the end.
        var resumed = await engine.ScanAsync(new ScanRequest
        {
            DeviceId = device.DeviceId, Mode = ScanMode.Deep, OutputDirectory = request.OutputDirectory,
            ResumeCheckpointId = paused.CheckpointId,
        });
        Assert.True(resumed.IsSuccess, resumed.Error);
        Assert.Equal(paused.CheckpointId, resumed.Value.ResumedFromCheckpointId);
        Assert.True(resumed.Value.Completed);
        Assert.Contains(resumed.Value.Artifacts, a => a.Title == "Ann Lee");
    }

    [Fact]
    public void A_file_no_extractor_reads_is_refused_with_the_reason_the_App_shows()
    {
        // Eight bytes under an extension no extractor reads.
        var file = Path.Combine(_dir, "notes.qqq");
        File.WriteAllBytes(file, [1, 2, 3, 4, 5, 6, 7, 8]);
        var added = _services.GetRequiredService<IImportedSourceHost>().AddImportedSource(file);
        // Refused at registration, before any scan, and the error text must not be blank.
        Assert.True(added.IsFailure);
        Assert.False(string.IsNullOrWhiteSpace(added.Error));
    }
}
