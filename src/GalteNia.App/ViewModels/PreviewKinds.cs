namespace GalteNia.App.ViewModels;

/// <summary>Which inline preview a file gets, by its extension (with the dot, any case).</summary>
public static class PreviewKinds
{
    /// <summary>
    /// Lookups ignore case, so ".JPG" and ".jpg" match alike.
    /// </summary>
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".ico" };
    private static readonly HashSet<string> Texts = new(StringComparer.OrdinalIgnoreCase)
        { ".txt", ".log", ".csv", ".json", ".xml", ".html", ".htm", ".md", ".ini", ".cfg", ".conf", ".vcf", ".ics", ".eml" };
    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".m4v", ".mov", ".3gp", ".avi", ".wmv", ".mkv", ".webm" };
    private static readonly HashSet<string> Audios = new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".m4a", ".aac", ".wav", ".wma", ".amr", ".ogg", ".opus", ".flac" };
    private static readonly HashSet<string> Documents = new(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".doc", ".xls", ".ppt" };

    /// <summary>
    /// The sets are tried in order and the first that holds the extension wins. A null extension is
    /// looked up as empty.
    /// </summary>
    public static FileKind Of(string? extension)
    {
        var e = extension ?? "";
        if (Images.Contains(e)) return FileKind.Image;
        if (Texts.Contains(e)) return FileKind.Text;
        if (Videos.Contains(e)) return FileKind.Video;
        if (Audios.Contains(e)) return FileKind.Audio;
        // DocumentText is consulted only for extensions that are in none of the earlier sets.
        if (Documents.Contains(e) || GalteNia.Engine.Preview.DocumentText.CanExtract(e)) return FileKind.Document;
        return FileKind.Other;
    }
}
