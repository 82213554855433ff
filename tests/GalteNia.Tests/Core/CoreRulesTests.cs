using System.IO.Compression;
using GalteNia.Core;
using GalteNia.Core.Common;
using GalteNia.Core.Diagnostics;
using GalteNia.Core.Recovery;

namespace GalteNia.Tests.Core;

public class CoreRulesTests
{
    [Fact]
    public void DiagnosticsBundleMasksIdentifiers()
    {
        var root = Directory.CreateTempSubdirectory("gn-diag-").FullName;
        var logs = Directory.CreateDirectory(Path.Combine(root, "logs")).FullName;
        // One identifier of each kind goes in, and the timing "1500 ms" must come out untouched.
        File.WriteAllText(Path.Combine(logs, "galtenia-20240101.log"),
            "paired 00008120-0012345A0123456E owner john.doe@example.com imei 356938035643809 " +
            "call +44 12345 67890 serial R58M12ABCDE took 1500 ms\n");

        var bundle = DiagnosticsExporter.Export(logs, Path.Combine(root, "out"));

        using var zip = ZipFile.OpenRead(bundle);
        Assert.NotNull(zip.GetEntry("system.txt"));
        using var reader = new StreamReader(zip.GetEntry("galtenia-20240101.log")!.Open());
        var text = reader.ReadToEnd();
        foreach (var secret in new[] { "0012345A0123456E", "john.doe", "356938035643809", "12345 67890", "R58M12ABCDE" })
            Assert.DoesNotContain(secret, text);
        // Placeholders are numbered in order of appearance across all kinds (udid-1 … serial-5),
        // not per kind, and the whole email and UDID are replaced.
        Assert.Equal("paired <udid-1> owner <email-2> imei <imei-3> call <phone-4> serial <serial-5> took 1500 ms\n", text);
    }

    [Fact]
    public void UsbIdsNameKnownModesOnly()
    {
        // Vendor 05C6 with product 9008 names EDL; the same vendor with 9009 (below) must give
        // null, so the vendor alone never decides a mode.
        Assert.Equal(DeviceMode.QualcommEdl, DeviceModeClassifier.FromUsbIds(0x05C6, 0x9008)?.Mode);
        // The Windows instance-id form must yield the same IDs as the numeric form.
        Assert.Equal(DeviceMode.MtkBrom, DeviceModeClassifier.FromInstanceId(@"USB\VID_0E8D&PID_0003\5&1")?.Mode);
        Assert.Null(DeviceModeClassifier.FromUsbIds(0x05C6, 0x9009));
    }

    [Fact]
    public void ScanRequestKeepsChosenCategories()
    {
        ScanRequest Request(ScanMode mode, params ArtifactType[] types) =>
            new() { DeviceId = "d", OutputDirectory = "o", Mode = mode, Categories = [.. types] };

        var picked = Request(ScanMode.Deep, ArtifactType.Photo, ArtifactType.Note);
        Assert.True(picked.Wants(ArtifactType.Photo));
        // Choosing one raw type inside Application Data must not pull in its siblings.
        Assert.True(picked.Wants(ArtifactType.Note));       // one raw type inside Application Data
        Assert.False(picked.Wants(ArtifactType.Email));     // the rest of Application Data
        Assert.False(picked.Wants(ArtifactType.Contact));

        var chats = Request(ScanMode.Quick, ArtifactType.MessengerChat);
        // A messenger-chat request takes messages only from messenger apps; the same Message from
        // the SMS app is refused.
        Assert.True(chats.Accepts(new RecoveredArtifact { Title = "m", Type = ArtifactType.Message, SourceApp = "com.whatsapp" }));
        Assert.False(chats.Accepts(new RecoveredArtifact { Title = "m", Type = ArtifactType.Message, SourceApp = "com.android.mms" }));

        // Raw with no categories still wants media such as Video but not Message.
        var raw = Request(ScanMode.Raw);
        Assert.True(raw.Wants(ArtifactType.Video));
        Assert.False(raw.Wants(ArtifactType.Message));
        Assert.Equal(ArtifactType.ApplicationData, ResultCategories.Of(ArtifactType.DeviceSystemInfo));
    }
}
