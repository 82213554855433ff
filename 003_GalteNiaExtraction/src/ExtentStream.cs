namespace GalteNia.Extraction;

/// <summary>
/// A read-only, seekable view of a file that lies in scattered runs of a larger stream, read as
/// one contiguous file. The stream underneath is not disposed with the view.
/// </summary>
public sealed class ExtentStream(Stream inner, IReadOnlyList<GalteNia.Core.Recovery.ByteRange> extents) : Stream
{
    private readonly long _length = extents.Sum(e => Math.Max(0, e.Length));
    private long _position;

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => _length;
    public override long Position { get => _position; set => _position = Math.Clamp(value, 0, _length); }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int total = 0;
        long start = 0;
        foreach (var e in extents)
        {
            if (count == 0) break;
            long len = Math.Max(0, e.Length);
            // Skips the runs wholly before the position; reads on from the one it falls in.
            if (_position >= start + len) { start += len; continue; }
            long within = _position - start;
            inner.Position = e.Offset + within;
            int want = (int)Math.Min(count, len - within);
            int got = inner.Read(buffer, offset, want);
            if (got <= 0) break;
            total += got; offset += got; count -= got; _position += got;
            if (got < want) break;
            start += len;
        }
        return total;
    }

    public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
    {
        SeekOrigin.Begin => offset,
        SeekOrigin.Current => _position + offset,
        _ => _length + offset,
    };

    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
