using System.Collections;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Engine;
using GalteNia.Extraction;
using GalteNia.Licensing;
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
