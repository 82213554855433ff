using System.Collections.Generic;
using System.Threading;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// MSAB XRY / XAMN reports, as the XML the user exports out of those tools. Shape is recursive and
/// attribute-laden — some values live in attributes, not elements — so we keep it generic. See
/// <see cref="ForensicXmlReader"/> for the method and its limits.
/// </summary>
public sealed class XryReportExtractor : IArtifactExtractor
{
    public string Name => "XRY / XAMN XML export";
    /// <summary>
    /// This reuses the shared reader's list, so what is declared here always matches what the
    /// shared run can emit.
    /// </summary>
    public IReadOnlyCollection<ArtifactType> Produces { get; } = ForensicXmlReader.Produces;
    public bool CanHandle(ExtractionContext ctx) =>
        ctx.Session.Device.ImportedKind == ImportedSourceKind.XryReport;

    public IAsyncEnumerable<RecoveredArtifact> ExtractAsync(ExtractionContext ctx, CancellationToken ct = default)
        => ForensicXmlReader.RunAsync(ctx, "XRY", ct);
}
