/*
 * Connects a ScanViewModel to controls that XAML binding does not cover here: it copies what is
 * typed into two PasswordBox fields into the view model, and clears both boxes when the view model
 * raises its cleared event. It also sizes the running screen's columns from the pane width and the
 * view model's batch flag, recomputing on each resize and when IsMulti or Step changes. Handlers
 * move from the old view model to the new one whenever DataContext changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalteNia.App.ViewModels;

namespace GalteNia.App.Views;

public partial class ScanView : UserControl
{
    public ScanView()
    {
        InitializeComponent();

        // Unhooking the old view model first keeps a replaced one from clearing these boxes or
        // changing this layout.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ScanViewModel previousViewModel)
            {
                previousViewModel.BackupPasswordCleared -= OnBackupPasswordCleared;
                previousViewModel.PropertyChanged -= OnVmPropertyChanged;
            }
            if (e.NewValue is ScanViewModel viewModel)
            {
                viewModel.BackupPasswordCleared += OnBackupPasswordCleared;
                viewModel.PropertyChanged += OnVmPropertyChanged;
            }
        };
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Re-applied with the width already measured, since the flag or step can change without
        // any resize.
        if (e.PropertyName is nameof(ScanViewModel.IsMulti) or nameof(ScanViewModel.Step))
            ApplyRunningLayout(RunningView.ActualWidth);
    }

    private void OnBackupPasswordChanged(object sender, RoutedEventArgs e)
    {
        // With no ScanViewModel as DataContext the typed text is dropped.
        if (DataContext is ScanViewModel viewModel)
            viewModel.BackupPassword = ((PasswordBox)sender).Password;
    }

    private void OnWhatsAppKeyChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ScanViewModel viewModel)
            viewModel.WhatsAppKey = ((PasswordBox)sender).Password;
    }

    private void OnBackupPasswordCleared(object? sender, EventArgs e)
    {
        // One event empties both boxes, the key box as well as the backup password box.
        BackupPasswordBox.Clear();
        WhatsAppKeyBox.Clear();
    }

    /// <summary>The phone column only shows with room for it: from 1240 wide,
    /// and never for a batch.</summary>
    private void OnRunningSized(object sender, SizeChangedEventArgs e)
        => ApplyRunningLayout(e.NewSize.Width);

    private void ApplyRunningLayout(double width)
    {
        // With no ScanViewModel as DataContext, multi is false and width alone decides.
        var multi = (DataContext as ScanViewModel)?.IsMulti == true;
        // Width 1300 in single mode gives split, so a 330 column plus a 22 gap; width 1239, or any
        // batch, collapses both to 0.
        var split = !multi && width >= 1240;
        PhoneColumn.Width = split ? new GridLength(330) : new GridLength(0);
        PhoneGap.Width = split ? new GridLength(22) : new GridLength(0);
        PhoneHost.Visibility = split ? Visibility.Visible : Visibility.Collapsed;

        // A batch is dozens of job rows, and a detail after them is a card you
        // scroll past — the queue is the whole screen then.
        FoundColumn.Width = multi ? new GridLength(0) : new GridLength(432);
        FoundGap.Width = multi ? new GridLength(0) : new GridLength(22);
    }
}
