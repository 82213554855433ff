using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// One choice on the pick-categories page.
///
/// A choice can be offered and still carry a note, when its support is
/// limited. A choice the scan left out stays visible and greyed, so nothing
/// is hidden from the person: it shows as "Not in raw scan". One that cannot
/// be read at all reads "Not available" instead.
/// </summary>
public sealed partial class CategoryOption : ObservableObject
{
    /// <summary>What this row asks for.</summary>
    public required ArtifactType Type { get; init; }

    /// <summary>Its short plain-English title, e.g. "Recently deleted".</summary>
    public string Title => ArtifactTypeToLabelConverter.Label(Type);

    /// <summary>The plain-English line under the title.</summary>
    public required string Description { get; init; }

    /// <summary>
    /// What the scan said about observing this kind — and why that matters
    /// for what the recovery can return.
    /// </summary>
    public required CategorySupport Support { get; init; }

    /// <summary>
    /// Ticked means the recovery gathers this choice.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = true;

    /// <summary>
    /// A greyed, unticked row — the scan left this choice out. It stays in
    /// the list so nobody is left wondering what goes unrecovered, and the
    /// chip says plainly why.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTick), nameof(Chip), nameof(HasChip))]
    private bool _isOffered = true;

    /// <summary>A greyed row cannot be ticked — there is nothing to get.</summary>
    public bool CanTick => IsOffered && !Support.IsUnavailable;

    /// <summary>
    /// The chip on the right: "Not In Raw Scan" for a choice the scan left
    /// out, "Not Available" for one that cannot be read, otherwise the
    /// support tag when the support is limited. null when there is nothing
    /// to say.
    /// </summary>
    public string? Chip =>
        !IsOffered  ? Loc.Label("Not In Raw Scan")
      : Support.IsUnavailable ? Loc.Label("Not Available")
      : Support.IsLimited ? Support.Tag
      : null;

    /// <summary>
    /// Follows the chip, which is raised only when IsOffered changes; a change elsewhere in Support
    /// does not refresh the chip or this flag.
    /// </summary>
    public bool HasChip => Chip is not null;
}
