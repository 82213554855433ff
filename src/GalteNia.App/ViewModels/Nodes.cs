using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>A node in the folder tree: a section, a category node per
/// ArtifactType, or a folder beneath one.
///
/// Counts and sizes a node carries are updated as each item is added.</summary>
public sealed partial class FolderNode : ObservableObject
{
    /// <summary>Fires a check/uncheck for this node's whole subtree.</summary>
    internal Action<FolderNode, bool>? Toggle;

    /// <summary>The check box the tree binds to. Setting it checks or unchecks
    /// the subtree; a partially checked node is checked.</summary>
    public bool? IsChecked
    {
        // A null state reaches the tree as the indeterminate mark.
        get => CheckState;
        set
        {
            // A null assignment, as from a three-state box cycling, is ignored. A partial node
            // always becomes checked. The state itself changes only through Toggle, so with no
            // Toggle set nothing happens.
            if (value is { } b)
                Toggle?.Invoke(this, CheckState is null || b);
        }
    }

    /// <summary>True for the top-level group headers.</summary>
    public bool IsSection { get; init; }

    /// <summary>Whether this node stands for an app's part; such rows carry a
    /// badge as categories do.</summary>
    public bool IsAppPart { get; init; }

    public required string Name { get; init; }
    public required string Key { get; init; }

    /// <summary>Segoe MDL2 glyph drawn at the start of a row, so a reader
    /// scans the sidebar by shape rather than by reading every name.</summary>
    public string Glyph { get; init; } = "\uE8B7"; // Folder

    /// <summary>The artifact type this node counts, or null for structural nodes
    /// (the section rows and folder nodes below a category).</summary>
    public ArtifactType? Category { get; init; }

    /// <summary>True for the node that represents a whole category, as opposed
    /// to a folder discovered beneath it.</summary>
    public bool IsCategory { get; init; }

    /// <summary>Whether the row carries a badge: categories and app parts do.</summary>
    public bool HasBadge => IsCategory || IsAppPart;

    public ObservableCollection<FolderNode> Children { get; } = [];

    // IsExpanded/IsCurrent/CheckState come from the [ObservableProperty] generator.
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isCurrent;

    /// <summary>Tri-state check dot: true = every artifact underneath is kept,
    /// false = none, null = partially. Settable, because setting it is what
    /// checking the node does.</summary>
    [ObservableProperty] private bool? _checkState = false;

    /// <summary>
    /// IsChecked wraps CheckState, so it must be announced too, or the tree's check box keeps
    /// showing the old state.
    /// </summary>
    partial void OnCheckStateChanged(bool? value) => OnPropertyChanged(nameof(IsChecked));

    /// <summary>How many items this node holds.</summary>
    public int Count { get; set; }
    /// <summary>Bytes on the device, summing only items that are files —
    /// SMS and call-log rows carry none.</summary>
    public long Bytes { get; set; }
    /// <summary>How many items reported no size.</summary>
    public int UnknownSize { get; set; }
    /// <summary>How many items were deleted on the device.</summary>
    public int Deleted { get; set; }

    /// <summary>Count and size laid end to end as the node's label, followed by
    /// the deleted count when there is any.</summary>
    public string CountText
    {
        get
        {
            // With Bytes at zero the size is left out, e.g. "1,234" rather than "1,234 · " plus
            // the formatted size.
            string measured = Bytes > 0 ? $"{Count:N0} · {BytesToTextConverter.Format(Bytes)}" : $"{Count:N0}";
            // E.g. Count 1234 with Deleted 3 adds " · 3 deleted" in the current language.
            return Deleted > 0 ? measured + " · " + Loc.F("{0} deleted", Deleted.ToString("N0", CultureInfo.CurrentCulture)) : measured;
        }
    }

    /// <summary>Counts one more item underneath this node.</summary>
    internal void Add(ArtifactItem item)
    {
        // Only this node's totals change; nothing here walks up to parents.
        Count++;
        // Every non-file item counts as unknown size, SMS and call rows included. A file's size is
        // added even when it is zero.
        if (item.IsFile) Bytes += item.SizeBytes; else UnknownSize++;
        if (item.Model.WasDeleted) Deleted++;
    }
}

public sealed partial class DeviceChip : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public string? Device { get; init; }   // UDID, or null for "All"
    public required string Name { get; init; }
    public int Count { get; init; }
}
