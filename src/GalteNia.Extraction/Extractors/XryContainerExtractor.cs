using System.Globalization;
using System.Runtime.CompilerServices;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Engine.Forensic;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Recognises an MSAB <b>.xry</b> container and lifts as much as is honest from it.
/// </summary>
/// <remarks>
/// <para>
/// XRY cannot be read directly: the data inside an <c>.xry</c> file is encrypted by XRY. What the
/// container's framing does tell us still has value, though — the case's identity, the size, and
/// how many sections and segments it holds. So we answer the first questions a case has to
/// answer — what the file is and which case it belongs to — without opening a single encrypted
/// byte, and we point at the export that makes the data visible, naming it when one already sits
/// next to the file.
/// </para>
/// <para>
/// Claims only on containers that genuinely parse. See <see cref="XryContainer"/> for what must
/// hold before we say "XRY".
/// </para>
/// </remarks>
public sealed class XryContainerExtractor : IArtifactExtractor
{
    public string Name => "XRY container (.xry)";

    public IReadOnlyCollection<ArtifactType> Produces { get; } =
        new[] { ArtifactType.UnknownBinary };

    public bool CanHandle(ExtractionContext ctx) =>
        ctx.Session.Device.ImportedKind == ImportedSourceKind.XryContainer;

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var path = ctx.Session.Device.ImportedPath!;
        // Task.Run keeps the synchronous parse off the caller's thread. The token only stops the
        // task from starting; a parse already running is not interrupted.
        var read = await Task.Run(() => XryContainer.Read(path), ct).ConfigureAwait(false);

        // A failed read means the file could not be opened or parsed at all. It yields a warning
        // and no artifact, which is different from the "opened but not valid" case below.
        if (read.IsFailure)
        {
            ctx.Warnings.Add($"XRY container '{Path.GetFileName(path)}': {read.Error}");
            yield break;
        }

        var info = read.Value;
        if (!info.Valid)
        {
            // Opened, not a readable XRY case. Say why — "not an XRY file" is not actionable for
            // an analyst staring at an export that clearly came from XRY.
            ctx.Warnings.Add(
                $"'{Path.GetFileName(path)}' is not a readable XRY container ({info.Problem}).");
            yield break;
        }

        // The sibling lookup runs before the Wants check so that the warning always names an
        // export, even when reports were not requested.
        var sibling = FindSiblingExport(path);
        var howToRead = sibling is not null
            ? $"An export is already here — open '{Path.GetFileName(sibling)}' instead to read the data."
            : "In XRY Reader / XAMN, open this case and Export it as UFDR or XML (or export its file " +
              "system as a folder / image), then open that here.";

        var note = "XRY extraction. The data inside an .xry is encrypted by XRY and cannot be read from " +
                   "the file itself. " + howToRead;
        ctx.Warnings.Add(note);

        // The note above is recorded whether or not reports are requested; only the artifact
        // depends on the request.
        if (!ctx.Request.Wants(ArtifactType.UnknownBinary))
            yield break;

        var metadata = new Dictionary<string, string>
        {
            ["Format"] = "MSAB XRY container",
            ["File"] = Path.GetFileName(path),
            ["Size"] = $"{info.SizeBytes / 1_048_576.0:N1} MB",
            ["Encrypted"] = info.PayloadEncrypted ? "Yes — export from XRY to read it" : "No",
            ["Sections"] = $"{(info.CountCapped ? "≥ " : "")}{info.SectionsSeen.ToString("N0", CultureInfo.InvariantCulture)}",
            ["Segments"] = $"{(info.CountCapped ? "≥ " : "")}{info.SegmentsSeen.ToString("N0", CultureInfo.InvariantCulture)}",
            ["How to read it"] = howToRead,
        };

        // The case id is optional; without it the title falls back to plain "XRY case".
        if (info.CaseId is { } caseId)
            metadata["XRY case id"] = caseId.ToString();
        if (sibling is not null)
            metadata["Export found"] = Path.GetFileName(sibling);

        yield return new RecoveredArtifact
        {
            Type = ArtifactType.UnknownBinary,
            Source = ArtifactSource.CommandLine,
            Method = RecoveryMethod.UserExport,
            Title = info.CaseId is { } id ? $"XRY case {id}" : "XRY case",
            TextContent = note,
            SourceApp = "MSAB XRY",
            Integrity = new IntegrityScore(
                IntegrityLevel.Unknown, 0.0,
                "XRY container framing read; the data inside is encrypted by XRY"),
            Metadata = metadata,
        };
    }

    /// <summary>
    /// The export XRY Reader writes for the case usually lands next to the file —
    /// <c>&lt;name&gt;.ufdr</c>, <c>&lt;name&gt;.xml</c> / <c>.xls</c> / <c>.xlsx</c>. Files sharing
    /// the container's stem are preferred, then the order of the extensions above. Finding it
    /// stops "data is encrypted" from reading as "and here is nothing to look at".
    ///
    /// Best effort only: an unreadable directory just means we do not name an export this time.
    /// </summary>
    private static string? FindSiblingExport(string xry)
    {
        // Only IO and access errors are swallowed; any other exception still propagates to the
        // caller.
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(xry));
            // This is null when the full path is a root, which has no parent to search.
            if (dir is null) return null;

            var stem = Path.GetFileNameWithoutExtension(xry);
            // The order of this array is the preference order used by ThenBy below, so reordering
            // it changes which export is named.
            string[] exts = [".ufdr", ".xml", ".xls", ".xlsx"];

            // Extensions are lowercased, so ".UFDR" counts. A stem match ranks first, then
            // extension order. For case.xry next to other.ufdr and case.xml, case.xml wins;
            // case_export.xlsx also counts as a stem match. Returns null when nothing matches.
            return Directory.EnumerateFiles(dir)
                .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant(), StringComparer.Ordinal))
                .OrderByDescending(f => Path.GetFileNameWithoutExtension(f)
                    .StartsWith(stem, StringComparison.OrdinalIgnoreCase))
                .ThenBy(f => Array.IndexOf(exts, Path.GetExtension(f).ToLowerInvariant()))
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
