using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace GalteNia.Extraction.AppParsers;

/// <summary>
/// Recognises and reads Android's thumbnail caches: the JPEG files under a
/// <c>.thumbnails</c> folder and the <c>.thumbdata</c> files that hold many
/// thumbnails in fixed-size slots.
/// </summary>
public static partial class ThumbnailCache
{
    /// <summary>
    /// Java's <c>String.hashCode()</c>; a <c>.thumbdata</c> file's name ends in
    /// this hash of the URI of the collection it caches.
    /// </summary>
    public static int JavaHash(string s)
    {
        // Matches Java's String.hashCode bit for bit: each UTF-16 char is added as its unsigned
        // value and overflow wraps in 32 bits, so the hash can be negative and agree with the
        // name's "-?" capture.
        var h = 0;
        foreach (var ch in s)
            h = unchecked(31 * h + ch);
        return h;
    }

    /// <summary>
    /// The <c>MediaStore</c> collections whose thumbnails a <c>.thumbdata</c>
    /// file can hold.
    /// </summary>
    private const string ImagesCollection = "content://media/external/images/media",
                         VideoCollection = "content://media/external/video/media";

    /// <summary>
    /// Bytes from a slot's start to its JPEG data: a <c>\x01</c> marker, then
    /// the fields that end in the JPEG's big-endian length.
    /// </summary>
    private const int SlotHeader = 13;

    /// <summary>The slot size of each <c>.thumbdata</c> version that can be read.</summary>
    private static readonly (int Version, int Size)[] SlotSizes = { (3, 10_000), (4, 17_000) };

    /// <summary>The collections, keyed by the Java hash of their URI as a <c>.thumbdata</c> file's name carries it.</summary>
    private static readonly Dictionary<int, ThumbnailOf> ThumbDataCollections = new()
    {
        [JavaHash(ImagesCollection)] = ThumbnailOf.Photo,
        [JavaHash(VideoCollection)] = ThumbnailOf.Video,
    };

    /// <summary>
    /// The kind of media and the media ID a <c>Pictures/.thumbnails/&lt;id&gt;.jpg</c>
    /// or <c>Movies/.thumbnails/&lt;id&gt;.jpg</c> path names; <c>null</c> for
    /// any other path.
    /// </summary>
    public static (ThumbnailOf Of, long MediaId)? MediaStoreThumbnail(string path)
    {
        // Group 2 is capped at 18 digits, so the parse never overflows a long; NumberStyles.None
        // rejects signs and spaces.
        var match = ModernThumbnail().Match(path);
        return match.Success && long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            ? (match.Groups[1].Value.Equals("Movies", StringComparison.OrdinalIgnoreCase) ? ThumbnailOf.Video : ThumbnailOf.Photo, id)
            : null;
    }

    /// <summary>A <c>Pictures/</c> or <c>Movies/</c> <c>.thumbnails/&lt;id&gt;.jpg</c> path.</summary>
    [GeneratedRegex(@"/(Pictures|Movies)/\.thumbnails/(\d{1,18})\.jpg$", RegexOptions.IgnoreCase)]
    private static partial Regex ModernThumbnail();

    /// <summary>A legacy <c>DCIM/.thumbnails/&lt;number&gt;.jpg</c> path.</summary>
    [GeneratedRegex(@"/DCIM/\.thumbnails/(\d{1,18})\.jpg$", RegexOptions.IgnoreCase)]
    private static partial Regex LegacyThumbnail();

    /// <summary>A <c>.thumbdata&lt;version&gt;-&lt;hash&gt;</c> file name.</summary>
    [GeneratedRegex(@"(?:^|/)\.thumbdata(\d+)-(-?\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex ThumbData();

    /// <summary>True for a legacy <c>DCIM/.thumbnails/&lt;number&gt;.jpg</c> path.</summary>
    public static bool IsLegacyThumbnail(string path) => LegacyThumbnail().IsMatch(path);

    /// <summary>
    /// The time a legacy thumbnail's name gives in Unix milliseconds;
    /// <c>null</c> for any other path or for a time outside 2005–2099.
    /// </summary>
    public static DateTimeOffset? LegacyMadeAt(string path)
    {
        var match = LegacyThumbnail().Match(path);
        // The bounds are 2005-01-01 and 2100-01-01 UTC in milliseconds; a number outside them is
        // taken as not a timestamp, and 18 digits can't overflow the parse.
        return !match.Success || !long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var ms) || ms is < 1_104_537_600_000 or >= 4_102_444_800_000
            ? null
            : DateTimeOffset.FromUnixTimeMilliseconds(ms);
    }

    /// <summary>True for a <c>.thumbdata</c> file name of a version that can be read.</summary>
    public static bool IsThumbData(string path)
    {
        var match = ThumbData().Match(path);
        // The version is matched as text, so "03" or "004" counts as no readable version even
        // though it parses to 3 or 4.
        return match is not null && match.Success && SlotSizes.Any(s => s.Version.ToString(CultureInfo.InvariantCulture) == match.Groups[1].Value);
    }

    /// <summary>
    /// Which collection a <c>.thumbdata</c> file caches, by the hash in its
    /// name; <c>null</c> for any other name or an unknown hash.
    /// </summary>
    public static ThumbnailOf? ThumbDataCollection(string path)
    {
        var match = ThumbData().Match(path);
        // AllowLeadingSign keeps negative hashes; a hash beyond int range fails the parse and
        // gives null rather than throwing.
        return match.Success && int.TryParse(match.Groups[2].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var hash) && ThumbDataCollections.TryGetValue(hash, out var Of)
            ? Of
            : null;
    }

    /// <summary>
    /// Reads a <c>.thumbdata</c> file's slots at the slot size of the version
    /// its name gives. An unknown version, or slots that only turn up at
    /// another version's size, yields no slots and a problem.
    /// </summary>
    public static ThumbDataFile ParseThumbData(ReadOnlySpan<byte> bytes, string fileName)
    {
        var match = ThumbData().Match(fileName);
        // With no match, version 0 finds no slot size, so the default tuple's size of 0 sends it
        // to the unknown-version problem.
        var version = match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        var (_, size) = SlotSizes.FirstOrDefault(s => s.Version == version);
        if (size == 0)
            return new(null, Array.Empty<ThumbDataSlot>(), $"unknown thumbnail file version {version}; not decoded");
        // Found slots at the named version's size win outright; other sizes are tried only when
        // none turn up.
        var versioned = Slots(bytes, size);
        if (versioned.Count > 0)
            return new(size, versioned);
        foreach (var (v, s) in SlotSizes.Where(s => s.Version != version))
            if (Slots(bytes, s).Count > 0)
                return new(null, Array.Empty<ThumbDataSlot>(), $"its thumbnails sit in .thumbdata{v} slots, not the version its name says ({version}); not decoded");
        // A file whose slots show at no known size is still read as its named version, just with
        // no thumbnails and no problem.
        return new(size, Array.Empty<ThumbDataSlot>());
    }

    private static List<ThumbDataSlot> Slots(ReadOnlySpan<byte> bytes, int size)
    {
        var slots = new List<ThumbDataSlot>();
        // The loop needs the 13-byte header and the JPEG's three magic bytes in range; a trailing
        // partial slot that can't hold them is skipped. The long offset keeps the sum from
        // overflowing.
        for (var off = 0L; off + SlotHeader + 3 <= bytes.Length; off += size)
        {
            // Only the start is bounded; the slice runs to the file's end, so reads past this slot
            // are limited by the length check below.
            var slot = bytes[(int)off..];
            if (slot[0] != 1
                || slot[SlotHeader] != 0xff
                || slot[SlotHeader + 1] != 0xd8
                || slot[SlotHeader + 2] != 0xff)
                continue;
            // The JPEG's big-endian length, in the four bytes before its data.
            var length = BinaryPrimitives.ReadInt32BigEndian(slot.Slice(9));
            // More than the JPEG's magic, no more than the slot holds, and within the file.
            if (length > 3 && length <= size - SlotHeader && off + SlotHeader + length <= bytes.Length)
                slots.Add(new(off / size, off + SlotHeader, length));
        }
        return slots;
    }

    /// <summary>
    /// The ids in the <c>Row:</c> lines of a <c>content query</c>'s output;
    /// empty for "No result found", <c>null</c> when a line isn't understood
    /// or the output holds no result at all.
    /// </summary>
    public static HashSet<long>? ParseIds(string output)
    {
        var ids = new HashSet<long>();
        var sawResultsSection = false;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            // An empty result still counts as a results section, so it yields an empty set rather
            // than null.
            if (line.StartsWith("No result found", StringComparison.Ordinal))
                sawResultsSection = true;
            else
            {
                var match = IdRow().Match(line);
                // Any line that is neither a row nor "No result found" voids the whole parse, so
                // partial or error output never passes for a complete list.
                if (!match.Success)
                    return null;
                // The regex allows any digit run, so a value beyond long range throws here rather
                // than returning null.
                ids.Add(long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
                sawResultsSection = true;
            }
        }
        return sawResultsSection ? ids : null;
    }

    /// <summary>A query's <c>Row:</c> lines into file name → the linked record, null when unlinked.</summary>
    public static Dictionary<string, long?>? ParseThumbnailRows(string output)
    {
        // File names are compared ignoring case, so two paths differing only in case collapse to
        // one entry, the later row winning.
        var rows = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);
        var sawResultsSection = false;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            if (line.StartsWith("No result found", StringComparison.Ordinal))
                sawResultsSection = true;
            else
            {
                var match = ThumbnailRow().Match(line);
                if (!match.Success)
                    return null;
                // "NULL" fails the parse and records the file as unlinked.
                long? linked = long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : null;
                // Only the file name is kept, so rows from different folders with the same name
                // overwrite each other.
                rows[Path.GetFileName(match.Groups[1].Value.Trim())] = linked;
                sawResultsSection = true;
            }
        }
        return sawResultsSection ? rows : null;
    }

    /// <summary>A <c>Row: N _id=&lt;id&gt;</c> line.</summary>
    [GeneratedRegex(@"^Row: \d+ _id=(\d+)$")]
    private static partial Regex IdRow();

    /// <summary>
    /// A <c>Row: N _data=&lt;path&gt;, image_id|video_id=&lt;id|NULL&gt;</c> line;
    /// the greedy path capture keeps a path that itself holds ", ".
    /// </summary>
    [GeneratedRegex(@"^Row: \d+ _data=(.*), (?:image_id|video_id)=(\d+|NULL)$")]
    private static partial Regex ThumbnailRow();
}

/// <summary>The kind of media a thumbnail belongs to.</summary>
public enum ThumbnailOf
{
    Photo,
    Video,
}

/// <summary>A read <c>.thumbdata</c> file: its slot size, its slots, and why it wasn't decoded.</summary>
public sealed record ThumbDataFile(int? SlotSize, IReadOnlyList<ThumbDataSlot> Slots, string? Problem = null);

/// <summary>One thumbnail record within a <c>.thumbdata</c> file.</summary>
public sealed record ThumbDataSlot(long Id, long ImageOffset, int ImageLength);
