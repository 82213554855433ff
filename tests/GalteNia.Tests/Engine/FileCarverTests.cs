using GalteNia.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using static GalteNia.Tests.Extraction.ImportedSourceScanTests;

namespace GalteNia.Tests.Engine;

public class FileCarverTests
{
    private static IFileCarver Carver() =>
        EngineServices.Build().GetRequiredService<IFileCarver>();

    /// <summary>
    /// This builds a PNG chunk: the data length as a 4-byte big-endian value, then type and data,
    /// then a big-endian CRC-32 over type and data. The Reverse calls assume a little-endian host.
    /// </summary>
    private static byte[] Chunk(string type, byte[] data)
    {
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint c = 0xFFFFFFFF;
        foreach (var b in body)
        {
            c ^= b;
            // This is the reflected CRC-32 with polynomial 0xEDB88320, starting from and finally
            // xored with all ones, as PNG chunks use.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        c ^= 0xFFFFFFFF;
        return [.. BitConverter.GetBytes(data.Length).Reverse(), .. body, .. BitConverter.GetBytes(c).Reverse()];
    }

    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
    /// <summary>
    /// The IHDR describes a 1×1 image at bit depth 8. The IDAT bytes are not valid compressed data,
    /// yet the test expects the whole file to be carved.
    /// </summary>
    private static readonly byte[] Png =
        [.. PngSignature, .. Chunk("IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 0, 0, 0, 0]), .. Chunk("IDAT", [1, 2, 3, 4]), .. Chunk("IEND", [])];

    private static async Task<List<CarvedFile>> CarveAsync(byte[] blob, CarveOptions options)
    {
        var dir = EngineServices.TempDir();
        var found = new List<CarvedFile>();
        await foreach (var f in Carver().CarveAsync(new MemoryStream(blob), dir, options)) found.Add(f);
        return found;
    }

    [Fact]
    public async Task Finds_a_jpeg_and_a_png_inside_a_blob_and_rejects_a_truncated_png()
    {
        byte[] Junk(int n) => Enumerable.Repeat((byte)0xAA, n).ToArray();
        // A PNG cut off inside its IDAT chunk, with other bytes after it.
        byte[] truncated = [.. PngSignature, .. Chunk("IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 0, 0, 0, 0]), .. Chunk("IDAT", new byte[100])[..40]];
        // Jpeg comes from ImportedSourceScanTests through the using static. The 0xAA filler holds
        // no file signature.
        byte[] blob = [.. Junk(1000), .. Jpeg, .. Junk(777), .. Png, .. Junk(500), .. truncated, .. Junk(300)];

        var found = await CarveAsync(blob, new CarveOptions());

        // The truncated PNG must not be reported. Hits come back in offset order.
        Assert.Equal(["jpeg", "png"], found.Select(f => f.Type));
        Assert.Equal(1000, found[0].Offset);
        Assert.Equal(Jpeg, File.ReadAllBytes(found[0].OutputPath));
        // The PNG starts after 1000 filler bytes, the JPEG and 777 more filler bytes.
        Assert.Equal(1000 + Jpeg.Length + 777, found[1].Offset);
        Assert.Equal(Png, File.ReadAllBytes(found[1].OutputPath));
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Png)), found[1].Sha256);
    }

    [Fact]
    public async Task A_resumed_carve_starts_at_its_offset_and_keeps_to_the_type_filter()
    {
        byte[] blob = [.. Png, .. Jpeg, .. Png];

        // StartOffset 1 passes the signature of the PNG at 0. The filter drops the JPEG, which
        // leaves only the second PNG.
        var found = await CarveAsync(blob, new CarveOptions { StartOffset = 1, TypeFilter = new HashSet<string> { "png" } });

        Assert.Equal(Png.Length + Jpeg.Length, Assert.Single(found).Offset);
    }
}
