/*
 * Only loads the dialog's markup; no further behaviour is defined.
 */
using System.Windows;
using System.Windows.Controls;
using GalteNia.App.ViewModels;

namespace GalteNia.App.Views;

public partial class RecoveryFolderDialog {
    public RecoveryFolderDialog() => InitializeComponent();
}
