using System.Windows.Controls;

namespace GalteNia.App.Views;

/// <summary>
/// The devices page. Its content lives in its markup.
/// </summary>
public partial class DevicesView : UserControl
{
    public DevicesView()
    {
        InitializeComponent();
    }
}
