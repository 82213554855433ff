using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;
using GalteNia.Core.Devices;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// One node in the live file-system tree: it describes where the file
/// lived on the damaged device and whether we could read it. The
/// directories list lazily (only on expand) — a corrupted filesystem is
/// exactly the kind of thing where eagerly enumerating the whole drive
/// would hang the UI.
/// </summary>
public sealed partial class FsNode : ObservableObject
{
    /// <summary>
    /// One shared instance: IsCheckable tells the placeholder apart by reference, so every
    /// placeholder must be this object.
    /// </summary>
    private static readonly FileSystemNode PlaceholderModel =
        new FileSystemNode { Name = "…", FullPath = "", IsDirectory = false };

    private readonly LiveTreeViewModel _owner;
    private bool _syncing;

    public FsNode(FileSystemNode model, LiveTreeViewModel owner, int depth = 0)
    {
        Model = model;
        _owner = owner;
        Depth = depth;
        // A negative depth marks the orphans row, which gets no placeholder and so no expand
        // arrow.
        if (model.IsDirectory && depth >= 0)
            Children.Add(new FsNode(PlaceholderModel, owner, depth + 1)); // expand arrow
    }

    public FileSystemNode Model { get; }

    /// <summary>
    /// Indent by <c>20 units per depth</c>. The orphans row uses a negative depth (−1), so the raw expression
    /// would put it at 20·−1 = −20; the indent is clamped to 0.
    /// </summary>
    public int Depth { get; }
    public double Indent => Math.Max(0, Depth) * 20;
    public FsNode? Parent { get; private init; }

    /// The expand placeholder has no real path, so its checkbox
    /// stays hidden; everything else checks.
    public bool IsCheckable => !ReferenceEquals(Model, PlaceholderModel);

    public ObservableCollection<FsNode> Children { get; } = new();

    public string Name => Model.Name;
    public override string ToString() => Model.Name;
    public bool IsDirectory => Model.IsDirectory;
    public bool IsReadable => Model.IsReadable;

    public string SizeText => IsCheckable ? (Model.IsDirectory ? _owner.FolderText(Model.FullPath) : BytesToTextConverter.Format(Model.SizeBytes)) : "";

    /// <summary>
    /// Bytes under this node, for sorting — the logical size for a
    /// FILE, or the folder's known subtree total. −1 while a folder's
    /// total isn't known yet.
    /// </summary>
    public long Bytes => !IsCheckable ? -1
        : Model.IsDirectory ? (_owner.Totals(Model.FullPath) is { } t ? t.Bytes : -1)
        : Math.Max(0, Model.SizeBytes);
    public string BytesText => !IsCheckable ? ""
        : Bytes < 0 ? "…"
        : Model.IsDirectory && Bytes == 0 && FileCount == 0 ? "—" : BytesToTextConverter.Format(Bytes);
    private int FileCount => _owner.Totals(Model.FullPath) is { } t ? t.Items : -1;
    /// The file count of a folder, or "Empty"; blank for files and while
    /// the count isn't known yet.
    public string CountText => IsCheckable && Model.IsDirectory
        ? (FileCount < 0 ? "" : FileCount == 0 ? Loc.T("Empty") : Loc.F("{0:N0} files", FileCount))
        : "";

    /// This node's share of its parent's size, 0–1, for the usage
    /// bar so a WhatsApp-shaped hole is visible before anything's
    /// recovered. A top-level row with a known size counts as the whole;
    /// unknown sizes map to 0.
    public double Share => Parent is { Bytes: > 0 } p && Bytes >= 0 ? Math.Min(1, (double)Bytes / p.Bytes)
        : (Depth == 0 && Bytes > 0 ? 1 : 0);
    public string ShareText => Parent is { Bytes: > 0 } p && Bytes >= 0 ? Loc.F("{0:0.#} % of {1}", Share * 100, p.Name) : "";

    /// Where this lives, as reported by the owner for this node's path.
    /// Computed on demand.
    public string Location => _owner.Location(Model.FullPath);

    /// When the file was last written, in the local time zone, or empty when
    /// the device didn't report one.
    public string ModifiedText => Model.ModifiedUtc?.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "";

    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool? _isChecked = false;

    async partial void OnIsExpandedChanged(bool value)
    {
        // ChildrenLoaded is set before the listing is awaited, so expanding again while it runs,
        // or collapsing and re-expanding, lists nothing twice.
        if (value && !Model.ChildrenLoaded) await LoadChildrenAsync();
    }

    partial void OnIsCheckedChanged(bool? value)
    {
        // Set while the cascade itself writes the mark, so those writes neither recurse back nor
        // notify the owner once per node.
        if (_syncing) return;
        // The orphans row reports to the owner instead of cascading.
        if (Depth < 0)
        {
            _owner.FoundChecked(this, value ?? false);
            _owner.OnChecksChanged();
            return;
        }
        // A mixed mark is never pushed down; only a definite true or false reaches the children.
        if (value is bool v)
            foreach (var child in Children.Where(c => c.IsCheckable))
                child.SetFromParent(v);
        Parent?.RecomputeFromChildren();
        _owner.OnChecksChanged();
    }

    private void SetFromParent(bool v)
    {
        // The guard makes the handler return early, so the recursion below walks the subtree
        // instead.
        _syncing = true;
        IsChecked = v;
        _syncing = false;
        foreach (var child in Children.Where(c => c.IsCheckable))
            child.SetFromParent(v);
    }

    private void RecomputeFromChildren()
    {
        var kids = Children.Where(c => c.IsCheckable).ToList();
        // With no checkable children, as in an unexpanded folder, the node keeps its own mark
        // rather than turning unchecked.
        bool? state = kids.Count == 0 ? IsChecked
            : kids.All(c => c.IsChecked == true) ? true
            : kids.All(c => c.IsChecked == false) ? false
            : (bool?)null;
        _syncing = true;
        IsChecked = state;
        _syncing = false;
        // Walks up to the root, so every ancestor can turn mixed.
        Parent?.RecomputeFromChildren();
    }

    /// <summary>
    /// Raises change notifications for the size columns of this node and
    /// its loaded subtree, after the sizes have been filled in.
    /// </summary>
    internal void RefreshSizes()
    {
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(Bytes));
        OnPropertyChanged(nameof(BytesText));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(Share));
        OnPropertyChanged(nameof(ShareText));
        foreach (var ch in Children)
            if (ch.IsCheckable) ch.RefreshSizes();
    }

    /// <summary>
    /// Reorders <b>the loaded children</b> by the owner's current order.
    /// Checkboxes underneath must survive a re-sort, so the row objects
    /// MOVE rather than being rebuilt; the children then re-sort their own
    /// loaded rows. Call from the UI thread only.
    /// </summary>
    internal void Resort()
    {
        var kids = Children.Where(ch => ch.IsCheckable).ToList();
        // An unexpanded folder holds only its placeholder, so there is nothing to sort.
        if (kids.Count == 0) return;
        var sorted = _owner.Order(kids).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            // Positions before i are already final. For [c,a,b] sorted to [a,b,c]: a moves 1→0
            // giving [a,c,b], then b moves 2→1.
            int cur = Children.IndexOf(sorted[i]);
            if (cur != i) Children.Move(cur, i);
        }
        foreach (var k in kids) k.Resort();
    }

    /// <summary>Lists this folder's entries and replaces the expand
    /// placeholder with them; each new row takes this node's check mark,
    /// an undecided mark counting as unchecked.</summary>
    public async Task LoadChildrenAsync()
    {
        Model.ChildrenLoaded = true;
        var kids = await _owner.ListAsync(Model.FullPath);
        // Replace the expand placeholder with the real entries.
        Children.Clear();
        // Parent is assigned before IsChecked. A checked row's handler therefore recomputes this
        // node while Children is still empty, which leaves this node's mark unchanged. An
        // unchecked row fires nothing, because false is already the default.
        var kidNodes = kids.Select(child => new FsNode(child, _owner, Depth + 1)
            {
                Parent = this,
                IsChecked = IsChecked ?? false,
            }).ToList();
        // New rows take the current sort order at once, so a later Resort only has to move them.
        foreach (var k in _owner.Order(kidNodes)) Children.Add(k);
    }
}
