using System.Security.Cryptography;
using GalteNia.Core.Abstractions;
using GalteNia.Data;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Storage;
using GalteNia.Tests.Devices;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.App;

/// <summary>The library ends of the App's Home and Devices jobs: detect apps, open and close a source, image a drive.</summary>
[Collection("phones")]
public class HomeDevicesTests
{
    /// <summary>
    /// Only apps with an APK under fs/data/app are expected back, so com.android.settings, listed
    /// but with no APK here, must be left out.
    /// </summary>
    [Fact]
    public async Task DetectAppsListsOnlyThePhonesOwnAppsAndMarksTheKnownOnes()
    {
        var phones = new PhoneFolders();
        var p = phones.Android("R58M12345");
        PhoneFolders.Write(p, "packages", "com.android.settings 34\ncom.whatsapp 1\ncom.example.notes 3\n");
        PhoneFolders.Write(p, "fs/data/app/com.whatsapp/base.apk", "apk");
        PhoneFolders.Write(p, "fs/data/app/com.example.notes/base.apk", "apk");
        using var sp = phones.Services();

        var ids = await sp.GetRequiredService<AdbClient>().ListThirdPartyPackagesAsync("R58M12345");

        Assert.Equal(["com.whatsapp", "com.example.notes"], ids.Value);
        var registry = AppSupportRegistry.Load();
        Assert.Equal(["WhatsApp"], registry.Match(false, ids.Value).Where(a => a.Installed).Select(a => a.Name));
        // com.example.notes is not in the registry, so it is the one unknown id.
        Assert.Equal(1, registry.UnknownCount(false, ids.Value));
    }

    [Fact]
    public void AnOpenedImageIsListedUntilItsSourceIsClosed()
    {
        var image = Path.Combine(Directory.CreateTempSubdirectory("gn-open-").FullName, "disk.img");
        File.WriteAllBytes(image, new byte[4096]);
        using var sp = new PhoneFolders().Services();
        var host = sp.GetRequiredService<IImportedSourceHost>();
        var monitor = sp.GetRequiredService<IDeviceMonitor>();

        var opened = host.AddImportedSource(image);

        Assert.True(opened.IsSuccess, opened.Error);
        Assert.Contains(monitor.CurrentDevices, d => d.DeviceId == opened.Value.DeviceId);
        Assert.True(host.RemoveImportedSource(opened.Value.DeviceId));
        Assert.DoesNotContain(monitor.CurrentDevices, d => d.DeviceId == opened.Value.DeviceId);
        // A second removal of the same id must report false, not throw.
        Assert.False(host.RemoveImportedSource(opened.Value.DeviceId));
    }

    [Fact]
    public async Task ADriveImageReadsPastABadSectorListsItAndChecksAgainstItsSha256()
    {
        var drive = RandomNumberGenerator.GetBytes(8192);
        // Any read touching bytes 1024–1535 fails, so with 512-byte blocks exactly the one block
        // at 1024 is lost and the reads on either side still land.
        int Read(long at, Memory<byte> buffer)
        {
            // The sector at 1024 cannot be read.
            if (at < 1536 && at + buffer.Length > 1024) throw new IOException("sector not found");
            drive.AsMemory((int)at, buffer.Length).CopyTo(buffer);
            return buffer.Length;
        }
        var image = Path.Combine(Directory.CreateTempSubdirectory("gn-image-").FullName, "disk.img");

        RawImageResult r;
        using (var dst = File.Create(image)) r = RawImager.Copy(Read, drive.Length, 512, dst, () => false);
        // VerifyAsync checks against the "hash  name" line written beside the image, so the hash
        // has to cover the image as written, bad sector included.
        File.WriteAllText(image + ".sha256", r.Sha256Hex + "  disk.img\n");

        // The unreadable block is expected as zeros in the image, so the same 512 bytes are
        // cleared in the source before comparing.
        Array.Clear(drive, 1024, 512);
        Assert.Equal(drive, File.ReadAllBytes(image));
        Assert.Equal([(1024L, 512L)], r.Unreadable);
        Assert.EndsWith("1024\t512" + Environment.NewLine, RawImager.UnreadableNote(r, 512));
        Assert.True(await RawImager.VerifyAsync(image, null, default));
    }
}
