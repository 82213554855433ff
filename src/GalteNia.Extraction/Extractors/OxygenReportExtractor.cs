/*
 * Selects itself for imported Oxygen reports and passes extraction to the shared forensic XML
 * reader under the "Oxygen" label, advertising contacts, messages, call logs and calendar events.
 */
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Oxygen Forensic Detective's XML export, read by the shared forensic XML reader.
/// </summary>
public sealed class OxygenReportExtractor : IArtifactExtractor
{
    public string Name => "Oxygen Forensic XML export";

    public IReadOnlyCollection<ArtifactType> Produces { get; } =
    [
        ArtifactType.Contact, ArtifactType.Message, ArtifactType.CallLog, ArtifactType.CalendarEvent,
    ];

    public bool CanHandle(ExtractionContext ctx) => ctx.Session.Device.ImportedKind == ImportedSourceKind.OxygenReport;

    /// <summary>
    /// The shared reader's stream is returned directly, with no filtering here.
    /// </summary>
    public IAsyncEnumerable<RecoveredArtifact> ExtractAsync(ExtractionContext ctx,
        CancellationToken ct = default) => ForensicXmlReader.RunAsync(ctx, "Oxygen", ct);
}
