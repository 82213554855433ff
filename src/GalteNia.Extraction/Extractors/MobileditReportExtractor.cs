/*
 * Selects itself for imported MOBILedit reports and hands the whole extraction to the shared
 * forensic XML reader under the "MOBILedit" label, advertising eight artifact types.
 */
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// MOBILedit Forensic's XML export, read by the shared forensic XML reader.
/// </summary>
public sealed class MobileditReportExtractor : IArtifactExtractor
{
    public string Name => "MOBILedit XML export";

    public IReadOnlyCollection<ArtifactType> Produces { get; } =
    [
        ArtifactType.Contact, ArtifactType.Message, ArtifactType.CallLog, ArtifactType.CalendarEvent,
        ArtifactType.Note, ArtifactType.UnknownBinary, ArtifactType.Document, ArtifactType.Url,
    ];

    public bool CanHandle(ExtractionContext ctx) => ctx.Session.Device.ImportedKind == ImportedSourceKind.MobileditReport;

    /// <summary>
    /// Nothing is parsed here; the returned stream is the shared reader's own, with the same
    /// context and token.
    /// </summary>
    public IAsyncEnumerable<RecoveredArtifact> ExtractAsync(ExtractionContext ctx,
        CancellationToken ct = default) => ForensicXmlReader.RunAsync(ctx, "MOBILedit", ct);
}
