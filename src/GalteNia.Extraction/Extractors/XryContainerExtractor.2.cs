using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Engine.Forensic;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// An MSAB <b>.xry</b> container — the extraction format of a phone forensic case. The data inside is
/// encrypted, but the framing is not, and that framing is exactly what identifies the file — and what
/// the user needs to know to get to their data: export the same case from XRY/XAMN as a UFDR, XML or
/// physical image and open that here instead (which every other extractor already reads).
/// </summary>
/// <remarks>
/// The data inside can't be read here, and saying only "encrypted" left people with a file and no next
/// step. This says what the file is — size, encryption, sections, case id — and where to export it,
/// pointing at an export <i>right next to it</i> when one exists.
/// </remarks>
public sealed class XryContainerExtractor : IArtifactExtractor
{
    /// <summary>
    /// UnknownBinary is the only type this extractor can ever yield. The container summary is
    /// carried as that type.
    /// </summary>
    public IReadOnlyCollection<ArtifactType> Produces { get; } = [ArtifactType.UnknownBinary];
    public string Name => "XRY container (.xry)";
    public bool CanHandle(ExtractionContext ctx) =>
        ctx.Session.Device.ImportedKind == ImportedSourceKind.XryContainer;

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, [EnumeratorCancellation] CancellationToken ct = default)
    {
        string path = ctx.Session.Device.ImportedPath!;
        // The container read is synchronous file I/O, so it runs off the caller's thread.
        // Cancellation only stops it from starting, not a read already under way.
        var read = await Task.Run(() => XryContainer.Read(path), ct).ConfigureAwait(false);
        RecoveredArtifact? found = null;
        // A failed read and an invalid container both end as a warning only, so the enumeration
        // completes empty rather than throwing.
        if (read.IsFailure)
            ctx.Warnings.Add($"XRY container '{Path.GetFileName(path)}': {read.Error}");
        else if (!read.Value.Valid)
            ctx.Warnings.Add($"'{Path.GetFileName(path)}' is not a readable XRY container ({read.Value.Problem}).");
        else
        {
            var xry = read.Value;
            string? export = FindSiblingExport(path);

            // The box itself keeps the gist, so analyzing the folder never needs the user to expand
            // the file or read a tooltip. Actionable first: start with an export found next to the
            // container, then the route through XAMN.
            string how = export != null
                ? $"An export is already here — open '{Path.GetFileName(export)}' instead to read the data."
                : "In XRY Reader / XAMN, open this case and Export it as UFDR or XML (or export its " +
                  "file system as a folder / image), then open that here.";
            string detail =
                "XRY extraction. The data inside an .xry is encrypted by XRY and cannot be read from " +
                $"the file itself. {how}";

            // The warning carries the same gist for a session export (and the box when the scope left it out).
            ctx.Warnings.Add(detail);
            // The warning above is always added, but the artifact only exists when the request
            // asks for UnknownBinary. Without it the method yields nothing.
            if (ctx.Request.Wants(ArtifactType.UnknownBinary))
            {
                var meta = new Dictionary<string, string>
                {
                    ["Format"] = "MSAB XRY container",
                    ["File"] = Path.GetFileName(path),
                    ["Size"] = $"{xry.SizeBytes / (1024.0 * 1024.0):N1} MB",
                    ["Encrypted"] = xry.PayloadEncrypted ? "Yes — export from XRY to read it" : "No",
                    ["Sections"] = (xry.CountCapped ? "≥ " : "") + xry.SectionsSeen.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                    ["Segments"] = (xry.CountCapped ? "≥ " : "") + xry.SegmentsSeen.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                    ["How to read it"] = how,
                };
                if (xry.CaseId is { } caseId) meta["XRY case id"] = caseId.ToString();
                if (export != null) meta["Export found"] = Path.GetFileName(export);

                found = new RecoveredArtifact
                {
                    Type = ArtifactType.UnknownBinary,
                    Source = ArtifactSource.ExtractionReport,
                    Method = RecoveryMethod.DirectRead,
                    Title = xry.CaseId is { } id ? $"XRY case {id}" : "XRY case",
                    TextContent = detail,
                    SourceApp = "MSAB XRY",
                    Integrity = new IntegrityScore(IntegrityLevel.Documented, 0,
                        "XRY container framing read; the data inside is encrypted by XRY"),
                    Metadata = meta,
                };
            }
        }

        // Yields at most one artifact per container.
        if (found != null) yield return found;
    }

    /// <summary>A previously exported report right next to the container — what the user should open instead.</summary>
    static string? FindSiblingExport(string xry)
    {
        try
        {
            string? dir = Path.GetDirectoryName(Path.GetFullPath(xry));
            if (dir == null) return null;
            string stem = Path.GetFileNameWithoutExtension(xry);
            // The richest first: UFDR, then report XML, then spreadsheets.
            string[] exts = [".ufdr", ".xml", ".xls", ".xlsx"];
            // Candidates are ranked by name first, then by format. A file whose name starts with
            // the container's stem (case-insensitive) beats any other, and within each group the
            // order of exts decides, so a stray UFDR in the folder loses to a matching XML.
            return Directory.EnumerateFiles(dir)
                .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderByDescending(f => Path.GetFileNameWithoutExtension(f)
                    .StartsWith(stem, System.StringComparison.OrdinalIgnoreCase))
                .ThenBy(f => System.Array.IndexOf(exts, Path.GetExtension(f).ToLowerInvariant()))
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
