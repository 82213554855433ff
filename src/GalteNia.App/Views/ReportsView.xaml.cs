/*
 * Code-behind for a view that only loads its XAML content.
 */
using System.Windows.Controls;

namespace GalteNia.App.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }
}
