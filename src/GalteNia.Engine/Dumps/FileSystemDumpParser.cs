using System.IO;
using System.Linq;

using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Engine.Backups;

namespace GalteNia.Engine.Dumps;

/// <summary>
/// Turns a <see cref="DumpContainer"/> into a <see cref="IBackupParser"/> result: every file in the dump becomes a
/// <see cref="BackupEntry"/> and extraction is a file copy.
/// </summary>
public sealed class FileSystemDumpParser : IBackupParser
{
    /// <inheritdoc />
    public string FormatName => "File system dump";

    /// <inheritdoc />
    public bool CanParse(string backupPath)
    {
        if (Directory.Exists(backupPath))
        {
            // A folder is a dump only when there is no sign of the file based backup that is tried first, so a live backup
            // that happens to be given this way does not fall through to a parser that would find nothing of it.
            return !File.Exists(Path.Combine(backupPath, "Manifest.db"))
                && !File.Exists(Path.Combine(backupPath, "Manifest.mbdb"));
        }

        // An Android backup file is left to its own parser even when the container would open it.
        if (!File.Exists(backupPath) || backupPath.EndsWith(".ab", StringComparison.OrdinalIgnoreCase))
            return false;

        // Open rather than sniff, so this reports what a later open will find.
        var opened = DumpContainer.Open(backupPath);
        // The container is only opened to test it, so it is closed here whether or not it is used.
        opened.Value?.Dispose();
        return opened.IsSuccess;
    }

    /// <summary>
    /// Turns the dump into the layout of the extracted phone it holds, and counts the files the listing would return.
    /// </summary>
    public static Result<(PhoneLayout Layout, int Files)> Inspect(string path, CancellationToken ct = default)
    {
        var opened = DumpContainer.Open(path);
        if (opened.IsFailure)
            return Result.Fail<(PhoneLayout, int)>(opened.Error);

        using var container = opened.Value;
        try
        {
            // The listing is materialised once so the layout detection and the count see the same
            // files.
            var files = container.List(ct).ToList();
            return Result.Ok((ReadLayout(container, files, ct), files.Count));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or FormatException)
        {
            // Only the file name goes into the message, not the full path.
            return Result.Fail<(PhoneLayout, int)>($"'{Path.GetFileName(path)}' could not be read ({exception.Message}).");
        }
    }

    /// <inheritdoc />
    public Task<Result<IReadOnlyList<BackupEntry>>> EnumerateAsync(
        string backupPath, string? password = null, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var opened = DumpContainer.Open(backupPath);
            if (opened.IsFailure)
                return Result.Fail<IReadOnlyList<BackupEntry>>(opened.Error);

            using var container = opened.Value;

            try
            {
                // The full list is taken before any entry is built, so a read failure part way
                // through fails the whole enumeration rather than returning a partial listing.
                var files = container.List(ct).ToList();
                var layout = ReadLayout(container, files, ct);

                return Result.Ok<IReadOnlyList<BackupEntry>>(
                    files.Select(f => new BackupEntry
                    {
                        LogicalPath = layout.Logical(f.Path),
                        Domain = layout.Platform == DumpPlatform.Unknown ? null : layout.Platform.ToString(),
                        SizeBytes = f.SizeBytes,
                        FileId = f.Key,
                    }).ToList());
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or FormatException or UnauthorizedAccessException)
            {
                return Result.Fail<IReadOnlyList<BackupEntry>>($"the dump could not be read to the end ({exception.Message})");
            }
        }, ct);

    /// <summary>
    /// Works out the layout of the phone the dump is of, and which app each system application's data tree belongs to.
    /// </summary>
    private static PhoneLayout ReadLayout(DumpContainer container, List<DumpFile> files, CancellationToken ct)
    {
        var layout = PhoneLayout.Detect(files.Select(f => f.Path));
        if (layout.Platform != DumpPlatform.Ios)
            return layout;

        // The app each data tree belongs to is what its metadata file says, so those files are copied out and read.
        var sources = new List<(string Key, DumpFile Metadata)>();
        foreach (var file in files)
        {
            var size = file.SizeBytes;
            // Empty metadata files and those of a mebibyte or more are not copied out; a size of
            // exactly 1048576 bytes is already skipped.
            if (size <= 0 || size >= 1024 * 1024)
                continue;

            var key = layout.ContainerOfMetadata(file.Path);
            if (key is not null)
                sources.Add((key, file));
        }

        if (sources.Count == 0)
            return layout;

        var containers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The metadata copies go to a fresh scratch directory that is removed in the finally
        // block, whatever happens while they are read.
        var scratch = SecureTemp.NewDirectory("dump-");

        try
        {
            // Each copy is named by its index, so copied[i] and jobs[i] both line up with
            // sources[i].
            var jobs = sources.Select((source, i) =>
                (source.Metadata.Key, source.Metadata.SizeBytes, Path.Combine(scratch, i + ".plist"))).ToList();

            // A metadata file that could not be copied out is skipped.
            var copied = container.CopyManyAsync(jobs, ct).GetAwaiter().GetResult();
            for (var i = 0; i < jobs.Count; i++)
            {
                if (copied[i].IsFailure)
                    continue;

                try
                {
                    // Only a dictionary whose identifier is a non-empty string names a domain; any
                    // other metadata leaves that container under the home domain.
                    if (PropertyList.Parse(File.ReadAllBytes(jobs[i].Item3)) is IDictionary<string, object> dict &&
                        dict.TryGetValue("MCMMetadataIdentifier", out var value) &&
                        value is string identifier && identifier.Length > 0)
                    {
                        var domain = PhoneLayout.DomainFor(sources[i].Key, identifier);
                        if (domain is not null)
                            containers[sources[i].Key] = domain;
                    }
                }
                catch (Exception exception) when (exception is FormatException or InvalidDataException or System.Xml.XmlException)
                {
                }
            }
        }
        finally
        {
            try
            {
                // A scratch directory that cannot be removed does not fail the listing.
                Directory.Delete(scratch, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return layout.WithContainers(containers);
    }

    /// <inheritdoc />
    public async Task<Result> ExtractEntryAsync(
        string backupPath, BackupEntry entry, string localPath, string? password = null, CancellationToken ct = default) =>
        (await ExtractManyAsync(backupPath, [(entry, localPath)], password, ct).ConfigureAwait(false))[0];

    /// <remarks>
    /// One open of the container and one walk of the archive serve every file.
    /// </remarks>
    public async Task<IReadOnlyList<Result>> ExtractManyAsync(
        string backupPath,
        IReadOnlyList<(BackupEntry Entry, string LocalPath)> items,
        string? password = null,
        CancellationToken ct = default)
    {
        var opened = DumpContainer.Open(backupPath);
        if (opened.IsFailure)
            return items.Select(_ => Result.Fail(opened.Error)).ToList();

        using var container = opened.Value;

        // The file id is the key the container listed; the logical path is only a fallback for
        // entries that carry none.
        var copied = await container.CopyManyAsync(
            items.Select(i => (i.Entry.FileId ?? i.Entry.LogicalPath, i.Entry.SizeBytes, i.LocalPath)).ToList(),
            ct).ConfigureAwait(false);

        var results = new List<Result>(copied.Count);
        for (var i = 0; i < copied.Count; i++)
        {
            var ((entry, file), outcome) = (items[i], copied[i]);

            // A size of zero or less is not checked, so empty or unsized entries pass through as
            // the copy reported them.
            if (outcome.IsSuccess && entry.SizeBytes > 0 && File.Exists(file) &&
                new FileInfo(file).Length != entry.SizeBytes)
            {
                // The dump was edited or the manifest is stale: what is on disk is not what was enumerated.
                try
                {
                    // The mismatched copy is removed so no wrong file is left at the destination;
                    // a file that cannot be deleted still yields a failure.
                    File.Delete(file);
                }
                catch (IOException)
                {
                }

                results.Add(Result.Fail("the file in the dump is not the size it was when scanned"));
            }
            else
            {
                results.Add(copied[i]);
            }
        }

        return results;
    }
}
