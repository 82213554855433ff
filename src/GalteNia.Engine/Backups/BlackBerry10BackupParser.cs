using System.Collections.Concurrent;
using System.Formats.Tar;
using GalteNia.Core.Abstractions;

namespace GalteNia.Engine.Backups;

/// <summary>
/// Blackberry 10 backups (.bbb). The file IS a tar stream whose entries may themselves
/// be tars, so the parser extracts to a scratch directory once per archive and then
/// enumerates that directory like any other backup.
/// </summary>
public sealed class BlackBerry10BackupParser : IBackupParser
{
    // Scratch expansion dir per opened archive path — expanded lazily on the first
    // Enumerate call, reused across later calls.
    private readonly ConcurrentDictionary<string, string> _expanded = new(StringComparer.OrdinalIgnoreCase);

    public string FormatName => "BlackBerry 10 backup (.bbb)";

    public bool CanParse(string backupPath)
    {
        // The extension is required because the header check alone would accept any tar.
        if (!File.Exists(backupPath) || !backupPath.EndsWith(".bbb", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            using var fs = File.OpenRead(backupPath);
            Span<byte> block = stackalloc byte[512];
            return fs.ReadAtLeast(block, 512, throwOnEndOfStream: false) == 512
                && LooksLikeTarHeader(block);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public Task<Core.Common.Result<IReadOnlyList<BackupEntry>>> EnumerateAsync(
        string backupPath, string? password = null, CancellationToken ct = default)
    {
        try
        {
            // GetOrAdd may run the factory twice under concurrent calls, each in its own scratch
            // directory; only one result is kept.
            var root = _expanded.GetOrAdd(backupPath, _ =>
            {
                var dir = Core.Common.SecureTemp.NewDirectory("bbb-");
                ExpandNestedTars(backupPath, dir, ct);
                return dir;
            });

            var list = new List<BackupEntry>();
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                // Separators are normalized to '/' so the Domain split below works on every
                // platform.
                var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                long size;
                try
                {
                    size = new FileInfo(file).Length;
                }
                catch (IOException)
                {
                    continue; // vanished between enumerate and stat
                }

                // FileId = absolute path inside the expanded scratch directory, so
                // Extract can find the entry again.
                list.Add(new BackupEntry
                {
                    LogicalPath = rel,
                    Domain = rel.Contains('/') ? rel[..rel.IndexOf('/')] : "BlackBerry",
                    SizeBytes = size, FileId = file
                });
            }

            return Task.FromResult(Core.Common.Result.Ok<IReadOnlyList<BackupEntry>>(list));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Removing the cache entry means the next call expands again; the partial scratch
            // directory is left behind.
            _expanded.TryRemove(backupPath, out _); // allow a retry next time
            return Task.FromResult(Core.Common.Result.Fail<IReadOnlyList<BackupEntry>>(
                $"BlackBerry 10 backup '{Path.GetFileName(backupPath)}' could not be read as a tar: {ex.Message}. " +
                "If it is BlackBerry-ID-encrypted, restore it to an unencrypted backup with BlackBerry software first."));
        }
    }

    public Task<Core.Common.Result> ExtractEntryAsync(
        string backupPath, BackupEntry entry, string localPath, string? password = null,
        CancellationToken ct = default)
    {
        try
        {
            // The scratch file may have been removed since enumeration, e.g. by cleanup of
            // temporary files.
            if (entry.FileId == null || !File.Exists(entry.FileId))
            {
                return Task.FromResult(Core.Common.Result.Fail(
                    $"'{entry.LogicalPath}' is no longer in the opened backup."));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath))!);
            File.Copy(entry.FileId, localPath, overwrite: true);
            return Task.FromResult(Core.Common.Result.Ok());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(Core.Common.Result.Fail($"'{entry.LogicalPath}': {ex.Message}"));
        }
    }

    /// <summary>
    /// Extracts <paramref name="tarPath"/> to <paramref name="destRoot"/>, then expands
    /// every extracted <c>.tar</c> file into a sibling directory of the same name (and
    /// deletes it) until no more tars can be expanded.
    /// </summary>
    private static void ExpandNestedTars(string tarPath, string destRoot, CancellationToken ct)
    {
        using (var fs = File.OpenRead(tarPath))
        {
            ExtractTar(fs, destRoot, ct);
        }

        var found = true;
        // Repeats until a pass expands nothing, so tars nested at any depth are unpacked.
        while (found)
        {
            found = false;
            foreach (var tar in Directory.EnumerateFiles(destRoot, "*.tar", SearchOption.AllDirectories).ToList())
            {
                ct.ThrowIfCancellationRequested();
                // E.g. "a/data.tar" expands into "a/data"; its contents go next to any existing
                // files of that name.
                var dest = tar[..^4]; // strip ".tar"
                Directory.CreateDirectory(dest);
                try
                {
                    using var fs = File.OpenRead(tar);
                    ExtractTar(fs, dest, ct);
                }
                catch (InvalidDataException)
                {
                    // A file that fails to parse is kept and retried on each later pass, but only
                    // the pass that expands something sets found, so the loop still ends.
                    continue; // not actually a tar despite the name — leave it as-is
                }

                File.Delete(tar);
                found = true;
            }
        }
    }

    /// <summary>
    /// Extracts a tar stream into <paramref name="dest"/>, writing only regular files
    /// strictly inside that directory: entries whose path resolves outside it are skipped
    /// outright, and links and device nodes are skipped too.
    /// </summary>
    private static void ExtractTar(Stream tar, string dest, CancellationToken ct)
    {
        // The trailing separator stops a sibling such as "dest2" from passing the prefix check for
        // "dest".
        var root = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var reader = new TarReader(tar, leaveOpen: false);
        while (reader.GetNextEntry(copyData: false) is { } entry)
        {
            ct.ThrowIfCancellationRequested();
            // Only REGULAR FILES are recoverable payload; links and device/fifo
            // nodes are skipped.
            if (entry.EntryType is not (TarEntryType.V7RegularFile or TarEntryType.RegularFile))
            {
                continue;
            }

            if (entry.DataStream == null)
            {
                continue;
            }

            // Leading separators are stripped so an absolute entry name cannot make
            // Path.Combine discard `dest`. Anything that still lands outside `dest` is skipped.
            var target = Path.GetFullPath(Path.Combine(dest,
                entry.Name.Replace('\\', '/').TrimStart('/')));
            // The comparison ignores case, which matches Windows paths.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue; // traversal entry — skipped, never relocated
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A later entry with the same name overwrites the earlier file.
            using var fs = File.Create(target);
            entry.DataStream.CopyTo(fs);
        }
    }

    /// <summary>
    /// Tar detection from the 512-byte header block: POSIX ustar archives carry an
    /// explicit <c>ustar</c> magic at offset 257; older ones don't, so for those the
    /// octal checksum at offset 148 must match the sum of the header bytes (with the
    /// checksum field counted as spaces).
    /// </summary>
    internal static bool LooksLikeTarHeader(ReadOnlySpan<byte> h)
    {
        if (h.Length < 512)
        {
            return false;
        }

        // Offset 257 is the ustar magic field; both "ustar\0" and "ustar " start with these five
        // bytes.
        if (h.Slice(257, 5).SequenceEqual("ustar"u8))
        {
            return true;
        }

        long declared = 0;
        var hasDigit = false;
        for (var i = 148; i < 156; i++)
        {
            var b = h[i];
            if (b is 0 or 32)
            {
                continue; // NUL/space padding
            }

            if (b is < 48 or > 55)
            {
                return false; // octal digits only
            }

            // Octal accumulation, e.g. digits "01234" give 668.
            declared = declared * 8 + (b - 48);
            hasDigit = true;
        }

        if (!hasDigit)
        {
            return false;
        }

        long computed = 0;
        // The eight checksum bytes count as 8 × 32 = 256 whatever they hold.
        for (var i = 0; i < 512; i++)
        {
            computed += i is >= 148 and < 156 ? 32 : h[i]; // checksum treats its own field as spaces
        }

        return computed == declared;
    }
}
