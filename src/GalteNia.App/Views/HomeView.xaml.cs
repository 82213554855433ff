using System.Windows;
using System.Windows.Controls;

namespace GalteNia.App.Views;

/// <summary>
/// The start page: the steps of a recovery and the toolbox.
/// </summary>
public partial class HomeView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The page is declared entirely in its markup. This only loads it.
    /// </summary>
    public HomeView()
    {
        InitializeComponent();
    }
}
