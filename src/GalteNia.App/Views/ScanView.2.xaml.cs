/*
 * Copies each PasswordBox's text into the ScanViewModel on every change, and empties both boxes
 * when that model raises BackupPasswordCleared. The subscription moves with DataContext, so only
 * the current model can clear the boxes.
 */
using System.Windows.Controls;

namespace GalteNia.App.Views;

public partial class ScanView {
    public ScanView() {
        InitializeComponent();
        DataContextChanged += (_, e) => {
            if (e.OldValue is ViewModels.ScanViewModel oldVm) oldVm.BackupPasswordCleared -= OnBackupPasswordCleared;
            if (e.NewValue is ViewModels.ScanViewModel vm) vm.BackupPasswordCleared += OnBackupPasswordCleared;
        };
    }

    private void OnBackupPasswordChanged(object sender, System.Windows.RoutedEventArgs e) {
        // When DataContext is not a ScanViewModel the typed text is not passed on anywhere.
        if (DataContext is ViewModels.ScanViewModel vm) vm.BackupPassword = ((PasswordBox)sender).Password;
    }

    private void OnWhatsAppKeyChanged(object sender, System.Windows.RoutedEventArgs e) {
        if (DataContext is ViewModels.ScanViewModel vm) vm.WhatsAppKey = ((PasswordBox)sender).Password;
    }

    // The view-model has dropped both secrets, so their boxes are emptied along with them.
    private void OnBackupPasswordCleared(object? sender, System.EventArgs e) {
        BackupPasswordBox.Clear();
        WhatsAppKeyBox.Clear();
    }
}
