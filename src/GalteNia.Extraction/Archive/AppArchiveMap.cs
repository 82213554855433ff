using GalteNia.Core.Abstractions;

namespace GalteNia.Extraction.Archive;

/// <summary>
/// App and Package are null when no rule places the file; Package is also null for the ordinary
/// media folders.
/// </summary>
public readonly record struct ArchivePlacement(
    string? App, string? Package, ArchiveCategory Category);

/// <summary>
/// Places a file from a device archive: which app it belongs to, and what kind of file it is.
/// </summary>
/// <remarks>
/// <para>
/// App data directories (<c>/data/data/&lt;package&gt;/…</c>) and shared-storage app folders
/// (<c>/Android/data/&lt;package&gt;/…</c>) name the package as the OS placed it; the name shown is
/// taken from <see cref="AppDataCatalog"/> where it knows the package, otherwise tidied from the
/// package id. WhatsApp and Telegram trees, then the ordinary user media folders, are recognised
/// after that.
/// </para>
/// </remarks>
public static class AppArchiveMap
{
    /// <summary>
    /// Entries must stay lowercase with a leading dot, because Ext lowercases before matching.
    /// </summary>
    private static readonly string[] MediaExt =
    [
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".heic", ".heif", ".dng", ".tiff", ".tif",
        ".cr2", ".nef", ".arw",
        ".mp4", ".mov", ".3gp", ".mkv", ".avi", ".webm", ".m4v", ".mpg", ".mpeg",
        ".mp3", ".aac", ".m4a", ".ogg", ".opus", ".wav", ".amr", ".flac",
    ];

    /// <summary>
    /// Needles are lowercase and the first match wins. /Download/Music/a.mp3 goes to Music because
    /// "/music/" is listed before "/download/".
    /// </summary>
    private static readonly (string Needle, string App)[] MediaFolders =
    [
        ("/dcim/camera/", "Camera"),
        ("/dcim/", "Camera"),
        ("/pictures/screenshots/", "Screenshots"),
        ("/screenshots/", "Screenshots"),
        ("/movies/", "Movies"),
        ("/music/", "Music"),
        ("/audio/", "Music"),
        ("/ringtones/", "Music"),
        ("/download/", "Downloads"),
        ("/downloads/", "Downloads"),
        ("/documents/", "Documents"),
        ("/recordings/", "Recorder"),
        ("/voice recorder/", "Recorder"),
        ("/call recordings/", "Recorder"),
        ("/bluetooth/", "Bluetooth"),
    ];

    public static ArchivePlacement Classify(string devicePath)
    {
        // Backslash paths are normalised so that archives listed with Windows separators still hit
        // the markers.
        var path = devicePath.Replace('\\', '/');
        var lower = path.ToLowerInvariant();
        // With no '/', LastIndexOf gives -1 and the whole path becomes the name.
        var name = path[(path.LastIndexOf('/') + 1)..];
        var ext = Ext(name);

        // 1. An app's own data directory names the package as the OS knows it.
        foreach (var marker in new[] { "/data/data/", "/data/user/0/", "/data/user_de/0/" })
        {
            var i = lower.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0) continue;
            // ToLowerInvariant keeps the length, so an index found in lower is valid in path and
            // the package keeps its original casing. For example,
            // /data/data/com.example.app/databases/x.db yields "com.example.app".
            var pkg = path[(i + marker.Length)..].Split('/')[0];
            // An empty package, as in "/data/data//x", stops every data marker rather than trying
            // the next one, and falls through to the shared-storage rules.
            if (pkg.Length == 0) break;
            return new ArchivePlacement(
                AppDataCatalog.ForPackage(pkg)?.AppName ?? Pretty(pkg),
                pkg,
                DataCategory(name, lower, ext));
        }

        // 2. Shared-storage app folders name the package too.
        foreach (var marker in new[] { "/android/data/", "/android/media/", "/android/obb/" })
        {
            var i = lower.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0) continue;
            var pkg = path[(i + marker.Length)..].Split('/')[0];
            if (pkg.Length == 0) break;
            var app = AppDataCatalog.ForPackage(pkg)?.AppName ?? Pretty(pkg);
            // An encrypted message backup cannot be read, but it is still the app's messages.
            if (name.Contains(".db.crypt", StringComparison.OrdinalIgnoreCase))
                return new ArchivePlacement(app, pkg, ArchiveCategory.Messages);
            return new ArchivePlacement(app, pkg, IsMedia(ext) ? ArchiveCategory.Media : ArchiveCategory.File);
        }

        // 3. WhatsApp's own tree does not always survive as a package path (a flat copy
        //    under /WhatsApp), so it is recognised before the generic buckets claim it.
        if (lower.Contains("/whatsapp business/") || lower.Contains("/com.whatsapp.w4b/"))
            return WhatsApp(name, ext, "WhatsApp Business", "com.whatsapp.w4b");
        if (lower.Contains("/whatsapp/") || lower.Contains("/com.whatsapp/"))
            return WhatsApp(name, ext, "WhatsApp", "com.whatsapp");

        if (lower.Contains("/telegram/") || lower.Contains("/org.telegram.messenger/"))
            return new ArchivePlacement("Telegram", "org.telegram.messenger",
                IsMedia(ext) ? ArchiveCategory.Media : ArchiveCategory.File);

        // 4. Ordinary user folders follow the MediaStore convention people rely on.
        foreach (var (needle, app) in MediaFolders)
        {
            if (!lower.Contains(needle, StringComparison.Ordinal)) continue;
            return new ArchivePlacement(app, null, IsMedia(ext) ? ArchiveCategory.Media : ArchiveCategory.File);
        }

        return new ArchivePlacement(null, null, IsMedia(ext) ? ArchiveCategory.Media : ArchiveCategory.File);
    }

    private static ArchivePlacement WhatsApp(string name, string ext, string app, string pkg)
    {
        if (name.Contains(".db.crypt", StringComparison.OrdinalIgnoreCase))
            return new ArchivePlacement(app, pkg, ArchiveCategory.Messages);
        return new ArchivePlacement(app, pkg, IsMedia(ext) ? ArchiveCategory.Media : ArchiveCategory.File);
    }

    /// <summary>
    /// Order matters: messages, then calls, then contacts, then media, then databases.
    /// "contacts_chat.db" is Messages. "msgstore.db-wal" is Messages, while "foo.db-wal" is
    /// Database through ".db-".
    /// </summary>
    private static ArchiveCategory DataCategory(string name, string lowerPath, string ext)
    {
        var lower = name.ToLowerInvariant();

        // Databases: the ones that carry people's communications first, so the
        // examiner's eye goes there before the settings file that happens to be
        // first on disk.
        if (lower.StartsWith("msgstore", StringComparison.Ordinal) ||
            lower is "wa.db" or "chatstorage.sqlite" ||
            lower.Contains("message", StringComparison.Ordinal) || lower.Contains("chat", StringComparison.Ordinal) ||
            lower is "naver_line" or "viber_messages" or "cache4.db" or "direct.db" or "signal.db")
            return ArchiveCategory.Messages;

        if (lower.Contains("calllog", StringComparison.Ordinal) || lower.Contains("call_log", StringComparison.Ordinal) ||
            lower == "calllog.db")
            return ArchiveCategory.CallLogs;

        if (lower.Contains("contact", StringComparison.Ordinal) || lower == "addressbook.sqlitedb")
            return ArchiveCategory.Contacts;

        if (IsMedia(ext)) return ArchiveCategory.Media;

        if (ext is ".db" or ".sqlite" or ".sqlitedb" or ".db3" || lower.Contains(".db-", StringComparison.Ordinal))
            return ArchiveCategory.Database;

        return ArchiveCategory.File;
    }

    private static string Pretty(string pkg)
    {
        // A raw package id is not something an examiner scans a column of. The last
        // segment, tidied, is what the app calls itself in the vast majority of cases.
        var segs = pkg.Split('.');
        // A generic last segment is replaced by the one before it: "com.foo_bar.app" becomes "Foo
        // Bar". A single-segment "app" stays "App", and a trailing dot yields an empty name.
        var tail = segs[^1];
        if (tail is "android" or "app" or "messenger" && segs.Length >= 2) tail = segs[^2];
        return string.Join(' ', tail.Split(['_', '-']).Where(w => w.Length > 0)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    private static bool IsMedia(string ext) => Array.IndexOf(MediaExt, ext) >= 0;

    private static string Ext(string name)
    {
        var d = name.LastIndexOf('.');
        // A name without a dot gives "", which matches no extension. "archive.tar.gz" gives ".gz".
        return d >= 0 ? name[d..].ToLowerInvariant() : "";
    }
}
