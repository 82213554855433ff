using GalteNia.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Engine;

public class VolumeFileSystemTests
{
    private static readonly IVolumeFileSystemReader Reader = EngineServices.Build().GetRequiredService<IVolumeFileSystemReader>();

    [Fact]
    public void AFatImageListsADeletedLongNamedFile()
    {
        var dir = EngineServices.TempDir();
        var img = Path.Combine(dir, "sd.img");
        var kept = Path.Combine(dir, "kept.txt");
        var gone = Path.Combine(dir, "Holiday photo list.txt");
        File.WriteAllText(kept, "still here");
        // Each line is 25 bytes, so the file is 40 × 25 = 1000 bytes, which spans more than one
        // sector.
        File.WriteAllText(gone, string.Concat(Enumerable.Repeat("beach, harbour, old town\n", 40)));
        // With -C, mkfs.vfat creates the image file. The count is in 1 KiB blocks, so this is a 4
        // MiB image.
        EngineServices.Run("mkfs.vfat", "-C", img, "4096");
        EngineServices.Run("mcopy", "-i", img, kept, gone, "::/");
        EngineServices.Run("mdel", "-i", img, "::/Holiday photo list.txt");

        using var s = File.OpenRead(img);
        var entries = Reader.Read(s, new List<string>()).ToList();
        Assert.Contains(entries, e => e.Name == "kept.txt" && !e.IsDeleted);
        var deleted = Assert.Single(entries, e => e.IsDeleted);
        // Only the ending is asserted, because deletion overwrites the first byte of the directory
        // entry.
        Assert.EndsWith("oliday photo list.txt", deleted.Name);
        Assert.Equal(new FileInfo(gone).Length, deleted.SizeBytes);
        // The extents must add up to the exact file size, not to a whole number of clusters.
        Assert.Equal(deleted.SizeBytes, deleted.Extents.Sum(x => x.Length));
    }

    [Fact]
    public void AnExt4ImageListsItsDeletedEntry()
    {
        var dir = EngineServices.TempDir();
        var root = Directory.CreateDirectory(Path.Combine(dir, "root")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "DCIM"));
        File.WriteAllText(Path.Combine(root, "DCIM", "notes.txt"), "kept");
        // (byte)i wraps every 256, so the 20000 bytes repeat the pattern 0 to 255.
        File.WriteAllBytes(Path.Combine(root, "DCIM", "gone.bin"), Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray());
        var img = Path.Combine(dir, "data.img");
        // -d fills the new image from the root folder. -F lets mkfs write to a regular file
        // instead of a device.
        EngineServices.Run("mkfs.ext4", "-q", "-F", "-d", root, img, "8M");
        // debugfs unlinks the file inside the image in place, so its directory entry and data are
        // left for the reader to find.
        EngineServices.Run("debugfs", "-w", "-R", "rm /DCIM/gone.bin", img);

        using var s = File.OpenRead(img);
        var entries = Reader.Read(s, new List<string>()).ToList();
        Assert.Contains(entries, e => e.Path.EndsWith("DCIM/notes.txt") && !e.IsDeleted);
        Assert.Contains(entries, e => e.Name == "gone.bin" && e.IsDeleted);
    }
}
