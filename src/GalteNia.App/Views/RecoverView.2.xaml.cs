/*
 * Drives a MediaElement preview with play/pause, a seek slider and a time label, and sizes the
 * thumbnail grids to the host width. A change of the RecoverViewModel's PreviewMedia resets
 * playback, and a 250 ms timer refreshes the slider and label only while playing. _syncingPosition
 * is raised around every programmatic slider update so OnSeek does not treat it as a user seek.
 * The layout results go back into the view model as tile widths and column counts.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalteNia.App.ViewModels;

namespace GalteNia.App.Views;

public partial class RecoverView {
    // Each thumbnail takes at least its minimum width plus one gap; fill the host's width evenly.
    private const double MinTile = 112, Gap = 6;
    private const double MinWideTile = 210, WideGap = 8;
    /// <summary>
    /// _playing mirrors the play/pause button state, and _syncingPosition is true only while code
    /// itself sets MediaPosition.Value.
    /// </summary>
    private bool _playing, _syncingPosition;
    private readonly System.Windows.Threading.DispatcherTimer _mediaClock = new() {
        Interval = TimeSpan.FromMilliseconds(250),
    };

    public RecoverView() {
        InitializeComponent();
        _mediaClock.Tick += (_, _) => SyncPosition();           // progress display
        // The PropertyChanged handler moves from the old view model to the new one, so a replaced
        // model can no longer reset this view.
        DataContextChanged += (_, e) => {
            if (e.OldValue is RecoverViewModel oldVm) oldVm.PropertyChanged -= OnVmChanged;
            if (e.NewValue is RecoverViewModel vm) vm.PropertyChanged += OnVmChanged;
        };
        Unloaded += (_, _) => StopMedia();
    }

    private void OnFilterClosed(object sender, EventArgs e) => FilterToggle.IsChecked = false;

    private void OnCloseDetails(object sender, RoutedEventArgs e) => DetailsToggle.IsChecked = false;

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e) {
        // A different item (or none) is in focus: stop whatever was playing from the old one.
        if (e.PropertyName != nameof(RecoverViewModel.PreviewMedia)) return;
        StopMedia();
        // Calling Pause after Stop leaves the new source paused, the same state OnMediaEnded
        // leaves it in.
        if (((RecoverViewModel)sender!).PreviewMedia != null) PreviewPlayer.Pause();
    }

    private void StopMedia() {
        _playing = false;
        _mediaClock.Stop();
        PreviewPlayer.Stop();                                  // parks playback at frame 0
        ((Button)PlayPause).Content = FindResource("IconPlay");
        // The flag keeps this reset to 0 from reaching OnSeek as a user seek.
        _syncingPosition = true; MediaPosition.Value = 0; _syncingPosition = false;
        MediaTime.Text = "";
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e) {
        // When the duration is unknown the maximum is 0, so SyncPosition's clamp then pins the
        // thumb at 0.
        MediaPosition.Maximum = PreviewPlayer.NaturalDuration.HasTimeSpan
            ? PreviewPlayer.NaturalDuration.TimeSpan.TotalSeconds : 0;
        SyncPosition();
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e) { StopMedia(); PreviewPlayer.Pause(); }

    private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e) {
        StopMedia();
        // A fixed message is used when the failure carries no exception.
        if (DataContext is RecoverViewModel vm) vm.OnMediaFailed(PreviewPlayer.Source, e.ErrorException?.Message ?? "unsupported format");
    }

    private void OnPlayPause(object sender, RoutedEventArgs e) {
        // With no source the toggle is ignored, so _playing never flips when there is nothing to
        // play.
        if (PreviewPlayer.Source == null) return;
        _playing = !_playing;
        if (_playing) { PreviewPlayer.Play(); _mediaClock.Start(); }
        else { PreviewPlayer.Pause(); _mediaClock.Stop(); }
        ((Button)PlayPause).Content = FindResource(_playing ? "IconPause" : "IconPlay");
    }

    private void OnSeek(object sender, RoutedPropertyChangedEventArgs<double> e) {
        if (_syncingPosition || PreviewPlayer.Source == null) return;   // ignore programmatic sync
        PreviewPlayer.Position = TimeSpan.FromSeconds(e.NewValue);
        SyncPosition();
    }

    private void SyncPosition() {
        var pos = PreviewPlayer.Position;
        _syncingPosition = true;
        MediaPosition.Value = Math.Min(pos.TotalSeconds, MediaPosition.Maximum);
        _syncingPosition = false;
        var total = PreviewPlayer.NaturalDuration.HasTimeSpan ? PreviewPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
        // The format is minutes:seconds, so 75 s of 200 s shows "1:15 / 3:20"; hours are dropped,
        // so 3700 s shows "1:40".
        MediaTime.Text = $"{pos:m\\:ss} / {total:m\\:ss}";
    }

    private void OnFolderSelected(object sender, RoutedPropertyChangedEventArgs<object> e) {
        if (DataContext is RecoverViewModel vm) vm.SelectNode(e.NewValue as FolderNode);
    }

    private void OnThumbHostSizeChanged(object sender, SizeChangedEventArgs e) {
        if (DataContext is not RecoverViewModel vm || e.NewSize.Width <= 0) return;
        var usable = e.NewSize.Width - 16;                        // 2 x ItemsPanel margin (8)
        // Example: a width of 500 leaves 484 usable, and 484/118 gives 4 columns, so TileWidth is
        // floor(121)-6 = 115. Math.Max keeps at least one column when the usable width is under
        // 118.
        var cols = Math.Max(1, (int)(usable / (MinTile + Gap)));
        vm.TileWidth = Math.Floor(usable / cols) - Gap;           // remainder → right slack
        vm.GridColumns = cols;
        // With the same 484, 484/218 gives 2 wide columns, so TileWideWidth is 242-8 = 234.
        var wideCols = Math.Max(1, (int)(usable / (MinWideTile + WideGap)));
        vm.TileWideWidth = Math.Floor(usable / wideCols) - WideGap;
        vm.TileColumns = wideCols;
    }
}
