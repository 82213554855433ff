using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Checkpoint persistence: lets an interrupted scan be resumed, and lets the GUI list the
/// work that's left to do.
/// </summary>
public interface ICheckpointStore
{
    /// <summary>Writes (or overwrites) the checkpoint for its <see cref="ScanCheckpoint.Id"/>.</summary>
    Task SaveAsync(ScanCheckpoint checkpoint, CancellationToken ct = default);

    /// <summary>Returns the checkpoint with that id, or null when none exists.</summary>
    Task<ScanCheckpoint?> LoadAsync(string outputDirectory, string id, CancellationToken ct = default);

    /// <summary>Every tracked checkpoint.</summary>
    Task<IReadOnlyList<ScanCheckpoint>> ListAsync(CancellationToken ct = default);

    /// <summary>Removes the checkpoint.</summary>
    Task DeleteAsync(string outputDirectory, string id, CancellationToken ct = default);
}
