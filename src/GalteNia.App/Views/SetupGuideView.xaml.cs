/*
 * Starts the SetupGuideViewModel's watching when the view loads and stops it on unload; any other
 * DataContext is ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalteNia.App.Views;

public partial class SetupGuideView {
    public SetupGuideView() {
        InitializeComponent();
        Loaded += (_, _) => (DataContext as ViewModels.SetupGuideViewModel)?.StartWatching();
        Unloaded += (_, _) => (DataContext as ViewModels.SetupGuideViewModel)?.StopWatching();
    }
}
