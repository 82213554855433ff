using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Turns a <see cref="RecoveryResult"/> into a deliverable case folder: the recovered files
/// themselves (grouped by type, attachments resolved to real names), a manifest, a forensic
/// HTML report, a case brief, and best-effort readable copies.
/// </summary>
public interface IArtifactExportService
{
    /// <summary>Writes the package and returns the absolute path of the output directory.</summary>
    Task<Result<string>> ExportAsync(
        RecoveryResult result,
        string outputDirectory,
        ArtifactExportOptions? options = null,
        IProgress<int>? itemsDone = null,
        CancellationToken ct = default);
}
