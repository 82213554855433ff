using CommunityToolkit.Mvvm.ComponentModel;

using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Extraction;
using GalteNia.Transfer;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// One date's worth of one artifact's rows, with a tri-state header checkbox that
/// selects or clears the whole group at once. The date grouping (and that checkbox) is what
/// makes a recovered backup readable — thousands of rows don't have to be opened one by one.
/// </summary>
public sealed partial class ArtifactDateGroup : ObservableObject
{
    /// <summary>Wired to the owning view model; performs the bulk selection change.</summary>
    internal Action<IReadOnlyList<ArtifactItem>, bool>? Toggle;

    /// <summary>The shared selection state of the group: on, off or partially selected.</summary>
    [ObservableProperty]
    private bool? _checkState = false;

    public ArtifactDateGroup(string title, IReadOnlyList<ArtifactItem> items)
    {
        Title = title;
        Items = items;

        // Counted once: the library runs to thousands of rows, and this runs for every group.
        var deleted = items.Count(static i => i.Model.WasDeleted);
        // The single-item text is a separate phrase so a translation can word it differently from
        // the plural.
        var count = items.Count == 1 ? Loc.T("1 item") : Loc.F("{0:N0} items", items.Count);
        Detail = deleted > 0 ? Loc.F("{0} · {1:N0} deleted", count, deleted) : count;

        // Rows may already be selected when the group is built, so the header starts from their
        // real state rather than the field's false.
        Refresh();
    }

    /// <summary>The group's date heading.</summary>
    public string Title { get; }

    /// <summary>How many rows it holds — "12 items", "3 deleted" — so it is visible at a glance.</summary>
    public string Detail { get; }

    /// <summary>The rows in this group.</summary>
    public IReadOnlyList<ArtifactItem> Items { get; }

    /// <summary>The tri-state header checkbox: checking it selects the whole group.</summary>
    public bool? IsChecked
    {
        get => CheckState;
        set
        {
            // A null coming back from the binding (the third click on a tri-state box) is ignored,
            // so the box never settles on the partial state by user action; only Refresh sets it.
            if (value is { } check)
            {
                // The setter never writes CheckState itself; the owner changes the rows and is
                // expected to call Refresh, which is what moves the checkbox.
                Toggle?.Invoke(Items, check);
            }
        }
    }

    /// <summary>Recounts the state from the rows, as the cards do when they recount theirs.</summary>
    public void Refresh()
    {
        var selected = Items.Count(static i => i.IsSelected);
        // Zero selected rows gives false and all rows gives true; anything in between gives null,
        // the indeterminate box. An empty group has 0 == Count, so it reads false rather than
        // true.
        CheckState = selected == 0 ? false : selected == Items.Count ? true : null;
    }

    /// <summary>
    /// IsChecked has no backing field of its own, so it only updates on screen when CheckState
    /// raises this extra notification.
    /// </summary>
    partial void OnCheckStateChanged(bool? value) => OnPropertyChanged(nameof(IsChecked));
}

/// <summary>A kind of recovered artifact with its count, for the Recovered page summary cards.</summary>
public sealed record RecoveredGroup(ArtifactType Type, int Count, int Deleted, IReadOnlyList<string> Thumbs)
{
    public string Label => ArtifactTypeToLabelConverter.Label(Type);
    public string CountText => Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>How many of them were deleted before the acquisition.</summary>
    public string DeletedText => Deleted > 0 ? Loc.F("{0:N0} deleted", Deleted) : "";
}

/// <summary>A finished copy found on disk, listed read-only on the Recovered page.</summary>
public sealed record ReadableCopy(string Name, string Detail, ArtifactType Type, string Path);

/// <summary>
/// A file-type tab at the top of the artifact list — All, Photos, Videos, Audio… — each with
/// its own count. It is a scope over the grid's sources, not an action: nothing changes until
/// one of its select buttons is pressed.
/// </summary>
public sealed partial class CategoryTab : ObservableObject
{
    /// <summary>Wired to the owning view model; performs the tab-scoped select/none.</summary>
    internal Action<CategoryTab, bool>? Toggle;

    /// <summary>The shared selection state of the tab's rows, for its header checkbox.</summary>
    [ObservableProperty]
    private bool? _checkState = false;

    /// <summary>The tab's count, stored so the display count can follow it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountText))]
    private int _count;

    /// <summary>The toggle's own checkbox: on selects every row the tab shows.</summary>
    public bool? IsChecked
    {
        get => CheckState;
        set
        {
            if (value is { } check)
            {
                // As with the date groups, a null from the checkbox does nothing, and the
                // displayed state changes only when the owner writes CheckState.
                Toggle?.Invoke(this, check);
            }
        }
    }

    /// <summary>The artifact type it matches, or <c>null</c> for All.</summary>
    public ArtifactType? Type { get; init; }

    public string Label => ArtifactTypeToLabelConverter.Label(Type);
    public string CountText => Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// This is the text a screen reader or automation peer falls back to, for example "Photos,
    /// 1,204".
    /// </summary>
    public override string ToString() => $"{Label}, {CountText}";

    partial void OnCheckStateChanged(bool? value) => OnPropertyChanged(nameof(IsChecked));
}

/// <summary>One drive offered as a recovery destination.</summary>
public sealed record DriveOption(
    string Root,
    string Label,
    long Free,
    long Total,
    string Format,
    System.IO.DriveType Kind = System.IO.DriveType.Fixed,
    bool HasRoom = true)
{
    /// <summary>
    /// Root "D:\" with an empty Label gives "D:", and Label "Backup" gives "Backup (D:)".
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Label) ? Root.TrimEnd('\\') : $"{Label} ({Root.TrimEnd('\\')})";

    /// <summary>The bare drive letter, e.g. "C:" — what the chip and the page path show.</summary>
    public string Letter => Root.TrimEnd('\\');

    /// <summary>The drive's own name — its label, else what kind of disk it is.</summary>
    public string Name => string.IsNullOrWhiteSpace(Label)
        ? Kind switch
        {
            System.IO.DriveType.Removable => Loc.Label("USB Drive"),
            System.IO.DriveType.Network => Loc.Label("Network Drive"),
            _ => Loc.Label("Local Disk"),
        }
        : Label;

    /// <summary>True for a removable drive — what the "External drive" hint is about.</summary>
    public bool IsExternal => Kind == System.IO.DriveType.Removable;

    /// <summary>What kind of disk it is, as the cards word it — internal, external, network.</summary>
    public string KindText => Kind switch
    {
        System.IO.DriveType.Removable => Loc.Label("External"),
        System.IO.DriveType.Network => Loc.Label("Network"),
        _ => Loc.Label("Internal"),
    };

    /// <summary>The share of the drive that is used, 0–1 — the fill of the space indicator.</summary>
    public double UsedFraction => Total > 0 ? System.Math.Clamp(1.0 - ((double)Free / Total), 0, 1) : 0;

    /// <summary>The short headline — "412.5 GB Free".</summary>
    public string FreeShort => Loc.F("{0} Free", BytesToTextConverter.Format(Free));

    /// <summary>The drive's whole size.</summary>
    public string TotalShort => BytesToTextConverter.Format(Total);

    public string FreeText => Loc.F(
        "{0} free of {1}",
        BytesToTextConverter.Format(Free),
        BytesToTextConverter.Format(Total));

    /// <summary>
    /// Unlike UsedFraction this is not clamped: Free 120 GB of Total 100 GB gives -20, and Free 25
    /// of 100 gives 75.
    /// </summary>
    public double UsedPercent => Total > 0 ? (1.0 - ((double)Free / Total)) * 100 : 0;
    public override string ToString() => $"{Title}, {FreeText}";
}

/// <summary>
/// One row of the library's Tile board: the cards of that row packed side by side.
/// </summary>
public sealed record ArtifactTileRow(IReadOnlyList<ArtifactItem> Items);
