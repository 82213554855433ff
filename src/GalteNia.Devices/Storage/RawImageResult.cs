namespace GalteNia.Devices.Storage;

/// <summary>
/// The outcome of a raw copy: bytes written, the SHA-256 of the image as written (empty when
/// stopped), the zero-filled unreadable extents, and whether it was stopped or came up short.
/// </summary>
public sealed record RawImageResult(long BytesWritten, string Sha256Hex,
    IReadOnlyList<(long Offset, long Length)> Unreadable, bool Stopped, bool Truncated)
{
    /// <summary>Total bytes zero-filled in place of unreadable areas.</summary>
    public long UnreadableBytes => Unreadable.Sum(u => u.Length);
}
