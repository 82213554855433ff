using System.Windows.Controls;
using GalteNia.App.ViewModels;

namespace GalteNia.App.Views;

/// <summary>
/// Code-behind for Tools: bridges the file tree's selection to the shared inspector. A TreeView's SelectedItem
/// can't be bound two-way, so we forward its selected node into <see cref="ToolsViewModel.LiveTree"/>.Selected.
/// </summary>
public partial class ToolsView : UserControl
{
    public ToolsView() => InitializeComponent();

    /// <summary>Forward a TreeView selection into the shared inspector (a TreeView's SelectedItem can't be bound two-way).</summary>
    private void OnTreeSelected(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
    {
        // A DataContext that is not yet set or of another type silently drops the selection.
        if (DataContext is ToolsViewModel vm)
        {
            if (e.NewValue is FsNode n)
            {
                // Only FsNode selections are forwarded; clearing the selection (null) or other
                // item types leave Selected unchanged.
                vm.LiveTree.Selected = n;
            }
        }
    }
}
