using System.Buffers.Binary;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using GalteNia.Core.Common;
using GalteNia.Engine.Images;

namespace GalteNia.Engine.Dumps;

/// <summary>One file inside a dump: a path since the dump's root, its size, its time and a container-specific key to open it by.</summary>
public sealed record DumpFile(string Path, long SizeBytes, DateTimeOffset? ModifiedUtc, string Key);

/// <summary>
/// The dump container formats the reader decodes: a folder on disk, a ZIP, and a TAR or a
/// numbered set of TAR parts. Each presents the same operations, so a consumer decodes a dump
/// without ever knowing how it is wrapped.
/// </summary>
public abstract partial class DumpContainer : IDisposable
{
    public required string SourcePath { get; init; }

    public abstract DumpContainerKind Kind { get; }

    public abstract IEnumerable<DumpFile> List(CancellationToken ct);

    public abstract Stream OpenRead(DumpFile file);

    protected abstract DumpFile? Resolve(string key, long size);

    /// <summary>Whether this container can only be read forwards, as a stream that cannot seek backwards.</summary>
    public virtual bool Sequential => false;

    /// <summary>
    /// Copies several of the dump's files to disk.
    /// Every item restores one file; a file the dump lacks reports its own failure.
    /// </summary>
    public virtual async Task<IReadOnlyList<Result>> CopyManyAsync(
        IReadOnlyList<(string Key, long Size, string Output)> items, CancellationToken ct)
    {
        var results = new List<Result>(items.Count);
        foreach ((string key, long size, string output) in items)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The key comes from the caller, so it is looked up again rather than trusted to
                // name a file in this dump.
                var file = Resolve(key, size);
                if (file is null)
                {
                    results.Add(Result.Fail($"'{key}' is not in this dump."));
                    continue;
                }

                // The output path is assumed to have a folder part; the null-forgiving operator
                // skips any check of that.
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                await using (var src = OpenRead(file))
                await using (var dst = File.Create(output))
                {
                    await src.CopyToAsync(dst, ct).ConfigureAwait(false);
                }

                results.Add(Result.Ok());
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or FormatException)
            {
                results.Add(Result.Fail(ex.Message));
            }
        }

        return results;
    }

    public virtual void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    /// <summary>Whether a path reads as a TAR: a <c>.tar</c>, a <c>.tgz</c>, a <c>.tar.gz</c>, a <c>.win</c> or the first part of a numbered set.</summary>
    public static bool LooksLikeTarName(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        return name.EndsWith(".tar") || name.EndsWith(".tgz") || name.EndsWith(".tar.gz")
            || name.EndsWith(".win") || Regex.IsMatch(name, @"\.win\d{3}$")
            || name.EndsWith(".tar.gz.000");
    }

    /// <summary>
    /// The parts of a TAR on disk: the one file, or a numbered <c>.win000</c>, <c>.win001</c> ...
    /// set read in order. A numbered set may also be named <c>.tar.000</c> or <c>.tar.gz.000</c>.
    /// </summary>
    public static IReadOnlyList<string> TarParts(string path)
    {
        // The lazy base keeps the group before exactly three closing digits, so "x.win002" splits
        // into "x.win" and "002".
        var match = Regex.Match(path, @"^(?<base>.*?)(?<num>\d{3})$");
        if (!match.Success || !(match.Groups["base"].Value.EndsWith(".win", StringComparison.OrdinalIgnoreCase)
            || match.Groups["base"].Value.EndsWith(".tar.", StringComparison.OrdinalIgnoreCase)
            || match.Groups["base"].Value.EndsWith(".tar.gz.", StringComparison.OrdinalIgnoreCase)))
        {
            return [path];
        }

        var parts = new List<string>();
        // Parts are gathered from 000 upwards until the first missing number, so a gap ends the
        // set, even when the given path was a later part.
        for (var i = 0; i < 1000; i++)
        {
            var candidate = match.Groups["base"].Value + i.ToString("000", System.Globalization.CultureInfo.InvariantCulture);
            if (!File.Exists(candidate))
            {
                break;
            }

            parts.Add(candidate);
        }

        // When not even part 000 exists, the given path is used on its own.
        return parts.Count > 0 ? parts : [path];
    }

    public static bool IsTarHeader(ReadOnlySpan<byte> h)
    {
        // A first byte of zero is an empty name, which is how the zero blocks closing an archive
        // look.
        if (h.Length < 512 || h[0] == 0)
        {
            return false;
        }

        var field = Encoding.ASCII.GetString(h[148..156]).Trim('\0', ' ');
        if (field.Length == 0)
        {
            return false;
        }

        int stored;
        try
        {
            // The checksum field is octal text padded with NULs or spaces; anything that does not
            // parse as octal (a sign too, which throws ArgumentException) is not a header.
            stored = Convert.ToInt32(field, 8);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return false;
        }

        var sum = 0;
        for (var i = 0; i < 512; i++)
        {
            // The checksum counts its own eight bytes as spaces (32 each), as the TAR format
            // defines it.
            sum += i is >= 148 and < 156 ? ' ' : h[i];
        }

        return sum == stored;
    }

    /// <summary>
    /// Backslashes become slashes first so that leading "./" or ".\" and any root slashes are all
    /// stripped.
    /// </summary>
    internal static string Clean(string p) => Regex.Replace(p.Replace('\\', '/'), @"^(?:\.?/)+", "");
}

/// <summary>A dump as a folder tree on disk.</summary>
internal sealed class FolderContainer : DumpContainer
{
    public override DumpContainerKind Kind => DumpContainerKind.Folder;

    public override IEnumerable<DumpFile> List(CancellationToken ct)
    {
        // Reparse points are skipped so that links cannot pull files from outside the folder into
        // the listing.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var file in new DirectoryInfo(SourcePath).EnumerateFiles("*", opts))
        {
            ct.ThrowIfCancellationRequested();
            var rel = Path.GetRelativePath(SourcePath, file.FullName).Replace('\\', '/');
            yield return new DumpFile(rel, file.Length, file.LastWriteTimeUtc, rel);
        }
    }

    protected override DumpFile? Resolve(string key, long size)
    {
        var full = Path.GetFullPath(Path.Combine(SourcePath, key));
        // Requiring the resolved path to start with the root plus a separator keeps keys such as
        // "..\x" from reaching outside the dump folder.
        var root = Path.GetFullPath(SourcePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(full)
            ? new DumpFile(key, size, null, key)
            : null;
    }

    public override Stream OpenRead(DumpFile file) => File.OpenRead(Path.Combine(SourcePath, file.Key));
}

/// <summary>A dump held in a ZIP archive.</summary>
internal sealed class ZipContainer : DumpContainer
{
    private readonly ZipArchive _zip;
    private Dictionary<string, ZipArchiveEntry>? _byName;

    public ZipContainer(string path)
        => _zip = ZipFile.OpenRead(path);

    public override DumpContainerKind Kind => DumpContainerKind.Zip;

    public override IEnumerable<DumpFile> List(CancellationToken ct)
    {
        foreach (var entry in _zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                continue;
            }

            // The raw entry name stays as the key, because entries are later looked up by exact
            // name and the cleaned path may differ.
            yield return new DumpFile(Clean(entry.FullName), entry.Length, entry.LastWriteTime.ToUniversalTime(), entry.FullName);
        }
    }

    protected override DumpFile? Resolve(string key, long size)
    {
        // Two entries with the same name both map to the first one; the map is built on first use
        // and shared with OpenRead.
        _byName ??= _zip.Entries.GroupBy(e => e.FullName, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return _byName.TryGetValue(key, out var e) ? new DumpFile(Clean(e.FullName), e.Length, null, key) : null;
    }
    public override Stream OpenRead(DumpFile file)
    {
        _byName ??= _zip.Entries.GroupBy(e => e.FullName, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return _byName[file.Key].Open();
    }

    public override void Dispose()
    {
        _zip.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// A dump held in one TAR (or a numbered set of them), read through its own headers: the file's
/// name, size and time, and its bytes where the header says they sit. The key is <c>@offset:size</c>,
/// so every file names its own range and one archive opens any number of times, lazily.
/// </summary>
internal sealed class TarContainer : DumpContainer
{
    private readonly IReadOnlyList<string> _parts;

    public TarContainer(IReadOnlyList<string> parts) => _parts = parts;

    public override DumpContainerKind Kind => DumpContainerKind.Tar;

    public override IEnumerable<DumpFile> List(CancellationToken ct)
    {
        using var stream = new SplitRawStream(_parts);
        foreach (var header in TarHeaders.Read(stream, ct))
        {
            if (header.IsFile)
            {
                // The key records where the data starts and how long it is, so opening a file
                // later needs no second scan of the headers.
                yield return new DumpFile(Clean(header.Name), header.Size, header.Modified,
                    $"@{header.DataOffset.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{header.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            }
        }
    }

    // The next entry of a TAR, read without copying its data.
    internal static TarEntry? Next(TarReader tar)
    {
        try
        {
            return tar.GetNextEntry(copyData: false);
        }
        catch (EndOfStreamException)
        {
            // Archives go without the closing zero blocks often enough: an end of file where the
            // next header should be is the end of the archive, not bad data.
            return null;
        }
    }

    protected override DumpFile? Resolve(string key, long size)
    {
        if (!key.StartsWith('@'))
        {
            return null;
        }

        var parts = key[1..].Split(':');
        // Both numbers are only checked for parsing here; any range check is left to OpenRead.
        if (parts.Length != 2 || !long.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out _)
            || !long.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            return null;
        }

        return new DumpFile(key, size, null, key);
    }

    public override Stream OpenRead(DumpFile file)
    {
        var parts = file.Key[1..].Split(':');
        var offset = long.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
        var size = long.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
        // Each open builds its own stream over all the parts, so several files can be open at the
        // same time.
        var stream = new SplitRawStream(_parts);
        // A part that shrank or vanished after listing would make the range run past the end, so
        // it fails here rather than part-way through the copy.
        if (offset + size > stream.Length)
        {
            stream.Dispose();
            throw new InvalidDataException("the tar file is shorter than when it was scanned");
        }

        return new RangeStream(stream, offset, size);
    }
}
