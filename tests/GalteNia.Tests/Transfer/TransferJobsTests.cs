using GalteNia.Core.Abstractions;
using GalteNia.Data;
using GalteNia.Devices;
using GalteNia.Tests.Devices;
using GalteNia.Transfer;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Transfer;

/// <summary>Phone-to-phone jobs through the services the App builds, between two stand-in phones from stubs/.</summary>
[Collection("phones")]
public class TransferJobsTests
{
    private static async Task<ServiceProvider> ServicesAsync()
    {
        var sp = new ServiceCollection().AddLogging().AddGalteNiaData().AddGalteNiaDevices(PhoneFolders.Stubs)
            .AddGalteNiaTransfer().BuildServiceProvider();
        await sp.GetRequiredService<IDeviceMonitor>().RefreshAsync();
        return sp;
    }

    [Fact]
    public async Task PhotosAndVideosLandOnTheOtherPhoneUnderDownload()
    {
        var phones = new PhoneFolders();
        var source = phones.Android("SRC00001");
        var dest = phones.Android("DST00002", files: new Dictionary<string, string> { ["sdcard/Download/old.txt"] = "kept" });
        // Items and bytes: 10 (jpg) + 6 (png, the first six jpg bytes) + 10 (mp4) = 26.
        byte[] jpg = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x80, 0x81], mp4 = [0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70, 0xC3, 0x28];
        var media = new Dictionary<string, byte[]>
        {
            ["DCIM/Camera/IMG_0001.jpg"] = jpg, ["Pictures/Screenshots/shot.png"] = jpg[..6], ["Movies/clip.mp4"] = mp4,
        };
        foreach (var (path, bytes) in media)
        {
            // Write makes the path first; the media bytes then replace its empty text.
            PhoneFolders.Write(source, "fs/sdcard/" + path, "");
            File.WriteAllBytes(Path.Combine(source, "fs/sdcard", path), bytes);
        }
        // Not media, so it must not be transferred; the count of 3 excludes it.
        PhoneFolders.Write(source, "fs/sdcard/Download/notes.txt", "not media");
        using var sp = await ServicesAsync();

        var result = await sp.GetRequiredService<ITransferService>().TransferAsync(
            new TransferRequest { SourceDeviceId = "SRC00001", DestinationDeviceId = "DST00002" });

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal((3, 26L), (result.Value.ItemsTransferred, result.Value.BytesTransferred));
        // Everything lands under Download/GalteNiaTransfer with its sdcard-relative path. The
        // destination's own old.txt sits outside this folder, so the count of 3 holds.
        var landed = Path.Combine(dest, "fs/sdcard/Download/GalteNiaTransfer");
        foreach (var (path, bytes) in media) Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(landed, path)));
        Assert.Equal(3, Directory.GetFiles(landed, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public async Task UserAppsAreInstalledOnTheOtherPhoneAndARefusedOneIsSkipped()
    {
        var phones = new PhoneFolders();
        var source = phones.Android("SRC00001");
        var dest = phones.Android("DST00002");
        // Three packages are listed. Only notes is installed and only broken is skipped; settings
        // ends up in neither list.
        PhoneFolders.Write(source, "packages", "com.android.settings 34\ncom.example.notes 12\ncom.example.broken 3\n");
        var apk = Path.Combine(source, "fs/data/app/com.example.notes/base.apk");
        PhoneFolders.Write(source, "fs/data/app/com.example.notes/base.apk", "");
        File.Copy(phones.Apk("com.example.notes", 12), apk, overwrite: true);
        // Not a valid APK, so installing it fails and it is reported in Skipped, not as a failure
        // of the whole job.
        PhoneFolders.Write(source, "fs/data/app/com.example.broken/base.apk", "not a zip");
        using var sp = await ServicesAsync();

        var result = await sp.GetRequiredService<IAppCloneService>().CloneAppsAsync("SRC00001", "DST00002");

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal(["com.example.notes"], result.Value.AppsInstalled);
        Assert.StartsWith("com.example.broken: Install failed", Assert.Single(result.Value.Skipped));
        // The install shows up in the destination's package list with its version.
        Assert.Contains("com.example.notes 12", File.ReadAllText(Path.Combine(dest, "packages")));
        Assert.Equal(File.ReadAllBytes(apk), File.ReadAllBytes(Path.Combine(dest, "fs/data/app/com.example.notes/base.apk")));
    }
}
