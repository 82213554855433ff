using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using GalteNia.App.Localization;
using GalteNia.App.ViewModels;

namespace GalteNia.App;

/// <summary>
/// The shell: navigation, the active page (<see cref="MainViewModel.CurrentView"/>), the open dialog
/// (<see cref="Services.DialogService.Current"/>), the status bar and the first-run tour, whose
/// steps point at the named elements of MainWindow.xaml.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Whether pages show their loading skeletons; <c>--snapshot</c> turns them off.</summary>
    public static bool PageSkeletons { get; set; } = true;

    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // The job card's end: a sound once, when the window is not the one being looked at.
        vm.JobFinished += () => { if (!IsActive) System.Media.SystemSounds.Asterisk.Play(); };
        Closing += OnClosing;
        // A page change shows the skeleton until the new page has rendered.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.CurrentView) || !PageSkeletons) return;
            Skeleton.Show();
            Dispatcher.InvokeAsync(Skeleton.Hide, System.Windows.Threading.DispatcherPriority.ContextIdle);
        };
        // F1 shows the tour again, as its last step says.
        InputBindings.Add(new KeyBinding(new CommunityToolkit.Mvvm.Input.RelayCommand(StartTour), Key.F1, ModifierKeys.None));
    }

    /// <summary>Opens the tour at its first step.</summary>
    public void StartTour() => Tour.Start();

    /// <summary>Starts the tour in the main window, from any page (Help's "Start Tour").</summary>
    public static void StartTourFromAnywhere() => (Application.Current?.MainWindow as MainWindow)?.StartTour();

    /// <summary>Asks before closing while a scan runs or files are being saved; a running scan is paused first.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_vm.CloseWarning() is not { } warning) return;
        if (MessageBox.Show(this, warning, Loc.T("Close GalteNia?"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            e.Cancel = true;
            return;
        }
        if (_vm.Scan.PauseCommand.CanExecute(null)) _vm.Scan.PauseCommand.Execute(null);
    }
}
