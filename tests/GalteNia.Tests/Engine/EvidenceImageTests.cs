using System.Security.Cryptography;
using GalteNia.Engine.Images;

namespace GalteNia.Tests.Engine;

public class EvidenceImageTests
{
    [Fact]
    public async Task RawSplitAndE01ImagesHashLikeTheBytesTheyHold()
    {
        var dir = EngineServices.TempDir();
        // The image is 3 MiB + 512 bytes. Only the first MiB is random and the rest is zero, which
        // keeps the E01 small.
        var bytes = new byte[3 * 1024 * 1024 + 512];
        new Random(7).NextBytes(bytes.AsSpan(0, 1024 * 1024));
        var raw = Path.Combine(dir, "phone.img");
        File.WriteAllBytes(raw, bytes);
        var md5 = Convert.ToHexStringLower(MD5.HashData(bytes));

        var split = Path.Combine(dir, "split.");
        for (var i = 0; i < 3; i++)
            File.WriteAllBytes(split + (i + 1).ToString("000"), bytes.AsSpan(i * 1_200_000, Math.Min(1_200_000, bytes.Length - i * 1_200_000)).ToArray());
        // This needs ewfacquire. It writes phone.E01 from the raw image with deflate compression,
        // and -u runs it without prompts.
        EngineServices.Run("ewfacquire", "-u", "-q", "-t", Path.Combine(dir, "phone"), "-f", "encase6", "-c", "deflate:fast",
            "-C", "case", "-D", "phone", "-E", "1", "-e", "tester", "-N", "none", raw);

        foreach (var path in new[] { raw, split + "001", Path.Combine(dir, "phone.E01") })
        {
            Assert.NotEqual(EvidenceImageFormat.Unknown, EvidenceImage.Identify(path));
            var open = EvidenceImage.Open(path);
            Assert.True(open.IsSuccess, open.Error);
            using var s = open.Value;
            // Each format must report the full logical length, not its size on disk.
            Assert.Equal(bytes.Length, s.Length);
            var hash = await EvidenceImage.ComputeMd5Async(s, null, CancellationToken.None);
            Assert.True(hash.IsSuccess, path + ": " + hash.Error);
            Assert.Equal(md5, hash.Value);
        }
    }
}
