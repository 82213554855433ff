/*
 * Declares the step that fetches a list of recovered artifacts from a device into a staging
 * directory, reporting items done and, by default, hashing each fetched item.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

public interface IArtifactFetcher
{
    // backupPasswords maps a backup's location to its password
    Task<Result<IReadOnlyList<RecoveredArtifact>>> FetchAsync(string deviceId, IReadOnlyList<RecoveredArtifact> items,
        string stagingDirectory, IProgress<int>? itemsDone = null, CancellationToken ct = default,
        bool computeHash = true,
        IReadOnlyDictionary<string, string?>? backupPasswords = null);
}
