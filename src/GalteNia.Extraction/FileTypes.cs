using GalteNia.Core;
using GalteNia.Core.Devices;

namespace GalteNia.Extraction;

/// <summary>
/// What kind of file a name or its first bytes say it is. Names are matched by extension,
/// ignoring case; a file whose extension says nothing is told from its header bytes.
/// </summary>
public static class FileTypes
{
    private static readonly Dictionary<string, ArtifactType> ByExtension = Build(
        (ArtifactType.Photo, [".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".heic", ".heif", ".dng", ".tif", ".tiff", ".cr2", ".nef", ".arw"]),
        (ArtifactType.Video, [".mp4", ".mov", ".3gp", ".mkv", ".avi", ".webm", ".m4v", ".mpg", ".mpeg", ".ts"]),
        (ArtifactType.Audio, [".mp3", ".aac", ".m4a", ".ogg", ".opus", ".wav", ".amr", ".flac", ".3ga", ".caf"]),
        (ArtifactType.Document, [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".odt", ".ods", ".odp", ".csv", ".pages", ".numbers", ".key", ".epub"]),
        (ArtifactType.Archive, [".apk", ".apks", ".xapk", ".zip", ".rar", ".7z", ".tar", ".gz"]),
        (ArtifactType.ApplicationData, [".db", ".sqlite", ".sqlitedb", ".sqlite3"]));

    /// <summary>Extensions that say nothing of the content (and no extension at all): these are sniffed.</summary>
    public static IReadOnlyCollection<string> OpaqueExtensions { get; } = [".bin", ".tmp", ".dat", ".cache", ".0", ".1", ".exo", ".enc"];

    public static ArtifactType Classify(string name) =>
        ByExtension.GetValueOrDefault(Path.GetExtension(name).ToLowerInvariant(), ArtifactType.UnknownBinary);

    /// <summary>A listed file: the type its content showed wins over the type its name gives.</summary>
    public static ArtifactType Classify(FileSystemNode file) =>
        Classify(file.ContentExtension is { } ext ? ext : file.Name);

    /// <summary>The name to show: a sniffed file with no telling extension gets the one its content showed.</summary>
    public static string DisplayName(FileSystemNode file) =>
        file.ContentExtension is { } ext && !file.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? file.Name + ext : file.Name;

    public static bool NeedsSniffing(string name)
    {
        var ext = Path.GetExtension(name);
        return ext.Length == 0 || OpaqueExtensions.Contains(ext.ToLowerInvariant());
    }

    /// <summary>The extension (with its dot) the header bytes show, or null when they show none this knows.</summary>
    public static string? Sniff(byte[] head)
    {
        ReadOnlySpan<byte> h = head;
        if (h.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return ".jpg";
        if (h.StartsWith(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' })) return ".png";
        if (h.StartsWith("GIF8"u8)) return ".gif";
        if (h.StartsWith("%PDF"u8)) return ".pdf";
        if (h.StartsWith("PK\x03\x04"u8)) return ".zip";
        if (h.StartsWith("SQLite format 3"u8)) return ".db";
        if (h.StartsWith("ID3"u8)) return ".mp3";
        if (h.StartsWith("OggS"u8)) return ".ogg";
        if (h.StartsWith("#!AMR"u8)) return ".amr";
        if (h.StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 })) return ".mkv";
        if (h.Length >= 12 && h.StartsWith("RIFF"u8))
            return h[8..12].SequenceEqual("WEBP"u8) ? ".webp" : h[8..12].SequenceEqual("WAVE"u8) ? ".wav" : h[8..12].SequenceEqual("AVI "u8) ? ".avi" : null;
        if (h.Length >= 12 && h[4..8].SequenceEqual("ftyp"u8))
        {
            var brand = System.Text.Encoding.ASCII.GetString(h[8..12]);
            return brand switch { "heic" or "heix" or "mif1" or "msf1" => ".heic", "qt  " => ".mov", "M4A " => ".m4a", "3gp4" or "3gp5" or "3gp6" => ".3gp", _ => ".mp4" };
        }
        return null;
    }

    /// <summary>A name safe to use as one file name on this PC; the fallback when nothing is left of it.</summary>
    public static string SafeFileName(string? name, string fallback)
    {
        name ??= "";
        foreach (var c in Path.GetInvalidFileNameChars().Append('/').Append('\\')) name = name.Replace(c, '_');
        name = name.Trim().TrimEnd('.');
        return name.Length == 0 ? fallback : name.Length > 150 ? name[..150] : name;
    }

    private static Dictionary<string, ArtifactType> Build(params (ArtifactType Type, string[] Exts)[] groups)
    {
        var map = new Dictionary<string, ArtifactType>(StringComparer.OrdinalIgnoreCase);
        foreach (var (type, exts) in groups)
            foreach (var e in exts) map[e] = type;
        return map;
    }
}
