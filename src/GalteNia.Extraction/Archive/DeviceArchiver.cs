/*
 * Copies every file a connected Android device exposes into one zip, filed by app and category
 * where a path belongs to a known app, and records what was and was not recovered. CreateAsync
 * finds the device, opens and initializes a session, and lists each storage root, adding /data
 * when the phone is rooted and the request asks for it. It then pulls each file to a temp path and
 * streams it into a zip entry whose name comes from AppArchiveMap.Classify and EntryPath. A
 * per-app tally feeds the summaries, MANIFEST.json and README.txt, which are written after the
 * files. One set of lowercased entry names, shared by file entries and text entries, keeps every
 * entry name unique.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Extraction.SystemRecords;

namespace GalteNia.Extraction.Archive;

/// <summary>
/// Builds a whole-device archive over the ADB extraction channel, for a
/// connected Android phone.
///
/// This archive is NOT limited to chats. It puts every file the device exposes
/// on the PC: app data is filed by app and category, the rest mirrors the
/// device. Where a chat app's data is sealed inside the Android sandbox, its
/// <see cref="ArchiveCategory.Messages"/> folder carries the owner's own
/// legitimate way to recover it, rather than a silently empty folder.
/// 
/// Layout:
/// 
///   Apps/
///      &lt;App&gt;/
///        Chats/  Call Logs/  Contacts/  Media/  Databases/  Files/
///        Chats/HOW TO GET THESE CHATS.txt   where the app's data is sealed
///   Shared storage/   files not tied to any app
///   Data/             the rest of the /data partition          (owner-rooted)
///   MANIFEST.json
///   README.txt
/// </summary>
public sealed class DeviceArchiver : IDeviceArchiver
{
    /// <summary>
    /// The monitor supplies the currently connected devices; the factory opens the session that
    /// lists and pulls files for one run.
    /// </summary>
    private readonly IDeviceMonitor _monitor;
    private readonly IDeviceSessionFactory _sessions;

    public DeviceArchiver(IDeviceMonitor monitor, IDeviceSessionFactory sessions)
    {
        _monitor = monitor;
        _sessions = sessions;
    }

    /// <summary>Where each category of an app's data is filed.</summary>
    private static readonly string[] CategoryFolder =
    [
        "Chats", "Call Logs", "Contacts",
        "Media", "Databases", "Files",
    ];

    /// <summary>Extensions that are already compressed — stored, not re-compressed.</summary>
    private static readonly string[] StoreExt =
    [
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".heif",
        ".mp4", ".mov", ".3gp", ".mkv", ".webm", ".m4v",
        ".mp3", ".aac", ".m4a", ".ogg", ".opus", ".amr",
        ".zip", ".apk", ".jar", ".gz", ".7z", ".rar",
        ".crypt12", ".crypt14", ".crypt15",
    ];

    /// <summary>
    /// Cached options; indenting makes the manifest readable when opened by hand.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new JsonSerializerOptions { WriteIndented = true };

    /// <summary>
    /// Every check that can fail returns a failed Result before the zip file is created, so those
    /// failures leave nothing on disk. After the zip is open, cancellation surfaces as an
    /// OperationCanceledException rather than a failed Result, and the partly written file stays at
    /// ZipPath.
    /// </summary>
    public async Task<Result<ArchiveResult>> CreateAsync(
        ArchiveRequest request, IProgress<ArchiveProgress>? progress = null, CancellationToken ct = default)
    {
        // Only devices connected right now are matched, by DeviceId, so a device that has been
        // unplugged fails here before any session is opened.
        var device = _monitor.CurrentDevices.FirstOrDefault(d => d.DeviceId == request.DeviceId);
        if (device is null) return Result.Fail<ArchiveResult>("The device is not connected.");
        if (device.Platform is MobilePlatform.Ios or MobilePlatform.IPad)
            return Result.Fail<ArchiveResult>("For an iPhone or iPad, make a device backup (Tools › Device Backup) and open that — iOS does not expose its file system to copy.");

        var opened = await _sessions.CreateAsync(device, ct).ConfigureAwait(false);
        if (opened.IsFailure) return Result.Fail<ArchiveResult>(opened.Error);
        // The session is disposed on every return path below, including the failures.
        await using var session = opened.Value;

        var init = await session.InitializeAsync(ct).ConfigureAwait(false);
        if (init.IsFailure) return Result.Fail<ArchiveResult>(init.Error);

        // Whole-tree listing exists only on sessions that also implement IBulkFileListing; any
        // other session cannot archive.
        if (session is not IBulkFileListing listing)
            return Result.Fail<ArchiveResult>(
                "This connection cannot list the device's files. Turn on USB debugging and try again.");

        var rooted = device.Capabilities.IsRooted;
        progress?.Report(new ArchiveProgress("Listing the device's files…", 0, 0, 0, 0, null));

        // One listing pass discovers everything the device exposes.
        var files = new List<FileSystemNode>();
        var notes = new List<string>();
        var roots = await listing.StorageRootsAsync(ct).ConfigureAwait(false);
        // /data is listed only when the device is rooted and the request includes the data
        // partition.
        if (rooted && request.IncludeDataPartition) roots = roots.Append("/data").ToList();

        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            var tree = await listing.ListTreeAsync(root, ct).ConfigureAwait(false);
            // A root that cannot be listed is noted and skipped, so one unreadable root does not
            // stop the archive.
            if (tree.IsFailure) { notes.Add($"{root}: could not be listed ({tree.Error})."); continue; }
            files.AddRange(tree.Value.Where(n => !n.IsDirectory));
        }

        // Checked before the zip is created, so an empty device leaves no file behind.
        if (files.Count == 0) return Result.Fail<ArchiveResult>("The device exposed no files to archive.");

        // Negative sizes are counted as 0, so this total is only an estimate for progress reports.
        var bytesTotal = files.Sum(f => Math.Max(0, f.SizeBytes));
        var apps = new Dictionary<string, Dictionary<ArchiveCategory, (int Files, long Bytes, ArchiveReach Reach)>>(StringComparer.OrdinalIgnoreCase);
        // Files and bytes add up. Any call with at least one file sets Recovered. A zero-file call
        // replaces Reach only while the slot reads Recovered with no files counted. For example,
        // after one copied file (1 file, Recovered), a later Withheld call keeps Recovered because
        // Files is 1.
        void Count(string app, ArchiveCategory cat, int fileCount, long bytes, ArchiveReach reach)
        {
            if (!apps.TryGetValue(app, out var cats)) apps[app] = cats = new Dictionary<ArchiveCategory, (int, long, ArchiveReach)>();
            cats.TryGetValue(cat, out var prev);
            cats[cat] = (prev.Files + fileCount, prev.Bytes + bytes,
                         fileCount > 0 ? ArchiveReach.Recovered
                                    : prev.Reach == ArchiveReach.Recovered && prev.Files == 0 ? reach : prev.Reach);
        }

        // GetFullPath resolves a relative ZipPath so its parent folder can be found and created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.ZipPath))!);
        // done and bytesDone count only files actually written to the zip.
        var done = 0; long bytesDone = 0; var truncated = false;
        // Entry names are lowercased before insertion, so two device paths that differ only in
        // case get distinct entries.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Packages found in file paths; these later count as installed and help map app names back
        // to packages.
        var packageSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await using var zipStream = new FileStream(request.ZipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        // In Create mode only one entry can be open at a time, so each entry's stream must be
        // closed before the next CreateEntry.
        using var zip = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create);

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // The cap is checked before each file, so the last file can overshoot. With MaxBytes
            // 100 and 90 bytes done, a 50-byte file is still written (140 total), and the next
            // iteration stops.
            if (request.MaxBytes > 0 && bytesDone >= request.MaxBytes) { truncated = true; break; }

            // Classify decides app, category and package from the device path; Package is null for
            // files not tied to an app.
            var place = AppArchiveMap.Classify(file.FullPath);
            if (place.Package is not null) packageSet.Add(place.Package);

            var entryPath = EntryPath(place, file.FullPath, rooted, used);
            progress?.Report(new ArchiveProgress("Copying files…", done, files.Count, bytesDone, bytesTotal, place.App));

            // Each file goes through its own temp file, which the finally block deletes whether
            // the pull failed or the copy threw.
            var tmp = SecureTemp.NewFilePath("arc_", "");
            try
            {
                var pulled = await session.PullFileAsync(file.FullPath, tmp, null, ct).ConfigureAwait(false);
                // The existence check also catches a pull that reports success but leaves no local
                // file.
                if (pulled.IsFailure || !File.Exists(tmp))
                {
                    notes.Add($"{file.FullPath}: could not be read ({pulled.Error}).");
                    // An unreadable file still registers its app and category, with zero files and
                    // OnDevice reach.
                    if (place.App is not null) Count(place.App, place.Category, 0, 0, ArchiveReach.OnDevice);
                    continue;
                }

                // Size is taken from the local copy rather than the listing's SizeBytes, so
                // bytesDone reflects what was stored.
                var size = new FileInfo(tmp).Length;
                var entry = zip.CreateEntry(entryPath, LevelFor(file.Name))!;
                // A file with no known modification time is stamped with the current local time.
                entry.LastWriteTime = file.ModifiedUtc ?? DateTimeOffset.Now;
                // Disposed at the end of the try block, which closes this entry before the next
                // file creates one.
                await using var es = entry.Open();
                await using (var fs = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read))
                    await fs.CopyToAsync(es, ct).ConfigureAwait(false);

                done++; bytesDone += size;
                if (place.App is not null) Count(place.App, place.Category, 1, size, ArchiveReach.Recovered);
            }
            finally
            {
                // Failure to delete a temp file is swallowed, so cleanup never replaces the
                // archive's result.
                try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // Where the app's data really is sealed inside the Android sandbox, the
        // archive's Chats folder carries the owner's own legitimate way to
        // recover it rather than a folder that is silently empty.
        if (!rooted)
        {
            // Only on unrooted phones: each installed chat app marks Messages and CallLogs as
            // Withheld and gets a note in its Chats folder, written through WriteText so it cannot
            // overwrite a copied file of the same name.
            foreach (var locked in await WithheldChatAppsAsync(session, packageSet, apps.Keys, ct).ConfigureAwait(false))
            {
                Count(locked.Name, ArchiveCategory.Messages, 0, 0, ArchiveReach.Withheld);
                Count(locked.Name, ArchiveCategory.CallLogs, 0, 0, ArchiveReach.Withheld);
                WriteText(zip, $"Apps/{Safe(locked.Name)}/Chats/HOW TO GET THESE CHATS.txt", locked.Note, used);
            }
        }

        // Apps are sorted by name ignoring case and categories by enum value, so the manifest and
        // summaries come out in a fixed order.
        var summaries = apps.OrderBy(a => a.Key, StringComparer.OrdinalIgnoreCase)
            .Select(a => new ArchiveAppSummary(a.Key, PackageOf(a.Key, packageSet),
                a.Value.OrderBy(c => c.Key).Select(c => new ArchiveCategoryCount(c.Key, c.Value.Files, c.Value.Bytes, c.Value.Reach)).ToList()))
            .ToList();
        // The result is built before the manifest and readme are added, so those two entries are
        // not counted in FilesWritten or BytesWritten.
        var result = new ArchiveResult(request.ZipPath, done, bytesDone, summaries, rooted, notes, truncated);

        WriteText(zip, "MANIFEST.json", JsonSerializer.Serialize(Manifest(device, result), ManifestJson), used);
        WriteText(zip, "README.txt", Readme(device, result), used);

        progress?.Report(new ArchiveProgress("Finishing the archive…", done, files.Count, bytesDone, bytesTotal, null));
        // The zip's central directory is written when zip and then zipStream are disposed on
        // return.
        return Result.Ok(result);
    }

    /// <summary>
    /// Which *installed* chat apps' data will not be in the archive of a phone
    /// that is not rooted, and the note that says how to recover it.
    /// </summary>
    private static async Task<List<WithheldApp>> WithheldChatAppsAsync(
        IDeviceSession session, HashSet<string> seenPackages, IEnumerable<string> seenApps, CancellationToken ct)
    {
        // Starts from packages seen in file paths and adds the device's installed-package list
        // when the session can query system records; a failed query leaves only the seen packages.
        var installed = new HashSet<string>(seenPackages, StringComparer.OrdinalIgnoreCase);
        if (session is ISystemRecordSource source)
        {
            var listed = await source.QueryAsync(SystemQuery.InstalledPackages, ct).ConfigureAwait(false);
            if (listed.IsSuccess && listed.Value is { } raw)
                foreach (var p in SystemRecordParsers.Packages(raw, TimeSpan.Zero)) installed.Add(p.Name);
        }

        var withheld = new List<WithheldApp>();
        foreach (var store in AppDataCatalog.Stores)
        {
            // Only catalog stores whose primary type is messenger chat and whose package is
            // installed produce a note.
            if (store.PrimaryType is not ArtifactType.MessengerChat) continue;
            if (!installed.Contains(store.Package)) continue;

            // App names starting with WhatsApp get the note about the end-to-end backup key and
            // the encrypted msgstore backup; every other chat app gets the generic note.
            var note = store.AppName.StartsWith("WhatsApp", StringComparison.OrdinalIgnoreCase)
                ? $"{store.AppName}'s chats and call logs are kept inside the app's private storage, which Android does not let a connected PC read on a phone that is not rooted.\r\n\r\n" +
                  "To recover them, give GalteNia the owner's 64-digit end-to-end backup key (from the app: Settings › Chats › Chat backup › End-to-end encrypted backup) when you scan, and it will read the encrypted msgstore backup in this archive's Media/Databases folder. The app is never changed, downgraded or hooked.\r\n\r\n" +
                  "On an owner-rooted phone this folder holds the chat databases themselves."
                : $"{store.AppName}'s chats and call logs are kept inside the app's private storage, which Android does not let a connected PC read on a phone that is not rooted. They are reachable on an owner-rooted phone, or from a backup the owner made. The app is never changed, downgraded or hooked to get around this.";
            withheld.Add(new WithheldApp(store.AppName, note));
        }
        return withheld;
    }

    /// <summary>
    /// The catalog entry matching the app name wins; otherwise any seen package whose catalog app
    /// name matches is used, and null if neither exists.
    /// </summary>
    private static string? PackageOf(string app, HashSet<string> packages)
    {
        var store = AppDataCatalog.Stores.FirstOrDefault(s => string.Equals(s.AppName, app, StringComparison.OrdinalIgnoreCase));
        return store?.Package
            ?? packages.FirstOrDefault(p => string.Equals(CatalogAppName(p), app, StringComparison.OrdinalIgnoreCase));
    }

    private static string? CatalogAppName(string pkg) => AppDataCatalog.ForPackage(pkg)?.AppName;

    /// <summary>An installed chat app whose data is not in the archive, with the note that says why.</summary>
    private sealed record WithheldApp(string Name, string Note);

    // ---- layout ---------------------------------------------------------

    /// <summary>Where a file lands. Apps keep their category split; the rest mirrors the device.</summary>
    private static string EntryPath(ArchivePlacement place, string devicePath, bool rooted, HashSet<string> used)
    {
        // App files go under Apps/<App>/<Category>/, rooted paths starting with data/ under Data/,
        // and the rest under Shared storage/, each followed by the full device path. For example,
        // unclassified /sdcard/DCIM/a.jpg becomes Shared storage/sdcard/DCIM/a.jpg, and rooted
        // /data/x/y becomes Data/data/x/y.
        string path;
        // The folder is chosen by the category's integer value, so CategoryFolder's order has to
        // follow ArchiveCategory's numbering; a value of 6 or more would throw.
        if (place.App is not null)
            path = $"Apps/{Safe(place.App)}/{CategoryFolder[(int)place.Category]}";
        else if (rooted && devicePath.Replace('\\', '/').TrimStart('/').StartsWith("data/", StringComparison.OrdinalIgnoreCase))
            path = "Data";
        else
            path = "Shared storage";

        var rel = MirrorRelative(devicePath);
        var entry = $"{path}/{rel}";

        // On a clash the counter is inserted before the extension, only when the last dot is in
        // the file name: x/photo.jpg becomes x/photo (2).jpg, then (3); x.d/file becomes x.d/file
        // (2).
        var n = 2;
        while (!used.Add(entry.ToLowerInvariant()))
        {
            var dot = rel.LastIndexOf('.');
            var slash = rel.LastIndexOf('/');
            var cut = dot > slash ? dot : rel.Length;
            entry = $"{path}/{rel[..cut]} ({n}){rel[cut..]}";
            n++;
        }
        return entry;
    }

    /// <summary>The device path, kept whole and made safe.</summary>
    private static string MirrorRelative(string devicePath)
    {
        // Empty segments are dropped, so leading or doubled slashes vanish, and backslashes are
        // treated as separators.
        var segments = devicePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The invalid set comes from the host OS, so on Windows a colon in a segment becomes an
        // underscore, while on Unix it is kept.
        var invalid = Path.GetInvalidFileNameChars();
        var parts = segments.Select(seg => new string(seg.Select(c => Array.IndexOf(invalid, c) >= 0 || c == '/' ? '_' : c).ToArray()));
        return string.Join('/', parts);
    }

    /// <summary>
    /// The extension is lowercased before lookup, so IMG.JPG is stored uncompressed, while
    /// notes.txt and a name with no dot use Optimal.
    /// </summary>
    private static System.IO.Compression.CompressionLevel LevelFor(string name)
    {
        var dot = name.LastIndexOf('.');
        var ext = dot < 0 ? "" : name[dot..].ToLowerInvariant();
        return Array.IndexOf(StoreExt, ext) >= 0
            ? System.IO.Compression.CompressionLevel.NoCompression
            : System.IO.Compression.CompressionLevel.Optimal;
    }

    /// <summary>
    /// A clash appends the counter after the whole name, extension included, so a second README.txt
    /// becomes README.txt (2). Text is written as UTF-8 without a byte-order mark, and the writer
    /// is disposed on return, which closes the entry.
    /// </summary>
    private static void WriteText(System.IO.Compression.ZipArchive zip, string path, string text, HashSet<string> used)
    {
        var n = 2;
        while (!used.Add(path.ToLowerInvariant())) { path = $"{path} ({n})"; n++; }
        var entry = zip.CreateEntry(path, System.IO.Compression.CompressionLevel.Optimal);
        using var s = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        s.Write(text);
    }

    // ---- oversight ------------------------------------------------------

    private static object Manifest(MobileDevice device, ArchiveResult r) => new
    {
        generator = "GalteNia Pro",
        kind = "Full device archive",
        createdLocal = DateTimeOffset.Now,
        device = new { name = device.DisplayName, manufacturer = device.Manufacturer, model = device.Model, platform = device.Platform.ToString(), rooted = r.Rooted },
        filesWritten = r.FilesWritten,
        bytesWritten = r.BytesWritten,
        truncated = r.Truncated,
        apps = r.Apps.Select(a => new { app = a.App, package = a.Package, categories = a.Categories.Select(c => new { category = c.Category.ToString(), files = c.Files, bytes = c.Bytes, reach = c.Reach.ToString() }) }),
        notes = r.Notes,
    };

    /// <summary>
    /// Counts and the date use the current culture's formatting; MB is bytes divided by 1,048,576,
    /// so 3,145,728 bytes shows as 3 MB.
    /// </summary>
    private static string Readme(MobileDevice device, ArchiveResult r)
    {
        var sb = new StringBuilder();
        sb.AppendLine("GalteNia Pro — Full device archive");
        sb.AppendLine("=====================================");
        sb.AppendLine();
        sb.AppendLine($"Device:   {device.DisplayName}");
        sb.AppendLine($"Created:  {DateTimeOffset.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Files:    {r.FilesWritten:N0}  ({r.BytesWritten / 1048576.0:N0} MB)");
        sb.AppendLine($"Access:   {(r.Rooted ? "owner-rooted — the whole data partition was read" : "not rooted — shared storage and system records only")}");
        sb.AppendLine();
        sb.AppendLine("Layout");
        sb.AppendLine("  Apps/<App>/Chats, Call Logs, Contacts, Media, Databases, Files");
        sb.AppendLine("  Shared storage/   files not tied to any app");
        if (r.Rooted) sb.AppendLine("  Data/             the rest of the data partition");
        sb.AppendLine("  System/           device details and the installed-app list");
        sb.AppendLine();
        sb.AppendLine("This archive is a read-only copy. The device was never written to, and no app was");
        sb.AppendLine("downgraded, replaced or hooked. Where a chat app's private data was sealed inside the");
        sb.AppendLine("Android sandbox, its Chats folder holds a note on the owner's legitimate way to recover it.");
        sb.AppendLine();
        sb.AppendLine("Open this .zip in GalteNia Pro (Devices › Open Backup File) to scan it.");
        if (r.Truncated) sb.AppendLine("\r\nNOTE: this was a limited test run and stopped early — it does not hold every file.");
        return sb.ToString();
    }

    /// <summary>
    /// Every character invalid in a file name, including path separators, becomes an underscore, so
    /// an app name cannot add folder levels to an entry path.
    /// </summary>
    private static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
    }
}
