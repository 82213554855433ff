using System.Windows.Controls;

namespace GalteNia.App.Views;

/// <summary>
/// The forensic image analysis page. Its content lives in its markup.
/// </summary>
public partial class ForensicsView : UserControl
{
    public ForensicsView()
    {
        InitializeComponent();
    }
}
