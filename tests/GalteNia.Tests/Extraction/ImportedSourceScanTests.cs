using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Data;
using GalteNia.Devices;
using GalteNia.Engine;
using GalteNia.Extraction;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalteNia.Tests.Extraction;

/// <summary>Imported sources scanned end to end: opened as the App opens them, scanned by the engine.</summary>
public sealed class ImportedSourceScanTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galtenia-import-").FullName;
    private readonly ServiceProvider _services;

    public ImportedSourceScanTests()
    {
        _services = new ServiceCollection()
            .AddLogging(b => b.SetMinimumLevel(LogLevel.Warning))
            .AddGalteNiaData()
            .AddGalteNiaDevices(Path.Combine(_dir, "tools"))
            .AddGalteNiaEngine()
            .AddGalteNiaExtractors()
            .BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private async Task<RecoveryResult> ScanAsync(string path)
    {
        var added = _services.GetRequiredService<IImportedSourceHost>().AddImportedSource(path);
        Assert.True(added.IsSuccess, added.Error);
        var request = new ScanRequest
        {
            DeviceId = added.Value.DeviceId,
            Mode = ScanMode.Deep,
            OutputDirectory = Path.Combine(_dir, "out-" + Guid.NewGuid().ToString("N")),
        };
        var scanned = await _services.GetRequiredService<IRecoveryEngine>().ScanAsync(request);
        Assert.True(scanned.IsSuccess, scanned.Error);
        return scanned.Value;
    }

    [Fact]
    public async Task Forensic_xml_exports_yield_their_contacts_and_messages()
    {
        foreach (var vendor in new[] { "XRY", "Oxygen", "MOBILedit", "AXIOM" })
        {
            var file = Path.Combine(_dir, vendor + ".xml");
            File.WriteAllText(file, $"""
                <?xml version="1.0"?>
                <!-- {vendor} export -->
                <Export generator="{vendor}">
                  <Contacts><Contact><Name>Ann Lee</Name><Phone>+15551234567</Phone></Contact></Contacts>
                  <SmsMessages><SmsMessage><From>+15557654321</From><Body>See you at noon</Body><Date>2023-05-01 10:00:00</Date></SmsMessage></SmsMessages>
                </Export>
                """);
            var result = await ScanAsync(file);
            Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Contact && a.Title == "Ann Lee");
            Assert.Contains(result.Artifacts, a => a.TextContent?.Contains("See you at noon") == true);
        }
    }

    [Fact]
    public async Task Whatsapp_backup_without_a_key_says_so()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "WhatsApp", "Databases")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "msgstore.db.crypt14"), new byte[512]);
        var result = await ScanAsync(folder);
        Assert.Contains(result.Warnings, w => w.Contains("chat backup(s) found, but no key"));
    }

    [Fact]
    public async Task Google_takeout_folder_yields_contacts_calendar_history_and_photo()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "Takeout")).FullName;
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
        File.WriteAllBytes(Path.Combine(photos, "IMG_1.jpg"), [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, 0xFF, 0xD9]);
        File.WriteAllText(Path.Combine(photos, "IMG_1.jpg.json"), """{"title":"IMG_1.jpg","photoTakenTime":{"timestamp":"1682931600"}}""");

        var result = await ScanAsync(root);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.Contact);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.CalendarEvent);
        Assert.Contains(result.Artifacts, a => a.TextContent?.Contains("example.com") == true || a.Title.Contains("Example"));
        Assert.Contains(result.Artifacts, a => a.Title == "IMG_1.jpg");
    }

    [Fact]
    public void A_file_no_extractor_reads_is_refused_with_the_reason_the_App_shows()
    {
        var file = Path.Combine(_dir, "notes.qqq");
        File.WriteAllBytes(file, [1, 2, 3, 4, 5, 6, 7, 8]);
        var added = _services.GetRequiredService<IImportedSourceHost>().AddImportedSource(file);
        Assert.True(added.IsFailure);
        Assert.False(string.IsNullOrWhiteSpace(added.Error));
    }
}
