using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Reads an <b>XRY / XAMN XML export</b> into the case.
/// </summary>
/// <remarks>
/// <para>
/// Unlike the <c>.xry</c> container, an export carries the <b>decrypted</b> data, so it is handed
/// to the shared forensic XML reader.
/// </para>
///
/// <para>Read-only against the exhibit.</para>
/// </remarks>
public sealed class XryReportExtractor : IArtifactExtractor
{
    public string Name => "XRY / XAMN XML export";

    public IReadOnlyCollection<ArtifactType> Produces { get; } = new[]
    {
        ArtifactType.Messages,
        ArtifactType.CallLog,
        ArtifactType.Contacts,
        ArtifactType.Media,
        ArtifactType.ServicesAndCloud,
        ArtifactType.Voicemail,
        ArtifactType.CellTowerLocation,
        ArtifactType.GpsLocation,
        ArtifactType.WirelessHotspot,
        ArtifactType.CrashLogsAndDiagnostics,
        ArtifactType.SoftwareInstallHistory,
        ArtifactType.ForensicReports,
    };

    /// <summary>
    /// Claims only XML imports; the .xry container itself goes to XryContainerExtractor.
    /// </summary>
    public bool CanHandle(ExtractionContext ctx) =>
        ctx.Session.Device.ImportedKind == ImportedSourceKind.XryXml;

    /// <summary>
    /// All parsing is shared. The "XRY" label is the only thing specific to this source, and
    /// Produces should stay in step with what that reader emits.
    /// </summary>
    public IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, CancellationToken ct = default) =>
        ForensicXmlReader.RunAsync(ctx, "XRY", ct);
}
