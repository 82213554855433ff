using System.Windows;
using GalteNia.App.ViewModels;

namespace GalteNia.App.Views;

/// <summary>
/// The activation screen. The licence goes in by typing its code or by
/// dropping the licence file on the panel.
/// </summary>
public partial class LicenseView : System.Windows.Controls.UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }

    private void OnLicenseDragOver(object sender, DragEventArgs e)
    {
        // Files coming in: a copy, a prohibited symbol for what cannot.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Marked handled so the effect chosen here is not replaced further along the route.
        e.Handled = true;
    }

    private void OnLicenseDrop(object sender, DragEventArgs e)
    {
        // Only the first of several dropped files is imported. Without a licence view model as
        // DataContext, the drop is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0
            && DataContext is LicenseViewModel license)
        {
            license.ImportDropped(paths[0]);
        }
    }
}
