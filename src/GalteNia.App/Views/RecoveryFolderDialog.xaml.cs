/*
 * Code-behind for a dialog control that only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace GalteNia.App.Views;

public partial class RecoveryFolderDialog : UserControl
{
    public RecoveryFolderDialog()
    {
        InitializeComponent();
    }
}
