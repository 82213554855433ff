using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using GalteNia.Core.Common;

namespace GalteNia.App.Services;

/// <summary>
/// Packs a recovery into one file. The recovered set is normally a great many small files.
/// Already-compressed files are stored as-is; text is compressed.
/// </summary>
public static class RecoveryImage
{
    // Keep the reports and the session logs OUTSIDE the image, so they stay unwrapped.
    private static readonly string[] KeptOutside = ["report.pdf", "report.html", "Logs", ".galtenia-staging"];

    /// <summary>Zips the recovery folder into a file inside it; optionally removes the loose files.</summary>
    public static Result<string> Create(string folder, bool removeLooseFiles)
    {
        try
        {
            // Trimming the separator makes "D:\Rec\" give "Rec" rather than an empty name, so the
            // image is "D:\Rec\Rec.zip".
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
            var image = Path.Combine(folder, name + ".zip");
            File.Delete(image + ".partial");
            // The image and checksum from an earlier run are skipped, so running again never packs
            // the old archive into the new one. KeptOutside matches top-level names only.
            var items = Directory.EnumerateFileSystemEntries(folder)
                .Where(p => !KeptOutside.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
                         && !string.Equals(p, image, StringComparison.OrdinalIgnoreCase)
                         && !p.EndsWith(".zip.sha256", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (items.Count == 0) return Result.Fail<string>("nothing was saved to put in the image");

            // The archive is built under ".partial" and renamed only after it is disposed and
            // complete. A failure therefore never leaves a half-written file under the final name,
            // and an earlier image is replaced.
            var partial = image + ".partial";
            using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
                foreach (var item in items)
                {
                    if (File.Exists(item)) Add(zip, item, Path.GetFileName(item));
                    else foreach (var file in Directory.EnumerateFiles(item, "*", SearchOption.AllDirectories))
                        Add(zip, file, Path.GetRelativePath(folder, file).Replace('\\', '/'));
                }

            File.Move(partial, image, overwrite: true);
            using (var stream = File.OpenRead(image))
            {
                var sha = Convert.ToHexString(SHA256.HashData(stream));
                // Verifiable by `sha256sum -c`.
                File.WriteAllText(image + ".sha256", sha + "  " + Path.GetFileName(image) + "\n");
            }

            // Loose files are deleted only once both the image and its checksum have been written.
            if (removeLooseFiles)
                foreach (var item in items)
                {
                    if (File.Exists(item)) File.Delete(item);
                    else Directory.Delete(item, recursive: true);
                }

            return Result.Ok(image);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Result.Fail<string>(ex.Message);
        }
    }

    // Don't recompress what is already compressed — saves time on thousands of photos.
    private static void Add(ZipArchive zip, string file, string entryName)
    {
        var ext = Path.GetExtension(file).ToLowerInvariant();
        var compressible = ext is ".csv" or ".txt" or ".json" or ".xml" or ".html";
        zip.CreateEntryFromFile(file, entryName, compressible ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
    }
}
