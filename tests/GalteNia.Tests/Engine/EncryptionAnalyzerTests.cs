using GalteNia.Core.Forensic;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Engine;

public class EncryptionAnalyzerTests
{
    [Fact]
    public void AGptImageWithAPlainUserdataPartitionIsReadable()
    {
        var dir = EngineServices.TempDir();
        var img = Path.Combine(dir, "flash.img");
        var data = Path.Combine(dir, "userdata.img");
        // A zeroed 16 MiB file is used as the disk.
        File.WriteAllBytes(img, new byte[16 * 1024 * 1024]);
        // This needs sgdisk. Partition 1 takes 2M, which is 4096 sectors of 512 bytes. Partition 2
        // starts at 0, meaning the first free sector.
        EngineServices.Run("sgdisk", "-n", "1:2048:+2M", "-c", "1:boot", "-n", "2:0:+8M", "-c", "2:userdata", img);
        // The userdata file system is built on its own at 8M, the same size as partition 2, so it
        // fills the partition exactly.
        EngineServices.Run("mkfs.ext4", "-q", "-F", data, "8M");
        // userdata starts right after boot: sector 2048 + 4096.
        using (var target = new FileStream(img, FileMode.Open, FileAccess.Write))
        {
            // This is 6144 × 512 = 3,145,728 bytes. The 512L makes the multiplication use long.
            target.Position = (2048 + 4096) * 512L;
            target.Write(File.ReadAllBytes(data));
        }

        var analyzer = EngineServices.Build().GetRequiredService<IEncryptionAnalyzer>();
        var report = analyzer.Analyze(img, null);

        Assert.True(report.IsSuccess, report.Error);
        Assert.Equal("GPT", report.Value.PartitionTableKind);
        Assert.Equal(["boot", "userdata"], report.Value.Partitions.Select(p => p.Name));
        Assert.Equal(DecryptStatus.ReadableInPlace, report.Value.Status);
        Assert.Equal("ext4", report.Value.UserData!.FileSystem);
    }
}
