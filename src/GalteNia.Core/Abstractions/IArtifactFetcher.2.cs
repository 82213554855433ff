using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// On-demand retrieval of recovered artifacts: metadata is always built, but files/DBs
/// are pulled only when the user picks them for export.
/// </summary>
public interface IArtifactFetcher
{
    /// <summary>
    /// Stages the selected artifacts into <paramref name="stagingDirectory"/> (read-only from
    /// the device) and returns the items with StagedPath/Integrity filled in.
    /// </summary>
    Task<Result<IReadOnlyList<RecoveredArtifact>>> FetchAsync(
        string deviceId,
        IReadOnlyList<RecoveredArtifact> items,
        string stagingDirectory,
        IProgress<int>? itemsDone = null,
        CancellationToken ct = default,
        bool computeHash = true,
        IReadOnlyDictionary<string, string>? backupPasswords = null);
}
