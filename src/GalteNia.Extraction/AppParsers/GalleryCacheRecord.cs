namespace GalteNia.Extraction.AppParsers;

using System.Buffers.Binary;
using System.Globalization;

/// <summary>
/// One record of a gallery app's media cache: where the record sits, its key string
/// (the item's on-device path followed by '+'-separated size, modified time and type),
/// and the offset, length and type of the cached image bytes.
/// </summary>
public sealed record GalleryCacheRecord(
    long RecordOffset, string Key, long ImageOffset, long ImageLength, string ImageType)
{
    /// <summary>The item's on-device path, without the +size+mtime+type suffix.</summary>
    public string ItemPath => Key.Split('+') is var p && p.Length > 3 ? string.Join('+', p[..^3]) : p[0];

    /// <summary>video or image, from the key's own path segment; null when neither.</summary>
    public string? MediaKind => ItemPath.Contains("/video/", StringComparison.OrdinalIgnoreCase) ? "video"
        : ItemPath.Contains("/image/", StringComparison.OrdinalIgnoreCase) ? "image"
        : null;

    /// <summary>The numeric media id, the last path segment when it is all digits, null
    /// when the path carries no numeric id this way.</summary>
    public string? MediaId
    {
        get
        {
            // Empty segments are dropped, so a trailing slash does not hide the id, and the last
            // segment is never empty for the digit test.
            var last = ItemPath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            return last != null && last.All(char.IsAsciiDigit) ? last : null;
        }
    }

    /// <summary>The file's modified time, read from the key's second-to-last segment as
    /// epoch seconds (UTC); null when the segment is not a plausible epoch, so a bogus key
    /// does not produce a year-1970 or a far-future timestamp as if it were real.</summary>
    public DateTimeOffset? OriginalModified
    {
        get
        {
            // Fields are counted from the end, so a '+' inside the path still leaves the modified
            // time at parts[^2]: "a+b+2048+1600000000+jpg" reads 1600000000.
            var parts = Key.Split('+');
            // NumberStyles.None takes digits only: no sign, spaces or separators.
            if (parts.Length < 3 || !long.TryParse(parts[^2], NumberStyles.None, CultureInfo.InvariantCulture, out var epoch))
                return null;
            // 2000-01-01 .. 2100-01-01: a real media file's plausible range, neither a
            // zero that is really a sentinel for "unknown" nor a 64-bit garbage read as
            // a seconds count.
            if (epoch is < 946_684_800 or >= 4_102_444_800)
                return null;
            // The lower bound is inclusive; the result carries a zero UTC offset.
            return DateTimeOffset.FromUnixTimeSeconds(epoch);
        }
    }
}
