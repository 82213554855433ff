using System.Security.Cryptography;
using System.Text.Json;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine;

/// <summary>Persists scan checkpoints under one app-local index directory.</summary>
/// <remarks>
/// Checkpoints hold case paths and deleted contact text. Storing them in one
/// profile-local index avoids scattering sensitive state through user folders
/// while the output→id pointer preserves resume by output directory.
/// </remarks>
public sealed class CheckpointStore : ICheckpointStore
{
    /// <summary>
    /// Name of the scratch folder created inside a case output directory; LegacyPath reads
    /// checkpoints from it.
    /// </summary>
    internal const string FolderName = "_checkpoints";

    private static readonly JsonSerializerOptions Opts = new();

    private readonly string _indexDir;

    /// <summary>Creates a store. Pass <paramref name="indexDir"/> only in tests; production
    /// uses the app-local AppData directory.</summary>
    /// <param name="indexDir">Override the checkpoint index directory.</param>
    public CheckpointStore(string? indexDir = null) => _indexDir = indexDir ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalteNiaPro", "checkpoints");

    private static void CheckId(string id)
    {
        // Allows only ASCII letters, digits, '-' and '_', so an id can't carry separators or ".."
        // and escape the index directory when combined into a path.
        if (id.Length == 0 || id.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')))
        {
            throw new ArgumentException($"invalid checkpoint id '{id}'", nameof(id));
        }
    }

    private static string LegacyPath(string outputDirectory, string id)
    {
        CheckId(id);
        // LoadAsync and DeleteAsync fall back to this path, so a blank output directory fails here
        // with an ArgumentException.
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new ArgumentException("checkpoint has no case output directory", nameof(outputDirectory));
        }

        return Path.Combine(outputDirectory, FolderName, $"{id}.json");
    }
    private string StatePath(string id)
    {
        CheckId(id);
        return Path.Combine(_indexDir, $"{id}.json");
    }

    private string PointerPath(string id)
    {
        CheckId(id);
        return Path.Combine(_indexDir, $"{id}.ref");
    }

    /// <inheritdoc />
    public async Task SaveAsync(ScanCheckpoint checkpoint, CancellationToken ct = default)
    {
        // A checkpoint without an output directory could never pass the SamePath check on load, so
        // it is rejected before anything is written.
        if (string.IsNullOrWhiteSpace(checkpoint.OutputDirectory))
        {
            throw new ArgumentException("checkpoint has no case output directory", nameof(checkpoint));
        }

        var target = StatePath(checkpoint.Id);
        // Runs before the temp file is created because File.Create does not make missing parent
        // directories.
        Directory.CreateDirectory(_indexDir);
        await WriteAtomicAsync(target, fs => JsonSerializer.SerializeAsync(fs, checkpoint, Opts, ct))
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ScanCheckpoint?> LoadAsync(
        string outputDirectory, string id, CancellationToken ct = default)
    {
        var statePath = StatePath(id);
        // An index entry takes precedence over a checkpoint in the case folder; the legacy path is
        // read only when no index file exists for the id.
        if (File.Exists(statePath))
        {
            var moved = await ReadAsync(statePath, ct).ConfigureAwait(false);
            // Returns null when the stored output directory differs, so an id can't resume a scan
            // against a different case folder.
            return moved is not null && SamePath(moved.OutputDirectory, outputDirectory) ? moved : null;
        }

        var path = LegacyPath(outputDirectory, id);
        // A legacy checkpoint sits inside the caller's own output directory, so no further
        // ownership check is made here.
        return File.Exists(path) ? await ReadAsync(path, ct).ConfigureAwait(false) : null;
    }

    private static async Task<ScanCheckpoint?> ReadAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<ScanCheckpoint>(
            fs, Opts, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ScanCheckpoint>> ListAsync(CancellationToken ct = default)
    {
        var found = new List<ScanCheckpoint>();
        if (!Directory.Exists(_indexDir))
        {
            return found;
        }

        // The "*.json" filter skips leftover ".tmp" files from interrupted writes and ".ref"
        // pointer files.
        foreach (var file in Directory.EnumerateFiles(_indexDir, "*.json"))
        {
            try
            {
                var cp = await ReadAsync(file, ct).ConfigureAwait(false);
                if (cp is not null)
                {
                    found.Add(cp);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // skip a corrupt checkpoint rather than failing the whole listing
            }
        }

        // Each pointer file holds an output directory path; the checkpoint it names lives in that
        // directory's scratch folder.
        foreach (var pointer in Directory.EnumerateFiles(_indexDir, "*.ref"))
        {
            var id = Path.GetFileNameWithoutExtension(pointer);
            try
            {
                var output = (await File.ReadAllTextAsync(pointer, ct).ConfigureAwait(false)).Trim();
                var path = LegacyPath(output, id);
                // A pointer whose checkpoint is gone is stale and is deleted during listing.
                if (!File.Exists(path))
                {
                    File.Delete(pointer);
                    continue;
                }

                var cp = await ReadAsync(path, ct).ConfigureAwait(false);
                if (cp is not null)
                {
                    found.Add(cp);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or ArgumentException or UnauthorizedAccessException)
            {
                // skip a corrupt pointer/checkpoint rather than failing the whole listing
            }
        }

        // Newest first; checkpoints found through both the index and a pointer are not
        // deduplicated.
        return found.OrderByDescending(c => c.UpdatedUtc).ToList();
    }

    /// <inheritdoc />
    public Task DeleteAsync(string outputDirectory, string id, CancellationToken ct = default)
    {
        var statePath = StatePath(id);
        if (File.Exists(statePath))
        {
            File.Delete(statePath);
        }

        var path = LegacyPath(outputDirectory, id);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        // Remove the now-empty scratch directory so a completed scan leaves no clutter;
        // only when empty, so a caller-pointed output directory keeps any other files.
        var dir = Path.GetDirectoryName(path);
        // Directory.Exists returns false for a null path, so this also covers a path with no
        // parent.
        if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            Directory.Delete(dir);
        }

        var pointer = PointerPath(id);
        if (File.Exists(pointer))
        {
            File.Delete(pointer);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// An empty path never matches. Comparison is case-insensitive after full-path resolution, so
    /// "C:\Case\" and "c:\case" are equal.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        a.Length > 0 && b.Length > 0
        && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Writes via a sibling temp file then swaps it in, so a crash or cancel mid-write
    /// can never leave a truncated checkpoint in the live location.</summary>
    private static async Task WriteAtomicAsync(string target, Func<Stream, Task> write)
    {
        var tmp = target + ".tmp";
        await using (var fs = File.Create(tmp))
        {
            await write(fs).ConfigureAwait(false);
        }

        // The temp file is only moved into place after the stream is closed, so readers see either
        // the old file or the complete new one.
        File.Move(tmp, target, overwrite: true);
    }
}
