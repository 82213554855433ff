using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Durable scan checkpoints, saved after pipeline stages complete. After a crash or kill,
/// the most recent unfinished checkpoint lets the next scan skip the early stages and continue.
/// Checkpoints hold paths and metadata only, never artifact data.
/// </summary>
public interface ICheckpointStore
{
    /// <summary>
    /// Only paths and metadata are saved, so resuming still needs the staged files on disk.
    /// </summary>
    Task SaveAsync(ScanCheckpoint checkpoint, CancellationToken ct = default);

    /// <summary>Null when no usable checkpoint exists.</summary>
    Task<ScanCheckpoint?> LoadAsync(string outputDirectory, string id, CancellationToken ct = default);

    /// <summary>Scans in the default store, newest first — for the resume banner.</summary>
    Task<IReadOnlyList<ScanCheckpoint>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Checkpoints are keyed by output folder plus id, so the same id in another folder is a
    /// different checkpoint.
    /// </summary>
    Task DeleteAsync(string outputDirectory, string id, CancellationToken ct = default);
}
