using System.IO.Compression;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Engine;

public class RecordTablesTests
{
    [Fact]
    public async Task Export_writes_the_case_folder_with_manifest_records_workbook_and_reports()
    {
        var exporter = EngineServices.Build()
            .GetRequiredService<IArtifactExportService>();
        var staged = Path.Combine(EngineServices.TempDir(), "IMG_0001.jpg");
        // These are the JPEG start and end markers only. SizeBytes 4 matches them.
        File.WriteAllBytes(staged, [0xFF, 0xD8, 0xFF, 0xD9]);
        var result = new RecoveryResult { DeviceId = "device-1", DeviceName = "Test phone" };
        result.Artifacts.Add(new RecoveredArtifact { Type = ArtifactType.Photo, Title = "IMG_0001.jpg", OutputPath = staged, SizeBytes = 4 });
        result.Artifacts.Add(new RecoveredArtifact
        {
            Type = ArtifactType.Message,
            Title = "SMS",
            TextContent = "see you at the station",
            ContentTimestampUtc = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero),
            Metadata = new Dictionary<string, string> { ["Conversation"] = "Ann", ["Direction"] = "Incoming" },
        });
        var folder = Path.Combine(EngineServices.TempDir(), "case");

        // With WriteJsonReport set, report.json goes under Logs.
        var exported = await exporter.ExportAsync(result, folder, new ArtifactExportOptions { WriteJsonReport = true });

        Assert.True(exported.IsSuccess, exported.Error);
        Assert.Contains("IMG_0001.jpg", File.ReadAllText(Path.Combine(folder, "manifest.csv")));
        Assert.True(File.Exists(Path.Combine(folder, "report.html")));
        Assert.True(File.Exists(Path.Combine(folder, "Logs", "report.json")));
        Assert.Contains("see you at the station", File.ReadAllText(Path.Combine(folder, "Messages.html")));
        using var xlsx = ZipFile.OpenRead(Path.Combine(folder, "Records.xlsx"));
        Assert.Contains("name=\"Messages\"", new StreamReader(xlsx.GetEntry("xl/workbook.xml")!.Open()).ReadToEnd());
        // The message text is expected on the first worksheet.
        Assert.Contains("see you at the station", new StreamReader(xlsx.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd());

        // A resumed export reuses an existing file only when its bytes are the staged ones, and a
        // file moved out of staging that fails its size check is kept, being the only copy.
        var photos = Path.GetDirectoryName(Directory.GetFiles(folder, "IMG_0001.jpg", SearchOption.AllDirectories).Single())!;
        // The replacement has the same length and differs by one byte, so only a content check can
        // tell it from the staged file.
        File.WriteAllBytes(Path.Combine(photos, "IMG_0001.jpg"), [0xFF, 0xD8, 0x00, 0xD9]);
        var staging = Path.GetDirectoryName(staged)!;
        var moved = Path.Combine(staging, "IMG_0002.jpg");
        File.WriteAllBytes(moved, [0xFF, 0xD8, 0xFF, 0xD9]);
        // SizeBytes 5 does not match the 4 bytes on disk, so this file fails its size check.
        result.Artifacts.Add(new RecoveredArtifact { Type = ArtifactType.Photo, Title = "IMG_0002.jpg", OutputPath = moved, SizeBytes = 5 });
        await exporter.ExportAsync(result, folder, new ArtifactExportOptions { SkipExisting = true, MoveFromDirectory = staging });
        // The changed existing file is left alone, and the staged copy is written beside it under
        // a numbered name.
        Assert.Equal([0xFF, 0xD8, 0xFF, 0xD9], File.ReadAllBytes(Path.Combine(photos, "IMG_0001_1.jpg")));
        Assert.True(File.Exists(Path.Combine(photos, "IMG_0002.jpg")));
    }
}
