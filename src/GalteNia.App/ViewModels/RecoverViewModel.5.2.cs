/*
 * Computes a tri-state from ticked and total counts, tests whether a path lies under a prefix, and
 * holds a directory path that is created on first access. A non-generic comparer orders artifact
 * items by the chosen sort option, with Index breaking ties.
 */
using System.Collections;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.Core;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.App.ViewModels;

public sealed partial class RecoverViewModel : ObservableObject
{
    private static readonly TimeSpan PreviewSettle = TimeSpan.FromMilliseconds(250);

    // ---- previews ----------------------------------------------------------

    private static readonly Lazy<string> PreviewFolder =
        new(() => SecureTemp.NewDirectory("preview-"));

    // None, some or all of the boxes ticked: false, indeterminate (null), or true.
    internal static bool? CheckState(System.ValueTuple<int, int> v) { if (v.Item1 != 0) { if (v.Item1 != v.Item2) { return null; } return true; } return false; }

    /// <summary>
    /// The path is made absolute before a case-insensitive prefix match, and a null path gives
    /// false.
    /// </summary>
    private static bool IsUnder(string? path, string prefix) { return path != null && System.IO.Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase); }

    // ---- helpers -----------------------------------------------------------

    private sealed class ItemComparer : IComparer
    {
        private SortOption sortBy;
        public ItemComparer(SortOption by) { sortBy = by; }
        public int Compare(object? x, object? y)
        {
            // If either side is not an ArtifactItem, including null, the pair counts as equal.
            if (x is not ArtifactItem a || y is not ArtifactItem b) return 0;
            // Missing timestamps sort last under both Newest and Oldest. Newest swaps the
            // operands, so MinValue falls to the end, and Oldest uses MaxValue for the same
            // effect.
            var r = sortBy switch
            {
                SortOption.Newest => (b.Timestamp ?? DateTimeOffset.MinValue).CompareTo(a.Timestamp ?? DateTimeOffset.MinValue),
                SortOption.Oldest => (a.Timestamp ?? DateTimeOffset.MaxValue).CompareTo(b.Timestamp ?? DateTimeOffset.MaxValue),
                SortOption.Name => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase),
                SortOption.Largest => b.SizeBytes.CompareTo(a.SizeBytes),
                SortOption.Smallest => a.SizeBytes.CompareTo(b.SizeBytes),
                SortOption.BestQuality => a.Quality.CompareTo(b.Quality),
                _ => 0,
            };
            // Equal keys fall back to Index, so two items of the same size keep a fixed order.
            return r != 0 ? r : a.Index.CompareTo(b.Index);
        }
    }
}
