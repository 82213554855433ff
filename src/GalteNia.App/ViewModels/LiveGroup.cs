using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// One group on the Live result page's left card. Each accumulates its own
/// count as the live stream lands; "Not Picked" means the person's
/// selection never asked for that group (page-live-result.jsx).
/// </summary>
public sealed partial class LiveGroup : ObservableObject
{
    /// <summary>The ArtifactType whose rows feed this group.</summary>
    public required ArtifactType Type { get; init; }

    /// <summary>
    /// Derived from Type on each read, not stored, so it always matches the label converter.
    /// </summary>
    public string Label => ArtifactTypeToLabelConverter.Label(Type);

    /// <summary>Whether the person's selection asked for this group.</summary>
    public bool IsPicked { get; init; }

    /// <summary>
    /// How many rows of this group have landed so far. Notifies the count
    /// text too, so the binding never has to refresh with its own pass.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountText), nameof(HasCount))]
    private int _count;

    /// <summary>
    /// An unpicked group never shows a count, even if rows for its type land and push Count above
    /// zero.
    /// </summary>
    public bool HasCount => IsPicked && Count > 0;

    /// <summary>
    /// Grouped digits in the current culture, e.g. 12345 reads "12,345" in en-US.
    /// </summary>
    public string CountText =>
        Count.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Fixed on picked state alone; it does not change as the count rises.
    /// </summary>
    public string StatusText =>
        IsPicked ? Loc.Label("Waiting") : Loc.Label("Not Picked");
}
