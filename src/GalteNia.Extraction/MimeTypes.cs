namespace GalteNia.Extraction;

/// <summary>File extensions for the MIME types messages carry.</summary>
public static class MimeTypes
{
    private static readonly Dictionary<string, string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/jpeg"] = ".jpg", ["image/jpg"] = ".jpg", ["image/png"] = ".png", ["image/gif"] = ".gif",
        ["image/webp"] = ".webp", ["image/heic"] = ".heic", ["image/bmp"] = ".bmp",
        ["video/mp4"] = ".mp4", ["video/3gpp"] = ".3gp", ["video/quicktime"] = ".mov", ["video/webm"] = ".webm",
        ["audio/amr"] = ".amr", ["audio/mpeg"] = ".mp3", ["audio/mp4"] = ".m4a", ["audio/aac"] = ".aac",
        ["audio/ogg"] = ".ogg", ["audio/wav"] = ".wav", ["audio/3gpp"] = ".3gp",
        ["text/plain"] = ".txt", ["text/x-vcard"] = ".vcf", ["text/vcard"] = ".vcf", ["text/x-vcalendar"] = ".vcs",
        ["application/pdf"] = ".pdf", ["application/smil"] = ".smil",
    };

    /// <summary>
    /// The extension (with its dot) for a MIME type; failing that, the one the file's own name
    /// carries; else an empty string.
    /// </summary>
    public static string Extension(string? mime, string? name = null) =>
        mime is not null && Extensions.TryGetValue(mime.Split(';')[0].Trim(), out var ext) ? ext
            : Path.GetExtension(name ?? "");
}
