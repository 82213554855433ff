using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.Core.Devices;

namespace GalteNia.App.ViewModels;

/// <summary>One tree node in Live-Files mode; directories lazily load their children on first expand.</summary>
public sealed partial class FsNode : ObservableObject
{
    private readonly LiveTreeViewModel _owner;
    /// <summary>
    /// One shared model marks every placeholder, so IsCheckable can tell it apart by reference
    /// alone.
    /// </summary>
    private static readonly FileSystemNode PlaceholderModel = new() { Name = "…", FullPath = "", IsDirectory = false };
    private bool _syncing;

    public FsNode(FileSystemNode model, LiveTreeViewModel owner)
    {
        Model = model;
        _owner = owner;
        if (model.IsDirectory)
        {
            // The dummy child makes the tree show an expander before the real contents are listed.
            Children.Add(new FsNode(PlaceholderModel, owner));
        }
    }

    public FileSystemNode Model { get; }

    public ObservableCollection<FsNode> Children { get; } = new();

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool? _isChecked = false; // false = unchecked, true = checked, null = indeterminate (children partially checked)

    public bool IsCheckable => !ReferenceEquals(Model, PlaceholderModel);

    public string Name => Model.Name;

    public bool IsDirectory => Model.IsDirectory;

    public bool IsReadable => Model.IsReadable;
    public string SizeText => !IsCheckable ? string.Empty : Model.IsDirectory ? _owner.FolderText(Model.FullPath) : BytesToTextConverter.Format(Model.SizeBytes);

    public string ModifiedText => Model.ModifiedUtc?.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>Set by the parent: cascades an authoritative True/False down into every checkable descendant.</summary>
    private void SetFromParent(bool value)
    {
        // _syncing stops OnIsCheckedChanged from cascading again or notifying the owner for a
        // value set by code.
        _syncing = true;
        IsChecked = value;
        _syncing = false;
        foreach (var child in Children.Where(c => c.IsCheckable))
        {
            child.SetFromParent(value);
        }
    }

    /// <summary>Folder tristate: all checkable children checked → checked; all unchecked → unchecked; otherwise indeterminate. Then walks up the ancestors.</summary>
    private void RecomputeFromChildren()
    {
        var checkable = Children.Where(c => c.IsCheckable).ToList();
        bool? v;
        if (checkable.Count == 0)
        {
            // A folder with no checkable children keeps its own state instead of dropping back to
            // unchecked.
            v = IsChecked; // no loaded kids - keep whatever the parent's cascade set
        }
        else if (checkable.All(c => c.IsChecked == true))
        {
            v = true;
        }
        else if (checkable.All(c => c.IsChecked == false))
        {
            v = false;
        }
        else
        {
            v = null;
        }

        _syncing = true;
        IsChecked = v;
        _syncing = false;
        // Each ancestor recomputes in turn, so one leaf change can flip every folder up to the
        // root.
        Parent?.RecomputeFromChildren();
    }

    async partial void OnIsExpandedChanged(bool value)
    {
        if (value && !Model.ChildrenLoaded)
        {
            await LoadChildrenAsync();
        }
    }

    /// <summary>User toggled this node - set and cascade only a concrete True/False (ignore a transient null from the checkbox's three-state handling).</summary>
    partial void OnIsCheckedChanged(bool? value)
    {
        if (_syncing)
        {
            return;
        }

        // A null coming from the checkbox is not cascaded, but the parents are still recomputed.
        if (value is bool b)
        {
            foreach (var child in Children.Where(c => c.IsCheckable))
            {
                child.SetFromParent(b);
            }
        }

        Parent?.RecomputeFromChildren();
        _owner.OnChecksChanged();
    }

    public FsNode? Parent { get; private init; }

    public async Task LoadChildrenAsync()
    {
        // Marked loaded before the await so a second expand during the listing does not start
        // another load.
        Model.ChildrenLoaded = true;
        var list = await _owner.ListAsync(Model.FullPath);
        // Clear removes the placeholder; new children inherit checked only when this folder is
        // fully checked.
        Children.Clear();
        foreach (var child in list.OrderByDescending(c => c.IsDirectory).ThenBy(c => c.Name, System.StringComparer.OrdinalIgnoreCase))
        {
            // Children are built from the listing without raising the change handler, so the
            // parent state is left as it is.
            Children.Add(new FsNode(child, _owner) { Parent = this, IsChecked = IsChecked == true });
        }
    }

    /// <summary>Refresh this directory size and its loaded descendants without rebuilding expanded child nodes.</summary>
    internal void RefreshSizes()
    {
        if (IsDirectory)
        {
            OnPropertyChanged(nameof(SizeText));
        }

        // Only directory children are visited, since file sizes do not depend on the listing.
        foreach (var child in Children)
        {
            if (child.IsDirectory)
            {
                child.RefreshSizes();
            }
        }
    }
}
