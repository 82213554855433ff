using System.IO.Compression;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Parsers;

/// <summary>
/// Abstracts an OEM assistant's backup output — a folder or a zip — so the parsers can walk
/// files and stream member contents without extracting anything.
/// </summary>
public sealed class ExportSource : IDisposable
{
    private readonly string _path;
    private readonly ZipArchive? _zip;

    private ExportSource(string path, ZipArchive? zip)
    {
        _path = path;
        _zip = zip;
    }

    /// <summary>
    /// Opens a backup source: a folder, or otherwise a zip file.
    /// </summary>
    public static ExportSource Open(string path) =>
        Directory.Exists(path) ? new ExportSource(path, null) : new ExportSource(path, ZipFile.OpenRead(path));

    public bool IsZip => _zip is not null;

    /// <summary>Every file in the collection; directory entries of a zip are skipped.</summary>
    public IEnumerable<ExportFile> Files()
    {
        // A zip lists its entries flat, with no recursion; any other source is walked as a folder
        // tree.
        if (_zip is not null)
        {
            foreach (var entry in _zip.Entries)
            {
                // Directory entries of a zip end in '/' and carry no content, so they are skipped.
                if (!entry.FullName.EndsWith('/'))
                {
                    yield return new ExportFile(entry.FullName, entry.Length, entry.LastWriteTime,
                        new ContentLocator
                        {
                            Kind = ContentLocatorKind.ArchiveEntry, Path = _path, EntryPath = entry.FullName,
                            Length = entry.Length, FileName = entry.Name
                        });
                }
            }
        }
        else
        {
            // Unreadable subfolders are skipped rather than ending the walk with an exception.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var info in new DirectoryInfo(_path).EnumerateFiles("*", options))
            {
                // Separators are normalised to '/' so folder and zip paths look alike and Name
                // splits the same way.
                var relative = Path.GetRelativePath(_path, info.FullName).Replace('\\', '/');
                yield return new ExportFile(relative, info.Length, new DateTimeOffset(info.LastWriteTimeUtc),
                    new ContentLocator
                    {
                        Kind = ContentLocatorKind.HostFileRange, Path = info.FullName, Offset = 0,
                        Length = info.Length, FileName = info.Name
                    });
            }
        }
    }

    /// <summary>
    /// Zip members are looked up again by path; a missing entry throws FileNotFoundException
    /// instead of returning null.
    /// </summary>
    public Stream OpenRead(ExportFile file) =>
        _zip is not null
            ? _zip.GetEntry(file.RelativePath)?.Open() ?? throw new FileNotFoundException(file.RelativePath)
            : new FileStream(file.Locator.Path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, FileOptions.SequentialScan);

    /// <summary>Reads a whole file's bytes.</summary>
    public async Task<byte[]> ReadAllAsync(ExportFile file, CancellationToken ct)
    {
        await using var s = OpenRead(file);
        // The size is only a capacity hint: zero, negative or too large for an int gives 0, and
        // the stream grows as it is filled.
        using var ms = new MemoryStream(file.Size is > 0 and < int.MaxValue ? (int)file.Size : 0);
        await s.CopyToAsync(ms, ct).ConfigureAwait(false);
        return ms.ToArray();
    }

    /// <summary>
    /// A folder source holds no handle, so only the zip needs disposing.
    /// </summary>
    public void Dispose() => _zip?.Dispose();
}
