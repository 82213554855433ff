using GalteNia.Core.Recovery;

namespace GalteNia.Engine.FileSystems;

/// <summary>Positioned reads from an image and the byte ranges a cluster list covers.</summary>
internal static class ImageIo
{
    /// <summary>Reads <paramref name="count"/> bytes at <paramref name="offset"/>; whatever lies past the
    /// end of the image comes back as zeros, so a short image reads as padded.</summary>
    public static byte[] Read(Stream s, long offset, int count)
    {
        var buffer = new byte[Math.Max(0, count)];
        if (offset < 0 || offset >= s.Length) return buffer;
        s.Position = offset;
        var done = 0;
        while (done < buffer.Length)
        {
            var n = s.Read(buffer, done, buffer.Length - done);
            if (n <= 0) break;
            done += n;
        }
        return buffer;
    }

    /// <summary>The byte ranges of <paramref name="clusters"/> in order, adjacent clusters joined into one
    /// range, cut so the ranges add up to no more than <paramref name="size"/>.</summary>
    public static List<ByteRange> Extents(IEnumerable<uint> clusters, Func<uint, long> clusterOffset, long clusterSize, long size)
    {
        var extents = new List<ByteRange>();
        long left = size;
        foreach (var c in clusters)
        {
            if (left <= 0) break;
            long offset = clusterOffset(c), length = Math.Min(clusterSize, left);
            left -= length;
            if (extents.Count > 0 && extents[^1].Offset + extents[^1].Length == offset)
                extents[^1] = extents[^1] with { Length = extents[^1].Length + length };
            else
                extents.Add(new ByteRange(offset, length));
        }
        return extents;
    }
}
