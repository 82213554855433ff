/*
 * Connects AXIOM XML exports to artifact extraction by accepting only sessions whose device was
 * imported as an AXIOM report. It passes all parsing to the shared forensic XML reader, labelled
 * "AXIOM".
 */
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>Imports a Magnet AXIOM XML export as recovered artifacts.</summary>
public sealed class AxiomReportExtractor : IArtifactExtractor
{
    public string Name => "Magnet AXIOM XML export";

    /// <summary>
    /// Shares the reader's artifact type collection, so this extractor advertises the same types
    /// the reader yields.
    /// </summary>
    public IReadOnlyCollection<ArtifactType> Produces { get; } = ForensicXmlReader.Produces;

    public bool CanHandle(ExtractionContext ctx) =>
        ctx.Session.Device.ImportedKind == ImportedSourceKind.AxiomReport;

    public IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, CancellationToken ct = default) =>
        ForensicXmlReader.RunAsync(ctx, "AXIOM", ct);
}
