using System.Windows;
using System.Windows.Controls;
using GalteNia.App.ViewModels;

namespace GalteNia.App.Views;

/// <summary>
/// A confirmation or notice dialog. Its content lives in its markup.
/// </summary>
public partial class ConfirmDialogView : UserControl
{
    public ConfirmDialogView()
    {
        InitializeComponent();
    }

    // PasswordBox.Password cannot be bound, so each edit is copied to the view model by hand.
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConfirmDialogViewModel viewModel)
            viewModel.Password = ((PasswordBox)sender).Password;
    }
}
