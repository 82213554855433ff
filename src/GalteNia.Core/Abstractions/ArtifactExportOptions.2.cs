namespace GalteNia.Core.Abstractions;

/// <summary>
/// Which export products to write. Defaults favour completeness for an evidence brief:
/// the browsable index, the human-readable viewer, attachments, best-effort readable
/// copies, and the full appendix.
/// </summary>
public sealed class ArtifactExportOptions
{
    /// <summary>
    /// All defaults are true, so callers opt out rather than in.
    /// </summary>
    public bool WriteManifest { get; init; } = true;
    public bool WriteHtmlReport { get; init; } = true;
    public bool IncludeAttachments { get; init; } = true;
    public bool WriteReadableCopies { get; init; } = true;

    /// <summary>Print the full item-by-item appendix. Off = deduplicated summary only.</summary>
    public bool DetailedReport { get; init; } = true;

    /// <summary>Deleted-material view: export only recovered (deleted/carved) artifacts.</summary>
    public bool DeletedOnly { get; init; }

    /// <summary>Also write the normalized report as machine-readable JSON.</summary>
    public bool WriteJsonReport { get; init; }

    /// <summary>Also write a case brief as PDF.</summary>
    public bool WritePdfReport { get; init; }

    /// <summary>
    /// Split the export by data type using each artifact's RelativePath
    /// instead of the flat Artifacts/&lt;Category&gt;/ layout.
    /// </summary>
    public bool PreserveFolderStructure { get; init; }

    /// <summary>Category filter. Empty = everything.</summary>
    public HashSet<ArtifactType> Categories { get; init; } = [];

    /// <summary>
    /// Resume an export into the same folder: artifacts already saved there
    /// are kept instead of re-copied.
    /// </summary>
    public bool SkipExisting { get; init; }

    /// <summary>The source folder to move the export from; null when nothing is moved.</summary>
    public string? MoveFromDirectory { get; init; }
}
