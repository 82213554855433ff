/*
 * Holds one saved report's metadata and a map from format name to produced file, and derives the
 * display strings a list row binds to. Missing counts show a dash, dates and numbers follow the
 * current culture, and the file opened from the row prefers HTML, then PDF.
 */
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Extraction;


namespace GalteNia.App.ViewModels;

/// <summary>One saved report plus the files it produced.</summary>
public sealed class ReportRow
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public required string Folder { get; init; }
    public required DateTime Created { get; init; }
    /// <summary>
    /// Keyed by format name such as "PDF", "HTML" or "JSON"; it needs at least one entry when
    /// MainFile is read, because First() throws on an empty sequence.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Files { get; init; }
    public string? DeviceId { get; init; }
    public ScanMode? Mode { get; init; }
    public int? Items { get; init; }
    public int? Deleted { get; init; }

    /// <summary>The report's entries, grouped by category.</summary>
    public IReadOnlyList<ReportCategory> Groups { get; init; } = Array.Empty<ReportCategory>();

    /// <summary>Available formats, PDF first.</summary>
    public IReadOnlyList<string> Formats =>
        Files.Keys.OrderBy(f => f switch { "PDF" => 0, "HTML" => 1, _ => 2 }).ToList();

    /// <summary>
    /// Uses the ranked order from Formats, e.g. keys JSON, HTML, PDF give "PDF · HTML · JSON"; the
    /// ordering is stable, so other formats keep dictionary order after these.
    /// </summary>
    public string FormatsText => string.Join(" · ", Formats);

    public bool HasPdf  => Files.ContainsKey("PDF");
    public bool HasHtml => Files.ContainsKey("HTML");
    public bool HasJson => Files.ContainsKey("JSON");

    /// <summary>
    /// A null count shows "—", while 12345 shows with the culture's group separator, e.g. "12,345"
    /// under en-US.
    /// </summary>
    public string ItemsText => Items?.ToString("N0", CultureInfo.CurrentCulture) ?? "—";
    public string DeletedText => Deleted?.ToString("N0", CultureInfo.CurrentCulture) ?? "—";
    public string CreatedText => Created.ToString("d MMM yyyy", CultureInfo.CurrentCulture);
    public string CreatedTime => Created.ToString("t", CultureInfo.CurrentCulture);

    /// <summary>
    /// Without a scan mode, the row falls back to the generic label looked up for "Report".
    /// </summary>
    public string ScanText => Mode is { } m ? ScanViewModel.ModeName(m) : Loc.Label("Report");

    public bool HasGroups => Groups.Count > 0;

    /// <summary>The file to open from the row — HTML when there is one, else PDF / first.</summary>
    public string MainFile =>
        Files.TryGetValue("HTML", out var html) ? html
        : Files.TryGetValue("PDF", out var pdf) ? pdf
        : Files.Values.First();
}
