/*
 * Loads the panel's markup; there is no further behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalteNia.App.Views;

public partial class IosSetupGuidePanel : System.Windows.Controls.UserControl
{
    public IosSetupGuidePanel()
    {
        InitializeComponent();
    }
}
