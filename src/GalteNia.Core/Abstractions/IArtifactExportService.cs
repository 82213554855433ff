using System.Threading;
using System.Threading.Tasks;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Writes a recovery result out as real files in an output directory.
/// </summary>
public interface IArtifactExportService
{
    /// <summary>
    /// Callers may leave options and itemsDone null; progress comes through itemsDone as an int.
    /// </summary>
    Task<Result<string>> ExportAsync(
        RecoveryResult result,
        string outputDirectory,
        ArtifactExportOptions? options = null,
        IProgress<int>? itemsDone = null,
        CancellationToken ct = default);
}
