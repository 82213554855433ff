using System.Windows.Controls;

namespace GalteNia.App.Views;

/// <summary>
/// The about page. Its content lives in its markup.
/// </summary>
public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
