using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// One category's finding on the left card of the live-extraction page —
/// name, count, size, whether it is selected, and its progress figures.
/// </summary>
public sealed partial class CategoryCount : ObservableObject
{
    /// <summary>
    /// Init-only, so a row keeps its category for life; the label and texts all key off it.
    /// </summary>
    public required ArtifactType Type { get; init; }

    public string Label => ArtifactTypeToLabelConverter.Label(Type);

    /// <summary>
    /// Setting the count also raises CountText, so the bound number refreshes with no extra pass.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountText))]
    private int _count;

    /// <summary>
    /// Setting the bytes also raises SizeText; the size is held as long so large totals do not
    /// overflow.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SizeText))]
    private long _bytes;

    /// <summary>
    /// Notifies only itself; no derived text here depends on it.
    /// </summary>
    [ObservableProperty]
    private int _reconstructed;

    [ObservableProperty]
    private bool _isSelected = true;

    /// <summary>This category's share — on the left card.</summary>
    [ObservableProperty]
    private double _share;

    /// <summary>Rows of this category done so far — on the left card.</summary>
    [ObservableProperty]
    private int _done;

    /// <summary>
    /// Grouped digits in the current culture, e.g. 1234 reads "1,234".
    /// </summary>
    public string CountText =>
        Count.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Formatted by BytesToTextConverter each time it is read, not cached.
    /// </summary>
    public string SizeText => BytesToTextConverter.Format(Bytes);
}
