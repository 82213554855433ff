using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using GalteNia.Core.Common;

namespace GalteNia.Core.Devices;

/// <summary>
/// A backup or export folder opens the same way a connected phone does: it becomes a
/// <see cref="MobileDevice"/> on the sidebar and the scanner recovers from it. The kind is detected
/// from what the folder holds, so the user only picks the folder.
/// </summary>
public static partial class ImportedSourceDetector
{
    /// <summary>
    /// Every imported source's DeviceId starts with this, followed by 12 lowercase hex digits of a
    /// hash of its full path, e.g. "import:3f9a0c12be47".
    /// </summary>
    public const string IdPrefix = "import:";

    /// <summary>
    /// XRY's own .xry/.xrycase is encrypted, but XRY Reader/XAMN exports the case as UFDR/XML or its file
    /// system as a folder or zip, which opens normally.
    /// </summary>
    internal const string XryHint =
        "MSAB XRY files (.xry / .xrycase) use MSAB's own encrypted format, which only XRY Reader / XAMN can read. " +
        "In XRY Reader or XAMN, open the case and Export it as a Cellebrite UFDR or XML (or export its file system " +
        "as a folder, zip or raw image), then open that export here.";

    /// <summary>Common extensions per source; the file contents are what actually decides.</summary>
    public static readonly string[] LegacyExtensions =
        [".nbu", ".nbf", ".nfb", ".nfc", ".vcf", ".vmg", ".vcs", ".ics"];

    public static readonly string[] ImageExtensions =
        [".img", ".dd", ".bin", ".raw", ".001", ".000", ".dmg", ".e01", ".s01", ".dump", ".mmc", ".ima", ".iso", ".dsk"];

    /// <summary>
    /// What kind of source a folder or file is.
    /// </summary>
    public static Result<ImportedSourceKind> Detect(string path)
    {
        // Resolve may pick a different path than the one given, but only the kind is passed on
        // here, so a caller that needs the chosen path calls Resolve itself.
        var resolved = Resolve(path);
        return resolved.IsSuccess ? Result.Ok(resolved.Value.Kind) : Result.Fail<ImportedSourceKind>(resolved.Error);
    }

    public static Result<(ImportedSourceKind Kind, string Path)> Resolve(string path)
    {
        // A .ufd file is handled on its own: ResolveUfd returns the kind together with the path
        // that should be opened, which can differ from the path given.
        if (File.Exists(path) && Path.GetExtension(path).Equals(".ufd", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveUfd(path);
        }

        // Every other path is detected as it stands and returned unchanged alongside its kind.
        var one = DetectOne(path);
        return one.IsSuccess
            ? Result.Ok((one.Value, path))
            : Result.Fail<(ImportedSourceKind, string)>(one.Error);
    }

    /// <summary>
    /// Identical paths (case, separators) collide on id so re-importing or restoring updates in place.
    /// </summary>
    public static MobileDevice ToDevice(string path, ImportedSourceKind kind)
    {
        // Trailing separators are trimmed so "C:\Backup\" and "C:\Backup" give the same full path
        // and therefore the same id.
        var full = Path.GetFullPath(path).TrimEnd('\\', '/');
        // The path is upper-cased before hashing so paths that differ only in case share an id.
        // Only the first 12 hex digits (48 bits) of the hash are kept.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full.ToUpperInvariant())))[..12];
        return new MobileDevice
        {
            DeviceId = IdPrefix + hash.ToLowerInvariant(),
            SerialNumber = full,
            Platform = MobilePlatform.Imported,
            ConnectionState = ConnectionState.Connected,
            AccessLevel = AccessLevel.MediaTransfer,
            Manufacturer = Describe(kind),
            Model = Path.GetFileName(full),
            OsVersion = kind == ImportedSourceKind.DiskImage ? "raw image" : null,
            TotalStorageBytes = File.Exists(full) ? new FileInfo(full).Length : null,
            ImportedKind = kind,
            ImportedPath = full,
            Capabilities =
            {
                EncryptedAtRest = false,
                Notes = { Notes(kind) }
            },
            Details =
            {
                new DeviceDetail("Source", Describe(kind)),
                new DeviceDetail("Location", full)
            }
        };
    }

    /// <summary>What can be recovered from this kind of source, for the overview.</summary>
    public static string Notes(ImportedSourceKind kind) => kind switch
    {
        ImportedSourceKind.IosBackup =>
            "Messages, contacts, call history (encrypted backups), WhatsApp, notes, calendar, photos and app data from the backup; deleted records where the databases still hold them.",
        ImportedSourceKind.AndroidBackup =>
            "App data the phone included in the backup (many apps opt out); deleted records where the databases still hold them.",
        ImportedSourceKind.GoogleTakeout =>
            "Contacts, calendar, Chrome history and bookmarks, location history, Gmail and Google Photos/Drive files that the owner exported. Deleted items are only there if Google still kept them.",
        ImportedSourceKind.LegacyPhoneBackup =>
            "Contacts, text messages and calendar entries stored as vCard / vMessage / iCalendar inside the backup.",
        ImportedSourceKind.BlackBerryBackup =>
            "Contacts, text messages, call logs, calendar entries and memos, read from each record by the content of its fields — phone numbers, e-mails, dates and text recognised by their own form (not by BlackBerry's field codes), so check the results against the device.",
        ImportedSourceKind.DiskImage =>
            "Files of the image's FAT, exFAT and ext2/3/4 volumes (with their names and folders) and photos, videos, audio and documents found by their content, including deleted ones that were not overwritten. Encrypted phone storage (most phones since 2016) yields nothing readable unless the tool that made the image decrypted it.",
        ImportedSourceKind.FileSystemDump =>
            "Every file of the dump sorted by type; on an iPhone or Android file system also messages, chats, contacts, call history, notes, calendar and app databases, with the deleted records the databases still hold. Deleted files themselves are not in a file system dump.",
        ImportedSourceKind.CellebriteReport =>
            "The records Cellebrite decoded (contacts, calls, messages, chats, calendar, locations, web history, notes…), including the ones it marked deleted, and the files the report includes.",
        ImportedSourceKind.WhatsAppBackup =>
            "WhatsApp chats and calls, once the owner gives the backup's key in the scan options (the 64-digit end-to-end backup key, or the key file of an owner-rooted phone). Older backups in the same folder are read too: messages missing from the newest one are listed as probably deleted.",
        ImportedSourceKind.XryContainer =>
            "The XRY case is recognised and summarised (case id, size, section count), but XRY encrypts the data inside the .xry, so the records and files are not read from the file itself. To recover the data, open the case in XRY Reader / XAMN and export it as UFDR or XML (or its file system as a folder / image), then open that export here.",
        ImportedSourceKind.XryReport =>
            "The records XRY decoded in this XML export — contacts, call logs, messages, chats, calendar entries, notes, web history and locations — read from the export's own fields. Fields are matched by their names and content, so check them against the device; media files are not in an XML export (export the file system for those).",
        ImportedSourceKind.OxygenReport =>
            "The records Oxygen Forensic decoded in this XML export — contacts, call logs, messages, chats, calendar entries, notes, web history and locations — read from the export's own fields. Fields are matched by their names and content, so check them against the device; media files are not in an XML export (export the file system for those).",
        ImportedSourceKind.MobileditReport =>
            "The records MOBILedit decoded in this XML export — contacts, call logs, messages, chats, calendar entries, notes, web history and locations — read from the export's own fields. Fields are matched by their names and content, so check them against the device; media files are not in an XML export (export the file system for those).",
        ImportedSourceKind.AxiomReport =>
            "The records Magnet AXIOM decoded in this XML export — contacts, call logs, messages, chats, calendar entries, notes, web history and locations — read from the export's own fields. Fields are matched by their names and content, so check them against the device; media files are not in an XML export (export the file system or a Portable Case for those).",
        ImportedSourceKind.BlackBerry10Backup =>
            "Contacts, call logs, messages, calendar entries, notes and media from the BlackBerry 10 backup's app databases — including the deleted records the databases still hold. Only an unencrypted .bbb can be read; a BlackBerry-ID-encrypted one must be restored to an unencrypted backup first.",
        _ => "Every file in the folder, sorted by type."
    };

    /// <summary>
    /// The short label used as Manufacturer and the "Source" detail. Unknown kinds fall back to
    /// "Folder", matching the fallback text in Notes.
    /// </summary>
    public static string Describe(ImportedSourceKind kind) => kind switch
    {
        ImportedSourceKind.IosBackup => "iPhone / iPad backup",
        ImportedSourceKind.AndroidBackup => "Android backup (.ab)",
        ImportedSourceKind.GoogleTakeout => "Google Takeout export",
        ImportedSourceKind.LegacyPhoneBackup => "Feature-phone backup",
        ImportedSourceKind.BlackBerryBackup => "BlackBerry backup (.ipd)",
        ImportedSourceKind.DiskImage => "Disk image",
        ImportedSourceKind.FileSystemDump => "File system dump",
        ImportedSourceKind.CellebriteReport => "Cellebrite report (.ufdr)",
        ImportedSourceKind.WhatsAppBackup => "WhatsApp chat backup",
        ImportedSourceKind.XryContainer => "XRY case (.xry)",
        ImportedSourceKind.XryReport => "XRY XML export",
        ImportedSourceKind.OxygenReport => "Oxygen Forensic XML export",
        ImportedSourceKind.MobileditReport => "MOBILedit XML export",
        ImportedSourceKind.AxiomReport => "Magnet AXIOM XML export",
        ImportedSourceKind.BlackBerry10Backup => "BlackBerry 10 backup (.bbb)",
        _ => "Folder"
    };

    /// <summary>
    /// A forensic container that only its own viewer opens: the message that tells the examiner the
    /// form that will open it, since the scan finds nothing in such a file.
    /// </summary>
    private static string? Closed(string ext) => ext switch
    {
        ".mfdb" => "This is a Magnet AXIOM case database (.mfdb), which only AXIOM can open. In AXIOM, export the evidence's file system to a folder or zip (or the image to E01 / raw), or make a Portable Case, then open that here.",
        ".ofb" or ".ofbx" => "Oxygen Forensic backups (.ofb) use Oxygen's own encrypted format. In Oxygen Forensic Detective, export the extraction as a UFDR or XML (or its file system as a folder / image) and open that here.",
        ".ad1" => "This is an AccessData / FTK logical image (.ad1). Open it in FTK Imager (free) and export its files to a folder, then open the folder here.",
        ".mbz" or ".medm" => "This is a MOBILedit project, which only MOBILedit can open. In MOBILedit, export the data as XML or an Excel/CSV report (or the file system as a folder), then open that export here.",
        _ => null
    };

    /// <summary>
    /// Breadth-first search down to three levels below the root for an iOS layout
    /// (private/var/mobile, var/mobile/Library) or an Android layout (data/data with data/app,
    /// data/user/0, or user/0 with data and app). This lets a dump wrapped in extra folders still
    /// be recognised.
    /// </summary>
    private static bool HoldsPhoneFileSystem(string root)
    {
        var frontier = new List<string> { root };
        // Level 0 is the root itself, so folders up to three levels deep are checked. Each level
        // checks only the folders collected by the level before.
        for (var level = 0; level <= 3 && frontier.Count > 0; level++)
        {
            var next = new List<string>();
            foreach (var dir in frontier)
            {
                // && binds tighter than ||, so each Android layout needs all of its folders
                // together, while any single alternative is enough to match.
                if (Directory.Exists(Path.Combine(dir, "private", "var", "mobile"))
                    || Directory.Exists(Path.Combine(dir, "var", "mobile", "Library"))
                    || Directory.Exists(Path.Combine(dir, "data", "data")) && Directory.Exists(Path.Combine(dir, "data", "app"))
                    || Directory.Exists(Path.Combine(dir, "data", "user", "0"))
                    || Directory.Exists(Path.Combine(dir, "user", "0")) && Directory.Exists(Path.Combine(dir, "data")) && Directory.Exists(Path.Combine(dir, "app")))
                {
                    return true;
                }

                // At the last level the subfolders are not listed, because the loop stops there
                // and they would never be checked.
                if (level < 3)
                {
                    try
                    {
                        next.AddRange(
                            new DirectoryInfo(dir).EnumerateDirectories()
                                .Take(64) // bounded: a dump with hundreds of subfolders must not stall detection
                                .Select(d => d.FullName));
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
                }
            }

            frontier = next;
        }

        return false;
    }

    /// <summary>A UFDR zip carries the Cellebrite report at its root.</summary>
    private static bool IsUfdrZip(string path)
    {
        // OpenRead throws when the file is not a valid zip, so callers must be ready for that.
        using var zip = ZipFile.OpenRead(path);
        return zip.GetEntry("report.xml") is not null;
    }

    /// <summary>
    /// .001/.E01-style numbered parts of one image: two to four digits, or a letter and two digits (E01, S01, L01).
    /// </summary>
    private static bool IsImagePart(string path) =>
        System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(path), @"\.(\d{2,4}|[eEsSlL]\d{2})$");

    /// <summary>
    /// Whether a 512-byte block is a tar member header: its stored octal checksum must equal the sum of
    /// the block's bytes, with the checksum field itself counted as spaces.
    /// </summary>
    private static bool IsTarHeader(ReadOnlySpan<byte> h)
    {
        // An all-zero block marks the end of a tar archive, not a member, and less than a full
        // 512-byte block cannot be a header.
        if (h.Length < 512 || h[0] == 0)
        {
            return false;
        }

        // The checksum is the 8 bytes at offset 148, written in octal and padded with NULs or
        // spaces. It is trimmed before it is parsed.
        var checksumText = Encoding.ASCII.GetString(h.Slice(148, 8)).Trim('\0', ' ');
        // An empty or non-octal field is rejected here, so Convert.ToInt32 below can never throw.
        if (checksumText.Length == 0 || checksumText.Any(c => c is < '0' or > '7'))
        {
            return false;
        }

        var declared = Convert.ToInt32(checksumText, 8);
        var sum = 0;
        for (var i = 0; i < 512; i++)
        {
            // The eight checksum bytes count as ASCII spaces (32 each, 256 in total). For example,
            // a header that is all zero except "a" at byte 0 sums to 97 + 256 = 353, stored as
            // octal "541".
            sum += i is >= 148 and < 156 ? 32 : h[i];
        }

        return sum == declared;
    }

    /// <summary>
    /// A Takeout folder itself, a folder that holds one, or a folder the downloaded takeout zips sit in.
    /// </summary>
    private static bool IsTakeoutFolder(string dir)
    {
        // && binds tighter than ||. A folder named "Takeout" needs archive_browser.html, but any
        // folder holding a "Takeout" subfolder matches, even without that file.
        if (string.Equals(Path.GetFileName(dir.TrimEnd('\\', '/')), "Takeout", StringComparison.OrdinalIgnoreCase)
                && File.Exists(Path.Combine(dir, "archive_browser.html"))
            || File.Exists(Path.Combine(dir, "Takeout", "archive_browser.html"))
            || Directory.Exists(Path.Combine(dir, "Takeout")))
        {
            return true;
        }

        // The downloaded archives themselves may sit in the folder.
        return Directory.EnumerateFiles(dir, "takeout-*.zip").Any();
    }

    /// <summary>
    /// A Takeout archive keeps its files under a top-level Takeout/ folder; only the first 5000 entries are looked at.
    /// </summary>
    private static bool IsTakeoutZip(string path)
    {
        // OpenRead throws when the file is not a valid zip. Capping the entries at 5000 keeps a
        // huge archive from being read through in full.
        using var zip = ZipFile.OpenRead(path);
        return zip.Entries.Take(5000).Any(e => e.FullName.StartsWith("Takeout/", StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasMagic(string path, ReadOnlySpan<byte> magic)
    {
        Span<byte> head = stackalloc byte[magic.Length];
        using var stream = File.OpenRead(path);
        // A file shorter than the magic fails the match instead of throwing, and an empty magic
        // always matches.
        return stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length
            && head.SequenceEqual(magic);
    }
}
