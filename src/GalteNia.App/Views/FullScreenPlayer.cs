/*
 * Plays a media source in a borderless, maximized modal window owned by the caller, starting at a
 * given position, and returns the position the viewer left at. Show builds the player, a hint line
 * and a time readout, wires the event handlers, then blocks in ShowDialog. A local playing flag,
 * set by the opened, ended and toggle handlers, decides whether the hint keeps fading. Closing by
 * key, double-click or failed load ends the dialog, after which the timer stops, the position is
 * read and the player is closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalteNia.App.Views;

internal static class FullScreenPlayer
{
    public static TimeSpan Show(Window owner, Uri source, TimeSpan start, bool play, double volume, bool muted)
    {
        // A media player of its own, on a black, full-screen window. The
        // interface disappearing is what "full screen" means here: while
        // watching, what you watch is everything there is.
        var player = new MediaElement
        {
            Source = source,
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            Stretch = Stretch.Uniform,
            Volume = volume,
            IsMuted = muted,
            ScrubbingEnabled = true,
        };

        // The hint only announces itself: it says how to come back, and fades
        // out on its own while the video plays.
        var hint = new TextBlock
        {
            Text = Localization.Loc.T("Esc or double-click: leave full screen · Space: play or pause · ← →: 5 seconds"),
            Foreground = Brushes.White,
            Opacity = 0.75,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // Time readout in the bottom-right corner; it stays empty until the clock starts after the
        // media opens.
        var time = new TextBlock
        {
            Foreground = Brushes.White,
            Opacity = 0.75,
            FontSize = 13,
            Margin = new Thickness(0, 0, 24, 24),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        };

        // Children are added in this order so the two text overlays draw on top of the video.
        var root = new Grid { Background = Brushes.Black };
        root.Children.Add(player);
        root.Children.Add(hint);
        root.Children.Add(time);

        var window = new Window
        {
            Owner = owner,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            WindowState = WindowState.Maximized,
            Background = Brushes.Black,
            Content = root,
            ShowInTaskbar = false,
            Title = Localization.Loc.T("Full screen"),
            Cursor = Cursors.Arrow,
        };

        var playing = false;
        // Started only in the opened handler and stopped once ShowDialog returns, so it ticks only
        // while the media is open and the window is up.
        var clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        clock.Tick += (_, _) =>
        {
            // Until the media reports a duration the total reads 0:00; the custom format shows
            // minutes and seconds only.
            var d = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan : TimeSpan.Zero;
            time.Text = $"{player.Position:m\\:ss} / {d:m\\:ss}";
            if (hint.Opacity > 0 && playing)
            {
                // Fades 0.02 per 250 ms tick only while playing: from 0.75 that is 38 ticks, about
                // 9.5 seconds, clamped at zero.
                hint.Opacity = Math.Max(0, hint.Opacity - 0.02);
            }
        };

        void TogglePlay()
        {
            playing = !playing;
            if (playing) player.Play(); else player.Pause();
            // Pausing brings the hint back to 0.75 so the instructions show again; resuming leaves
            // the current opacity alone.
            hint.Opacity = playing ? hint.Opacity : 0.75;
        }

        player.MediaOpened += (_, _) =>
        {
            // The start position and the play choice are applied only here, once the media has
            // opened.
            player.Position = start;
            if (play) { player.Play(); playing = true; } else { player.Pause(); }
            clock.Start();
        };
        // Clearing the flag stops the hint fade and makes the next toggle call Play.
        player.MediaEnded += (_, _) => { player.Pause(); playing = false; };
        // A failed load closes the window, so ShowDialog returns and Show returns whatever
        // position the player reports.
        player.MediaFailed += (_, _) => window.Close();

        window.KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: window.Close(); break;
                case Key.Space: TogglePlay(); break;
                case Key.Left:
                    var back = player.Position - TimeSpan.FromSeconds(5);
                    // Clamped at zero: from 0:03, Left goes to 0:00 rather than below it.
                    player.Position = back > TimeSpan.Zero ? back : TimeSpan.Zero;
                    break;
                case Key.Right: player.Position += TimeSpan.FromSeconds(5); break;
                // Unlisted keys return before Handled is set, so they keep routing normally.
                default: return;
            }
            e.Handled = true;
        };
        root.MouseLeftButtonDown += (_, e) =>
        {
            // The first click of a double-click arrives with ClickCount 1 and toggles playback
            // before the second click closes the window.
            if (e.ClickCount == 2) window.Close(); else TogglePlay();
        };

        // Paused until the media has opened; the opened handler seeks to the
        // start position and decides whether to play.
        player.Pause();
        // Blocks until the window closes; the handlers above run meanwhile on the dispatcher.
        window.ShowDialog();
        clock.Stop();

        // The position is read before Close, which releases the media.
        var at = player.Position;
        player.Close();
        return at;
    }
}
