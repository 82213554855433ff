/*
 * Code-behind with no logic of its own beyond loading its XAML layout.
 */
using System.Windows.Controls;

namespace GalteNia.App.Views
{
    public partial class WirelessPairDialog : UserControl
    {
        public WirelessPairDialog()
        {
            InitializeComponent();
        }
    }
}
