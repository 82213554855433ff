using System.Collections;
using GalteNia.App.Infrastructure;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Engine;
using GalteNia.Engine.Libraries;
using GalteNia.Extraction;
using GalteNia.Licensing;
using GalteNia.Recovery;
using GalteNia.Transcode;
using GalteNia.Transfer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalteNia.App.ViewModels;

/// <summary>Drives the Recover screen: preview paging, sorting and copying the selection.</summary>
public sealed partial class RecoverViewModel : ObservableObject, IPageBack
{
    private static readonly TimeSpan PreviewSettle = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Each folder is created on first use, only once per process, and is shared by every instance.
    /// </summary>
    private static readonly Lazy<string> PreviewFolder = new(() => SecureTemp.NewDirectory("preview-"));
    private static readonly Lazy<string> ThumbFolder = new(() => SecureTemp.NewDirectory("tiles-"));

    /// <summary>Comparer that orders items by the chosen field, falling back to
    /// the scan order so the ordering is total and never jumps on refresh.</summary>
    private sealed class ItemComparer(SortOption by) : IComparer
    {
        public int Compare(object? x, object? y)
        {
            // Anything that is not an ArtifactItem compares as equal and is not reordered.
            if (x is not ArtifactItem a || y is not ArtifactItem b) return 0;
            int primary = by switch
            {
                SortOption.Newest => (b.Timestamp ?? DateTimeOffset.MinValue)
                    .CompareTo(a.Timestamp ?? DateTimeOffset.MinValue),
                SortOption.Oldest => (a.Timestamp ?? DateTimeOffset.MaxValue)
                    .CompareTo(b.Timestamp ?? DateTimeOffset.MaxValue),
                SortOption.Name => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase),
                SortOption.Largest => b.SizeBytes.CompareTo(a.SizeBytes),
                SortOption.Smallest => a.SizeBytes.CompareTo(b.SizeBytes),
                SortOption.BestQuality => a.Quality.CompareTo(b.Quality),
                _ => 0,
            };
            // Equal primary keys fall back to scan order, so the ordering is total and items with
            // equal keys never swap between refreshes.
            return primary != 0 ? primary : a.Index.CompareTo(b.Index);
        }
    }

    /// <summary>Folds a (selected, total) count into a three-state check:
    /// false for none, true for all, null for some.</summary>
    internal static bool? SelectionState((int Selected, int Total) counts)
    {
        // Zero selected returns false even when Total is zero. For example, (3, 10) gives null and
        // (10, 10) gives true.
        if (counts.Selected == 0) return false;
        return counts.Selected == counts.Total ? true : null;
    }

    /// <summary>Whether the path lies under the scope's folder.</summary>
    private static bool InFolder(string? path, ref FolderScope s)
        => path is not null && Path.GetFullPath(path).StartsWith(s.prefix, StringComparison.OrdinalIgnoreCase);

    private struct FolderScope
    {
        public string prefix;
    }
}

/// <summary>One produced report as the screen shows it.</summary>
public sealed record ReportFile(string Path, string Format, DateTime Created)
{
    public string Name => System.IO.Path.GetFileName(Path);
    public string When => Created.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>One bar of a report's category chart.</summary>
public sealed record ReportCategory(string Label, int Count, double Fraction)
{
    public string CountText => Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// The 3 floor keeps even a zero-count bar visible. A Fraction of 0.5 gives 28, 1.0 gives the
    /// full 56, and 0.02 gives 1.12, which is raised to 3.
    /// </summary>
    public double BarHeight => Math.Max(3, Fraction * 56.0);
}

/// <summary>One produced report — a recovery, a backup or both at once.</summary>
public sealed class ReportRow
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public required string Folder { get; init; }
    public required DateTime Created { get; init; }
    public required IReadOnlyDictionary<string, string> Files { get; init; }
    public string? DeviceId { get; init; }
    public ScanMode? Mode { get; init; }
    public int? Items { get; init; }
    public int? Deleted { get; init; }

    public IReadOnlyList<ReportCategory> Groups { get; init; } = [];

    /// <summary>
    /// PDF comes first, then HTML, then the other formats in dictionary order, since OrderBy is
    /// stable.
    /// </summary>
    public IReadOnlyList<string> Formats { get => [.. Files.Keys.OrderBy(f => f switch { "PDF" => 0, "HTML" => 1, _ => 2 })]; }
    public string FormatsText => string.Join(" · ", Formats);
    public bool HasPdf => Files.ContainsKey("PDF");
    public bool HasHtml => Files.ContainsKey("HTML");
    public bool HasJson => Files.ContainsKey("JSON");
    /// <summary>
    /// A missing count shows as a dash instead of zero.
    /// </summary>
    public string ItemsText => Items?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
    public string DeletedText => Deleted?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
    public string CreatedText => Created.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
    public string CreatedTime => Created.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
    public string ScanText => Mode is { } m ? ScanViewModel.ModeName(m) : Loc.Label("Report");
    /// <summary>Whether the report breaks down by category.</summary>
    public bool HasGroups => Groups.Count > 0;
    /// <summary>
    /// HTML is preferred, then PDF, then any file. An empty Files makes First throw, so a row needs
    /// at least one file.
    /// </summary>
    public string MainFile => Files.TryGetValue("HTML", out var h) ? h : Files.TryGetValue("PDF", out var p) ? p : Files.Values.First();
}
