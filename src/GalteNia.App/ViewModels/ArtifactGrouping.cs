using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;

namespace GalteNia.App.ViewModels;

/// <summary>
/// One gallery row: an immutable slice of the result list's items.
/// </summary>
public sealed record ArtifactRow(IReadOnlyList<ArtifactItem> Items);

/// <summary>
/// A month section header row with its select-everything checkbox. CheckState
/// is three-valued: true (every item selected), false (none), null (some) —
/// the classic select-all header state, recomputed by the owning view-model
/// whenever any item's selection flips.
/// </summary>
public sealed partial class ArtifactDateGroup : ObservableObject
{
    /// <summary>
    /// Applies an explicit intent to the group's items (the view-model closes
    /// over the program's selection rule). A header click always sets the
    /// whole group to one state.
    /// </summary>
    internal Action<IReadOnlyList<ArtifactItem>, bool>? Toggle;

    public ArtifactDateGroup(string title, IReadOnlyList<ArtifactItem> items)
    {
        Title = title;
        Items = items;
        // Count the section's deleted rows so the header can show them.
        var deleted = items.Count(i => i.Model.WasDeleted);
        // Exactly one item takes the singular text; zero uses the plural form.
        var count = items.Count == 1 ? Loc.T("1 item") : Loc.F("{0:N0} items", items.Count);
        Detail = deleted > 0 ? Loc.F("{0} · {1:N0} deleted", count, deleted) : count;
        // The backing field starts false, so this sets the real starting state from the items'
        // current selection.
        Refresh();
    }

    public string Title { get; }
    public string Detail { get; }
    public IReadOnlyList<ArtifactItem> Items { get; }

    public bool? IsChecked
    {
        get => CheckState;
        set
        {
            // A null from the checkbox's third state is ignored, and no state is set here: the
            // owner applies Toggle and then calls Refresh.
            if (value is { } check)
                // The click's intent, explicitly: a partly selected group
                // becomes fully selected, otherwise the clicked value applies.
                Toggle?.Invoke(Items, CheckState is null || check);
        }
    }

    /// <summary>Recomputes the tri-state from the items' live selection.</summary>
    public void Refresh()
    {
        var selected = Items.Count(i => i.IsSelected);
        // An empty group reads false; a group with 3 of 5 items selected reads null.
        CheckState = selected == 0 ? false
            : selected == Items.Count ? true : null;
    }

    [ObservableProperty] private bool? _checkState = false;

    partial void OnCheckStateChanged(bool? value) => OnPropertyChanged(nameof(IsChecked));
}
