using System.IO.Compression;
using System.Text;
using GalteNia.Core.Common;

namespace GalteNia.Core.Devices;

public static partial class ImportedSourceDetector
{
    /// <summary>
    /// Classifies one file or folder by what it holds; the extension only decides where the
    /// content cannot (a .bbb is a tar, an .xry is checked by its own reader).
    /// </summary>
    private static Result<ImportedSourceKind> DetectOne(string path)
    {
        try
        {
            // A folder is classified by the files in it. Only a path that is neither a folder nor
            // a file fails here.
            if (Directory.Exists(path)) return Result.Ok(DetectFolder(path));
            if (!File.Exists(path)) return Result.Fail<ImportedSourceKind>($"'{path}' does not exist.");

            var name = Path.GetFileName(path);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Extensions that Closed rules out fail before any byte is read.
            if (Closed(ext) is { } closed) return Result.Fail<ImportedSourceKind>(closed);
            // Empty files fail up front, so no later check sees zero bytes.
            if (new FileInfo(path).Length == 0)
                return Result.Fail<ImportedSourceKind>($"'{name}' is empty: there is nothing in it to read.");

            // Only the first 4096 bytes are sniffed. The deepest header test, in IsDiskImage,
            // needs 1082.
            var head = new byte[4096];
            int got;
            using (var stream = File.OpenRead(path))
                got = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            var span = head.AsSpan(0, got);

            // The rules are tried in this order and the first match wins. A .xry or .xrycase file
            // without its header stops at XryHint instead of falling through.
            if (HasMagic(path, "ANDROID BACKUP\n"u8)) return Result.Ok(ImportedSourceKind.AndroidBackup);
            if (HasMagic(path, "XRY\0"u8)) return Result.Ok(ImportedSourceKind.XryContainer);
            if (ext is ".xry" or ".xrycase") return Result.Fail<ImportedSourceKind>(XryHint);
            if (HasMagic(path, "Inter@ctive Pager Backup/Restore File"u8)) return Result.Ok(ImportedSourceKind.BlackBerryBackup);
            if (ext == ".bbb" && IsTarHeader(span)) return Result.Ok(ImportedSourceKind.BlackBerry10Backup);
            // Any name containing ".crypt" counts, whatever the file holds.
            if (name.Contains(".crypt", StringComparison.OrdinalIgnoreCase)) return Result.Ok(ImportedSourceKind.WhatsAppBackup);
            // Inside a zip, the legacy extensions win over the zip's contents. A zip that matches
            // neither layout is still read as a file-system dump.
            if (HasMagic(path, "PK\u0003\u0004"u8))
            {
                if (LegacyExtensions.Contains(ext)) return Result.Ok(ImportedSourceKind.LegacyPhoneBackup);
                if (IsUfdrZip(path)) return Result.Ok(ImportedSourceKind.CellebriteReport);
                if (IsTakeoutZip(path)) return Result.Ok(ImportedSourceKind.GoogleTakeout);
                return Result.Ok(ImportedSourceKind.FileSystemDump);
            }
            if (IsTarHeader(span) || HasMagic(path, [0x1F, 0x8B]) || ext is ".win" || ext.StartsWith(".win0", StringComparison.Ordinal))
                return Result.Ok(ImportedSourceKind.FileSystemDump);

            // The text tests skip a UTF-8 byte order mark and leading whitespace.
            var text = Encoding.UTF8.GetString(span).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (text.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("BEGIN:VMSG", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase)
                || LegacyExtensions.Contains(ext))
                return Result.Ok(ImportedSourceKind.LegacyPhoneBackup);
            // An XML that names no known vendor goes on to the disk-image tests.
            if (text.StartsWith('<') && XmlVendor(text) is { } vendor) return Result.Ok(vendor);

            if (IsDiskImage(span, got) || IsImagePart(path) || ImageExtensions.Contains(ext))
                return Result.Ok(ImportedSourceKind.DiskImage);

            return Result.Fail<ImportedSourceKind>(
                $"'{name}' is not a backup, export or image this program can read. Open the backup's folder, a phone export (UFDR, XML, zip, tar) or a disk image.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only read, access and bad-data errors become a failed result. Any other exception
            // reaches the caller.
            return Result.Fail<ImportedSourceKind>($"'{Path.GetFileName(path)}' could not be read: {ex.Message}");
        }
    }

    private static ImportedSourceKind DetectFolder(string dir)
    {
        // The checks run in this order. The WhatsApp search looks at the folder's top level only,
        // and anything unmatched is a plain Folder.
        if (File.Exists(Path.Combine(dir, "Manifest.db")) || File.Exists(Path.Combine(dir, "Manifest.mbdb")))
            return ImportedSourceKind.IosBackup;
        if (File.Exists(Path.Combine(dir, "report.xml"))) return ImportedSourceKind.CellebriteReport;
        if (IsTakeoutFolder(dir)) return ImportedSourceKind.GoogleTakeout;
        if (HoldsPhoneFileSystem(dir)) return ImportedSourceKind.FileSystemDump;
        if (Directory.EnumerateFiles(dir, "msgstore*.db.crypt*").Any()) return ImportedSourceKind.WhatsAppBackup;
        return ImportedSourceKind.Folder;
    }

    /// <summary>The export's vendor, named by the XML's first lines (its root element, namespace or generator).</summary>
    private static ImportedSourceKind? XmlVendor(string text)
    {
        // This is a case-insensitive substring match anywhere in the sniffed text, and the first
        // vendor in this order wins.
        bool Has(string word) => text.Contains(word, StringComparison.OrdinalIgnoreCase);
        if (Has("oxygen")) return ImportedSourceKind.OxygenReport;
        if (Has("mobiledit") || Has("compelson")) return ImportedSourceKind.MobileditReport;
        if (Has("axiom") || Has("magnet")) return ImportedSourceKind.AxiomReport;
        if (Has("xry") || Has("msab")) return ImportedSourceKind.XryReport;
        return null;
    }

    /// <summary>An MBR or GPT, a FAT/exFAT/NTFS boot sector, an ext2/3/4 superblock or an E01 header.</summary>
    private static bool IsDiskImage(ReadOnlySpan<byte> h, int got)
    {
        // Each test first checks that got covers the last byte it reads.
        if (got >= 8 && h[..8].SequenceEqual("EVF\u0009\u000D\u000A\u00FF\u0000"u8)) return true;
        if (got >= 520 && h.Slice(512, 8).SequenceEqual("EFI PART"u8)) return true;
        if (got >= 1082 && h[1080] == 0x53 && h[1081] == 0xEF) return true;
        if (got >= 11 && (h.Slice(3, 8).SequenceEqual("EXFAT   "u8) || h.Slice(3, 4).SequenceEqual("NTFS"u8))) return true;
        return got >= 512 && h[510] == 0x55 && h[511] == 0xAA;
    }

    /// <summary>
    /// A .ufd is Cellebrite's small text file that names the extraction beside it: the first file it
    /// names that exists and is readable is what opens.
    /// </summary>
    private static Result<(ImportedSourceKind Kind, string Path)> ResolveUfd(string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Fail<(ImportedSourceKind, string)>($"'{Path.GetFileName(path)}' could not be read: {ex.Message}");
        }

        foreach (var line in lines)
        {
            var eq = line.IndexOf('=');
            if (eq < 0) continue;
            // The value is everything after the first '=', trimmed of spaces and then of quotes:
            // File1="a\b.zip" gives a\b.zip.
            var value = line[(eq + 1)..].Trim().Trim('"');
            if (value.Length == 0 || value.IndexOfAny(Path.GetInvalidPathChars()) >= 0) continue;
            var target = Path.Combine(dir, value.Replace('\\', Path.DirectorySeparatorChar));
            if (!File.Exists(target) && !Directory.Exists(target)) continue;
            // A target that DetectOne cannot classify is skipped, and the next line is tried.
            var kind = DetectOne(target);
            if (kind.IsSuccess) return Result.Ok((kind.Value, target));
        }

        return Result.Fail<(ImportedSourceKind, string)>(
            $"'{Path.GetFileName(path)}' names no extraction file beside it. Keep the .ufd in the folder with the files it lists (zip, bin or img), or open those files directly.");
    }
}
