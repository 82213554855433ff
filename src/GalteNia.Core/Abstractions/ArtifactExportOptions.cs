
namespace GalteNia.Core.Abstractions;

/// <summary>
/// Init-only, so a set of options is fixed once built. Manifest, HTML report, readable copies,
/// spreadsheet, detailed report and attachments default on. Every other flag defaults off, and
/// MoveFromDirectory defaults to null.
/// </summary>
public sealed class ArtifactExportOptions
{
    /// <summary>
    /// Restrict the export to these categories. Empty means everything.
    /// Asking for one category must yield only that category.
    /// </summary>
    public HashSet<ArtifactType> Categories { get; init; } = [];
    public bool DeletedOnly { get; init; }
    public bool WriteJsonReport { get; init; }
    public bool WritePdfReport { get; init; }

    /// <summary>
    /// Mirror the exported tree's own folder layout into the output, instead of the
    /// chat/collection layout. Off by default.
    /// </summary>
    public bool PreserveFolderStructure { get; init; }

    // WhatsApp-specific content controls
    public bool WriteRecordPdfs { get; init; }
    /// <summary>
    /// Unlike the other WhatsApp controls this one defaults on, so attachments are exported unless
    /// turned off.
    /// </summary>
    public bool IncludeAttachments { get; init; } = true;
    public bool SkipExisting { get; init; }

    public string? MoveFromDirectory { get; init; }

    /// <summary>Write a single JSON manifest of everything exported.</summary>
    public bool WriteManifest { get; init; } = true;
    /// <summary>Write the human-readable index/report (every category).</summary>
    public bool WriteHtmlReport { get; init; } = true;
    /// <summary>Write human-readable copies (CSV/TXT/text-PDF).</summary>
    public bool WriteReadableCopies { get; init; } = true;
    /// <summary>Write a spreadsheet (.xlsx) copy of the recovered data for Excel/Sheets, alongside the CSV.</summary>
    public bool WriteSpreadsheet { get; init; } = true;
    /// <summary>Include the deep per-record detail in the exported disk formats. On by default; off gives
    /// the lean user-facing archive.</summary>
    public bool DetailedReport { get; init; } = true;
}
