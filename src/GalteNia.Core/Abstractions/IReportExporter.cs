using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Forensic report generator. Output is always the normalized <see cref="RecoveryResult"/>
/// model — never the raw evidence. Implementations must carry
/// <see cref="ProvenanceFields"/> (session id, per-artifact SHA-256 + origin) into the report.
/// </summary>
public interface IReportExporter
{
    string Format { get; } // "csv" | "json" | "pdf" | "xlsx"

    Task<Result<string>> ExportAsync(
        RecoveryResult result,
        string outputPath,
        CancellationToken ct = default);

    /// <summary>
    /// Produces the highest-fidelity body this format supports. <paramref name="summaryOnly"/>
    /// deduplicates recurring scanner artifacts into representative evidence rows where the
    /// format has a bounded row/page model; row-oriented formats may ignore it.
    /// </summary>
    Task<Result<string>> ExportAsync(
        RecoveryResult result,
        string outputPath,
        bool summaryOnly,
        CancellationToken ct = default)
        => ExportAsync(result, outputPath, ct);
}
