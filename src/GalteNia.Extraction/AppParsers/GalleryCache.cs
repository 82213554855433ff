using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace GalteNia.Extraction.AppParsers;

/// <summary>Media names pulled back out of an OPPO Gallery thumbnail cache.</summary>
/// <remarks>
/// Cache files are named <c>...cache.&lt;n&gt;</c> and sit in a <c>cache</c> folder. Each
/// record holds the cache-entry name and a small encoded copy of the image (JPEG, PNG or
/// WebP); for video it is a picture of the video, not the video itself.
/// </remarks>
public sealed record GalleryCacheRecord(
    long RecordOffset, string Key, long ImageOffset, long ImageLength, string ImageType
) {
    /// <summary>
    /// Key "a/image/42+1600000000+x" gives ItemPath "a/image/42".
    /// </summary>
    public string ItemPath => Key.Split('+') is var p && p.Length > 2 ? string.Join('+', p[..^2]) : p[0];

    /// <summary>"image", "video", or null when the name says neither.</summary>
    public string? MediaKind =>
        ItemPath.Contains("/video/", StringComparison.OrdinalIgnoreCase) ? "video" :
        ItemPath.Contains("/image/", StringComparison.OrdinalIgnoreCase) ? "image" : null;

    /// <summary>The MediaStore id the Gallery gave it, when the name ends in one.</summary>
    public string? MediaId {
        get {
            string? id = ItemPath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            // Only an all-digit last segment counts. "a/image/42" gives "42", and "a/image/" gives
            // null.
            return id is not null && id.All(char.IsAsciiDigit) ? id : null;
        }
    }

    /// <summary>
    /// The date the file had on the phone, from the Unix seconds held in the key's
    /// second-to-last '+'-separated part; null when absent or outside 2000..2100.
    /// </summary>
    public DateTimeOffset? OriginalModified {
        get {
            string[] parts = Key.Split('+');
            if (parts.Length < 3 || !long.TryParse(parts[^2], NumberStyles.None, CultureInfo.InvariantCulture, out long seconds)) return null;
            return seconds is >= 946_684_800 and < 4_102_444_800      // 2000-01-01 .. 2100-01-01
                ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
        }
    }
}

/// <param name="Layout">The decoded layout's name, or null for a magic-only or unrecognised file.</param>
/// <param name="Problem">
/// Why it stopped short of a clean end — null means a whole file; "layout not decoded"
/// separates truncation from a layout this code does not know.
/// </param>
public sealed record GalleryCacheFile(
    string? Layout, IReadOnlyList<GalleryCacheRecord> Records, string? Problem
);

public static class GalleryCache {
    public const uint DataMagic = 0xBD248510;

    // Each layout stores its header offsets and checksums shifted by a fixed amount;
    // the first header's payload offset tells them apart.
    private static readonly (string Name, uint FirstPayloadAt, uint Adler32Origin)[] Layouts = [
        ("Android Gallery", 0, 0),
        ("ColorOS Gallery", 0x09090909u, 0x08080707u),
    ];
    private const int HeaderSize = 20;

    public static bool IsCandidate(string path) {
        string name = Path.GetFileName(path);
        int dot = name.LastIndexOf('.');
        // The suffix must be exactly one digit, so "imgcache.3" matches and "imgcache.12" does
        // not.
        return dot > 0 && dot == name.Length - 2 && char.IsAsciiDigit(name[dot + 1])
            && name[..dot].EndsWith("cache", StringComparison.OrdinalIgnoreCase)
            && path.Replace('\\', '/').Contains("/cache/", StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasMagic(ReadOnlySpan<byte> head) =>
        head.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(head) == DataMagic;

    public static GalleryCacheFile Parse(ReadOnlySpan<byte> d) {
        if (!HasMagic(d)) return new(null, [], "not a Gallery cache file");
        // A file holding only the magic counts as a whole, empty cache, with no records and no
        // problem.
        if (d.Length == 4) return new(null, [], null);
        // The first record needs 24 bytes in all: 4 bytes of magic plus a 20-byte header.
        if (d.Length < 24) return new(null, [], "the first record is cut short");
        uint firstOffset = BinaryPrimitives.ReadUInt32LittleEndian(d[16..]);
        // The first header starts at byte 4, so its payload field sits at 4 + 12 = 16.
        var layout = Layouts.FirstOrDefault(l => firstOffset - l.FirstPayloadAt == 4);
        if (layout.Name is null)
            return new(null, [], "unrecognised record layout (not decoded)");

        var records = new List<GalleryCacheRecord>();
        string? problem = null;
        int torn = 0;
        long at = 4;
        // Records follow each other. A header whose payload offset does not point at
        // itself, or whose payload runs past the end, stops the walk; a record that
        // fails its checksum or holds no image is counted and skipped.
        while (at + HeaderSize <= d.Length) {
            var header = d.Slice((int)at, HeaderSize);
            // The subtraction happens in uint before widening, so it wraps modulo 2^32. A stored
            // 0x09090909 + at gives back at, and any smaller value becomes huge and fails the
            // check below.
            ulong payload = BinaryPrimitives.ReadUInt32LittleEndian(header[12..]) - layout.FirstPayloadAt;
            // The difference is also taken in uint, so size is never negative, and size <= 0
            // rejects only a zero-length payload.
            long size = BinaryPrimitives.ReadUInt32LittleEndian(header[16..]) - layout.FirstPayloadAt;
            // Every header's payload field must equal its own start. The first header sits at 4,
            // which is why Parse keys the layout on firstOffset - FirstPayloadAt == 4.
            if ((long)payload != at || size <= 0 || at + HeaderSize + size > d.Length) {
                problem = $"the records stop making sense at byte {at:N0} (cut short or overwritten); " +
                          $"the {records.Count:N0} record(s) before it are kept";
                break;
            }
            var data = d.Slice((int)(at + HeaderSize), (int)size);
            bool ok = BinaryPrimitives.ReadUInt32LittleEndian(header[8..]) - layout.Adler32Origin == Adler32(data);
            var part = ok ? Split(data) : null;
            if (part is { } p)
                records.Add(new(at, p.Key, at + HeaderSize + p.ImageOffset, size - p.ImageOffset, p.Type));
            else torn++;
            // Skipped records still advance by their full size, so one bad record does not stop
            // the walk.
            at += HeaderSize + size;
        }
        // torn counts records that failed the checksum as well as records where no image signature
        // was found.
        if (torn > 0) problem = (problem is null ? "" : problem + "; ") +
                                $"{torn:N0} record(s) failed their checksum and were left out";
        return new(layout.Name, records, problem);
    }

    /// <summary>
    /// The payload is the cache-entry name and the image side by side: the name first
    /// (UTF-16 when its second byte is zero, UTF-8 otherwise), then a JPEG, PNG or WebP
    /// image starting within the first 2048 bytes.
    /// </summary>
    private static (string Key, int ImageOffset, string Type)? Split(ReadOnlySpan<byte> data) {
        int limit = Math.Min(data.Length, 2048);
        // Stopping 12 bytes short keeps the WebP test in range, since it reads up to byte i + 11.
        for (int i = 0; i + 12 <= limit; i++) {
            string? kind =
                data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF ? "jpeg" :
                data[i..].StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47]) ? "png" :
                data[i..].StartsWith("RIFF"u8) && data[(i + 8)..].StartsWith("WEBP"u8) ? "webp" : null;
            if (kind is null) continue;
            var key = data[..i];
            // UTF-16 is assumed only for an even-length name whose second byte is zero. An ASCII
            // name in UTF-16LE, such as "a", is 61 00.
            string text = key.Length >= 2 && key.Length % 2 == 0 && key[1] == 0
                ? Encoding.Unicode.GetString(key) : Encoding.UTF8.GetString(key);
            // Trailing NULs are dropped so padding after the name does not end up in Key.
            return (text.TrimEnd('\0'), i, kind);
        }
        return null;
    }

    /// <summary>zlib's adler32 — what the caches' integrity values are made of.</summary>
    private static uint Adler32(ReadOnlySpan<byte> data) {
        uint a = 1, b = 0;
        while (data.Length > 0) {
            // Chunks stay at or under 5552 bytes so b cannot overflow 32 bits before the modulo.
            // This is zlib's NMAX.
            var chunk = data[..Math.Min(data.Length, 5552)];
            foreach (byte c in chunk) { a += c; b += a; }
            a %= 65521; b %= 65521;
            data = data[chunk.Length..];
        }
        return (b << 16) | a;
    }
}
