using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.Core;
using GalteNia.Data;
using GalteNia.Devices;
using GalteNia.Engine;

namespace GalteNia.App.ViewModels;

/// <summary>
/// The results page's observable state: the sort, the layout, the preview, and the search
/// and filter state. The fields are the source generator's input, so this part holds them and the
/// <c>On...Changed</c> hooks that keep the view, the layout, and the destination in step; the generator
/// derives the public property from each.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    partial void OnSelectedTabChanged(CategoryTab? value)
    {
        // The flag marks this as a restore, so OnLayoutChanged rebuilds the grid without recording
        // the automatic choice as the user's pick for this category.
        _restoringLayout = true;
        // A remembered layout is reused only if the new category still allows it. Otherwise files
        // and locations open as Tiles and every other category as Grid. With no tab
        // selected, the key falls back to (ArtifactType)(-1), the same key OnLayoutChanged writes
        // to.
        Layout = _layoutByCategory.TryGetValue(value?.Type ?? (ArtifactType)(-1), out var remembered) && Allowed(remembered, value?.Type)
            ? remembered : value?.Type is ArtifactType.Document or ArtifactType.Location ? ResultsLayout.Tiles : ResultsLayout.Grid;
        // The flag must be cleared before returning, or every later user change of layout would go
        // unremembered.
        _restoringLayout = false;
        OnPropertyChanged(nameof(IsRecordCategory));
        OnPropertyChanged(nameof(CanThumbnails));
        OnPropertyChanged(nameof(CanConversation));
        // MarkCurrent runs after the layout is settled and before the view refresh, so the
        // refreshed view reflects the new tab.
        MarkCurrent();
        OnPropertyChanged(nameof(KindsTitle));
        RefreshView();
    }

    /// <summary>Shows the chosen phone: its chip lights, the tabs and tree are rebuilt for it, and
    /// the view starts again from "All items".</summary>
    partial void OnDeviceFilterChanged(string? value)
    {
        foreach (var chip in DeviceChips) chip.IsSelected = chip.Device == value;
        RebuildCategoriesAndTree();
        // The old folder and tab belong to the replaced tree and tabs; SelectNode refreshes the view.
        SelectNode(FolderRoots.FirstOrDefault());
        OnPropertyChanged(nameof(ViewingDeviceText));
        OnPropertyChanged(nameof(ResultDeviceName));
        OnPropertyChanged(nameof(ResultsHeading));
    }

    partial void OnStateFilterChanged(StateFilter value) => RefreshView();

    partial void OnSearchTextChanged(string value) => RefreshView();

    /// <summary>Remembers the layout a category was last shown in, so returning to it keeps it.</summary>
    partial void OnLayoutChanged(ResultsLayout value)
    {
        // Only layouts the user picks are stored, keyed by the current category.
        if (!_restoringLayout)
        {
            _layoutByCategory[SelectedTab?.Type ?? (ArtifactType)(-1)] = value;
        }
        RebuildGrid();
    }

    partial void OnGridColumnsChanged(int value) => RebuildGrid();

    partial void OnSelectedChanged(ArtifactItem? oldValue, ArtifactItem? newValue)
    {
        // Exactly one item carries IsPreviewed: the old selection loses the mark before the new
        // one gains it.
        if (oldValue is not null)
        {
            oldValue.IsPreviewed = false;
        }
        if (newValue is not null)
        {
            newValue.IsPreviewed = true;
        }
        // The preview is reloaded for every selection change, including a change to null.
        ShowPreviewAsync(newValue, false);
    }

    partial void OnPreviewTabChanged(int value)
    {
        // Tab index 2 loads its bytes lazily, and only while an item is selected. The load uses
        // the current preview's token, so it is cancelled along with that preview.
        if (value == 2 && Selected is { } item)
        {
            // With no preview token yet, the load runs without cancellation.
            LoadHexAsync(item, _previewCts?.Token ?? CancellationToken.None);
        }
    }

    /// <summary>Recalculates the free space whenever the destination changes.</summary>
    partial void OnDestinationPathChanged(string value) => CheckSpace();

    /// <summary>Moves the destination to the chosen volume, unless the picked folder already lives there.</summary>
    partial void OnDestinationDriveChanged(DriveOption? value)
    {
        // A destination already on the chosen volume is kept as it is, so picking that volume
        // again leaves a hand-picked folder in place.
        if (value is null || SafeRoot(DestinationPath)?.Equals(value.Root, StringComparison.OrdinalIgnoreCase) == true)
        {
            return;
        }
        // The configured output folder is preferred when it sits on the chosen volume; otherwise a
        // stamped folder under that volume's root is used.
        var onChip = Path.Combine(_settings.OutputDirectory, "Recovered", StampedFolder());
        DestinationPath = SafeRoot(onChip)?.Equals(value.Root, StringComparison.OrdinalIgnoreCase) == true
            ? onChip : Path.Combine(value.Root, "GalteNia", StampedFolder());
    }

    /// <summary>Re-asks whether the last recovery can be resumed whenever the outcome changes.</summary>
    partial void OnOutcomeChanged(RecoverOutcome value)
    {
        // A new outcome can change whether resume is possible, so the command's enabled state is
        // queried again.
        ResumeRecoveryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Refilters the view for the chosen folder.</summary>
    partial void OnSelectedFolderChanged(FolderNode? value) => RefreshView();

    partial void OnSortChanged(SortOption value)
    {
        ((ListCollectionView)ItemsView).CustomSort = value == SortOption.ScanOrder ? null : new ItemComparer(value);
        RefreshView();
        // The grid is rebuilt after the refresh so its rows follow the new order.
        RebuildGrid();
    }

    partial void OnHideDuplicatesChanged(bool value) => RefreshView();

    partial void OnTileColumnsChanged(int value)
    {
        // The tile column count only shapes the Tiles layout, so other layouts skip the rebuild.
        if (Layout == ResultsLayout.Tiles)
        {
            RebuildGrid();
        }
    }

    partial void OnSelectedConversationChanged(ConversationThread? value)
    {
        // The bubbles are cleared first, so a null or changed conversation never leaves the
        // previous thread's messages showing.
        ConversationBubbles.Clear();
        if (value is null)
        {
            return;
        }
        // One bubble is added per item, in the thread's item order.
        foreach (var item in value.Items)
        {
            ConversationBubbles.Add(new ConversationBubble(item));
        }
    }
}
