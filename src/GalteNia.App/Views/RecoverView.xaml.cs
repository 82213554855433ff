using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using GalteNia.App.ViewModels;
using GalteNia.App.Services;

namespace GalteNia.App.Views;

public partial class RecoverView : UserControl
{
    /// <summary>
    /// Minimum tile width; with the gap each grid column needs at least 118 px.
    /// </summary>
    private const double MinTile = 112;
    private const double Gap = 6;
    /// <summary>
    /// Wide tiles need at least 218 px per column including their gap.
    /// </summary>
    private const double MinWideTile = 210;
    private const double WideGap = 8;

    private bool _playing;
    /// <summary>
    /// True while code moves the position slider, so OnSeek does not take that move as a user seek.
    /// </summary>
    private bool _syncingPosition;
    /// <summary>
    /// Ticks only while playing, moving the slider and time label along with the clip.
    /// </summary>
    private readonly DispatcherTimer _mediaClock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private double _volumeBeforeMute = 0.8;

    public RecoverView()
    {
        InitializeComponent();

        _mediaClock.Tick += (_, _) => SyncPosition();

        // Unhook the old view model first, or it keeps calling into this view and a re-set context
        // would double the handler.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is RecoverViewModel previousViewModel)
                previousViewModel.PropertyChanged -= OnVmChanged;
            if (e.NewValue is RecoverViewModel viewModel)
                viewModel.PropertyChanged += OnVmChanged;
        };

        // Leaving the view stops playback and its clock.
        Unloaded += (_, _) => StopMedia();

        Loaded += (_, _) =>
        {
            if (Dialogs is { } dialogs)
            {
                dialogs.PropertyChanged += OnDialogChanged;
                // Applies the current state at once, since a dialog may already be open when the
                // view loads.
                OnDialogChanged(dialogs, new PropertyChangedEventArgs(null));
            }
        };
        // Paired with Loaded, so a reloaded view holds exactly one handler.
        Unloaded += (_, _) =>
        {
            if (Dialogs is { } dialogs)
                dialogs.PropertyChanged -= OnDialogChanged;
        };
    }

    /// <summary>Null while the service container is not available yet.</summary>
    private static DialogService? Dialogs
    {
        get
        {
            // Either failure from the container lookup yields null, and callers then skip dialog
            // tracking.
            try
            {
                return App.Services.GetService(typeof(DialogService)) as DialogService;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            catch (NullReferenceException)
            {
                return null;
            }
        }
    }

    /// <summary>A hosted Shell document cannot sit below the dialog layer — so
    /// the host would cover an open dialog and swallow its clicks while it sat
    /// visible.</summary>
    private void OnDialogChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is DialogService dialogs)
            DocumentLayer.Visibility = dialogs.Current is null ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>A document the viewer cannot open is handed to the view model, so the
    /// preview does not render as a blank box.</summary>
    private void OnDocumentFailed(object? sender, string? reason)
    {
        if (DataContext is RecoverViewModel vm)
            vm.OnDocumentFailed(DocumentHost.FilePath);
    }

    private void OnStopMedia(object sender, RoutedEventArgs e)
    {
        // Without a source there is nothing to stop.
        if (PreviewPlayer.Source is null) return;
        StopMedia();
        // Leaves the player paused at the start, the same state a finished clip ends in.
        PreviewPlayer.Pause();
    }

    private void OnVolume(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise ValueChanged while XAML is still loading, before the player field
        // is set.
        if (PreviewPlayer is null) return;
        PreviewPlayer.Volume = e.NewValue;
        // Zero volume counts as muted, so the mute icon and the slider never disagree.
        PreviewPlayer.IsMuted = e.NewValue <= 0;
        if (MuteButton is not null)
            MuteButton.Content = FindResource(PreviewPlayer.IsMuted ? "IconMute" : "IconVolume");
    }

    private void OnMute(object sender, RoutedEventArgs e)
    {
        // Unmute restores the level saved at mute time, or 0.8 if that was zero. Setting the
        // slider runs OnVolume, which updates the player and icon.
        if (PreviewPlayer.IsMuted || MediaVolume.Value <= 0)
            MediaVolume.Value = _volumeBeforeMute > 0 ? _volumeBeforeMute : 0.8;
        else
        {
            _volumeBeforeMute = MediaVolume.Value;
            MediaVolume.Value = 0;
        }
    }

    private void OnFullScreen(object sender, RoutedEventArgs e)
    {
        // Never loaded → nothing to carry across; the player would have nothing
        // to show for its window.
        if (PreviewPlayer.Source is not { } source) return;

        // Read before pausing, because OnPlayPause flips _playing.
        var playing = _playing;
        var position = PreviewPlayer.Position;
        if (_playing) OnPlayPause(this, e); // pause here; the player window resumes

        // The player window hands back where it stopped, and this face picks up
        // from there.
        var resumed = FullScreenPlayer.Show(Window.GetWindow(this), source, position, playing, PreviewPlayer.Volume, PreviewPlayer.IsMuted);
        // The preview stays paused at the position the player window returns.
        PreviewPlayer.Position = resumed;
        SyncPosition();
    }

    private void OnFilterClosed(object sender, EventArgs e) => FilterToggle.IsChecked = false;

    private void OnCloseDetails(object sender, RoutedEventArgs e) => DetailsToggle.IsChecked = false;

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RecoverViewModel.PreviewMedia))
        {
            StopMedia(); // never carry one clip's clock onto the next
            // Clearing goes through StopMedia; loading leaves it paused —
            // auto-playing video with sound is hostile.
            if (((RecoverViewModel)sender!).PreviewMedia is not null) PreviewPlayer.Pause();
        }
    }

    private void StopMedia()
    {
        _playing = false;
        _mediaClock.Stop();
        PreviewPlayer.Stop();
        PlayPause.Content = FindResource("IconPlay");
        // Guarded so resetting the slider does not seek the player.
        _syncingPosition = true;
        MediaPosition.Value = 0;
        _syncingPosition = false;
        MediaTime.Text = "";
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // With no known duration the maximum is 0, and SyncPosition clamps the slider to it.
        MediaPosition.Maximum = PreviewPlayer.NaturalDuration.HasTimeSpan
            ? PreviewPlayer.NaturalDuration.TimeSpan.TotalSeconds : 0;
        SyncPosition();
        // Filled only when the view model has no info yet, e.g. "1920×1080 · 3:07".
        if (DataContext is RecoverViewModel vm && string.IsNullOrEmpty(vm.PreviewMediaInfo))
        {
            var info = new List<string>();
            if (PreviewPlayer.NaturalVideoWidth > 0)
                info.Add($"{PreviewPlayer.NaturalVideoWidth}×{PreviewPlayer.NaturalVideoHeight}");
            if (PreviewPlayer.NaturalDuration.HasTimeSpan)
                info.Add(PreviewPlayer.NaturalDuration.TimeSpan.ToString(@"m\:ss"));
            vm.PreviewMediaInfo = string.Join(" · ", info);
        }
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        // Back to the start — a finished clip left paused at the last frame
        // invites nothing.
        StopMedia();
        PreviewPlayer.Pause();
    }

    private void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        StopMedia();
        if (DataContext is RecoverViewModel vm)
            vm.OnMediaFailed(PreviewPlayer.Source, e.ErrorException?.Message ?? "unsupported format");
    }

    private void OnPlayPause(object sender, RoutedEventArgs e)
    {
        if (PreviewPlayer.Source is null) return;
        _playing = !_playing;
        if (_playing) { PreviewPlayer.Play(); _mediaClock.Start(); }
        else { PreviewPlayer.Pause(); _mediaClock.Stop(); }
        PlayPause.Content = FindResource(_playing ? "IconPause" : "IconPlay");
    }

    private void OnSeek(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Programmatic slider moves and an empty player never seek.
        if (_syncingPosition || PreviewPlayer.Source is null) return;
        PreviewPlayer.Position = TimeSpan.FromSeconds(e.NewValue);
        SyncPosition();
    }

    private void SyncPosition()
    {
        var pos = PreviewPlayer.Position;
        _syncingPosition = true;
        // Clamped because the position can run past the slider's maximum, which is 0 when the
        // duration is unknown.
        MediaPosition.Value = Math.Min(pos.TotalSeconds, MediaPosition.Maximum);
        _syncingPosition = false;
        var dur = PreviewPlayer.NaturalDuration.HasTimeSpan ? PreviewPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
        MediaTime.Text = $"{pos:m\\:ss} / {dur:m\\:ss}";
    }

    // 01 / Browse
    private void OnFolderSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is RecoverViewModel vm)
            vm.SelectNode(e.NewValue as FolderNode);
    }

    private void OnThumbHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A zero width means the pane is not laid out yet, so the tile sizes are left as they are.
        if (DataContext is not RecoverViewModel vm || e.NewSize.Width <= 0) return;
        // Two readings of the same pane: tiles keep down to 112 px wide, and
        // wide tiles down to 210 — so the grid is the columns at least 112
        // wide, and the strip is the columns at least 210 wide.
        const double pad = 16;
        double usable = e.NewSize.Width - pad;
        // Width 500: usable 484, 484/118 gives 4 columns, each tile floor(121)-6 = 115. A narrow
        // pane still gets one column, even if that column is under the minimum.
        int cols = Math.Max(1, (int)(usable / (MinTile + Gap)));
        vm.TileWidth = Math.Floor(usable / cols) - Gap;
        vm.GridColumns = cols;

        // Same pane, 484/218 gives 2 wide columns of floor(242)-8 = 234.
        int wideCols = Math.Max(1, (int)(usable / (MinWideTile + WideGap)));
        vm.TileWideWidth = Math.Floor(usable / wideCols) - WideGap;
        vm.TileColumns = wideCols;
    }

    private void OnEnlarge(object sender, RoutedEventArgs e)
    {
        if (DataContext is RecoverViewModel vm && vm.CanEnlarge)
            PreviewViewer.Show(Window.GetWindow(this), vm);
    }

    private void OnPreviewDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A single click falls through to normal selection.
        if (e.ClickCount == 2) { OnEnlarge(sender, e); e.Handled = true; }
    }

    private void OnPreviewAreaSized(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged) return;

        // The height is 72% of the width, held to 236–420; width 400 gives 288.
        var height = Math.Clamp(Math.Round(e.NewSize.Width * 0.72), 236, 420);
        // Sub-pixel differences are skipped, so a resize does not set the height again for no
        // visible change.
        if (Math.Abs(PreviewArea.Height - height) > 1)
            PreviewArea.Height = height;
    }

    /// <summary>The scrim can only report a click that lands on it — so keyboard
    /// activation is wired here rather than left to an element from the theme
    /// that never gets focus.</summary>
    private void OnCopyToShown(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true && sender is FrameworkElement copyTo)
            copyTo.Dispatcher.BeginInvoke(new Action(() => { copyTo.Focusable = true; copyTo.Focus(); }),
                System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnCopyToKey(object sender, KeyEventArgs e)
    {
        // Escape leaves the copy step the same way the backdrop click does.
        if (e.Key == Key.Escape && DataContext is RecoverViewModel vm)
        {
            vm.BackToBrowseCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnCopyToBackdrop(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is RecoverViewModel vm)
        {
            vm.BackToBrowseCommand.Execute(null);
            e.Handled = true;
        }
    }
}
