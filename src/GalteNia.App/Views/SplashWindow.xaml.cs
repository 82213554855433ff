using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GalteNia.App.Views;

/// <summary>
/// The opening splash — owns its own tiny window and its own STA thread so the app's startup can proceed
/// while it is shown. It displays a status line and the version, and fades out over 280 ms when dismissed.
///
/// Started via the static <see cref="Start"/> on its own thread; closed with
/// <see cref="Handle.Close(bool, Action?)"/>: honours a minimum shown duration, marshals onto the splash
/// thread, fades the window out, then runs the supplied callback on the caller's dispatcher once the splash
/// window has closed.
/// </summary>
public partial class SplashWindow : Window
{
    public static readonly TimeSpan MinShown = TimeSpan.FromMilliseconds(2200);

    public SplashWindow(string status, string version)
    {
        InitializeComponent();
        Status.Text = status;
        Version.Text = version;
    }

    private void FadeOutAndClose()
    {
        var fade = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(280));
        fade.Completed += (_, _) =>
        {
            Close();
            // End the splash thread's Dispatcher.Run() loop so the thread unwinds.
            Dispatcher.InvokeShutdown();
        };
        // Fading Root rather than the window works with AllowsTransparency, where the transparent
        // background shows through.
        Root.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Show the splash on its own STA thread and return a handle to it. Must be called once.</summary>
    public static Handle Start(string status, string version)
    {
        var shown = new ManualResetEventSlim();
        var gate = new object();
        var abandoned = false;
        SplashWindow? window = null;
        var thread = new Thread(() =>
        {
            try
            {
                var created = new SplashWindow(status, version);
                lock (gate)
                {
                    // Show only while Start is still waiting, so the returned handle always holds a shown window.
                    if (!abandoned)
                    {
                        created.Show();
                        window = created;
                    }
                }
            }
            catch
            {
                // Splash is cosmetic — never let a failure here affect startup; leave window null and proceed.
                window = null;
            }
            finally
            {
                // Signalled in finally so Start never waits out the full timeout just because
                // showing threw.
                shown.Set();
            }

            if (window is not null)
            {
                // The message loop runs only when a window exists; otherwise the thread ends right
                // after signalling.
                Dispatcher.Run();
            }
        })
        {
            // Background, so a splash that is still open cannot keep the process alive after the
            // app exits.
            IsBackground = true,
            Name = "Splash",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // Cap the wait: if the splash thread couldn't build/show its window, don't stall the host's startup on it.
        if (!shown.Wait(TimeSpan.FromSeconds(2)))
        {
            lock (gate)
            {
                abandoned = true;
            }
        }

        // If the wait timed out, window is null here only when the thread will not show one.
        return new Handle(window, shownUtc: DateTime.UtcNow);
    }

    /// <summary>
    /// The caller's view of the splash. Thread-safe to call <see cref="Close(bool, Action?)"/> exactly once.
    /// </summary>
    public sealed class Handle
    {
        private SplashWindow? _window;
        private readonly DateTime _shownUtc;

        internal Handle(SplashWindow? window, DateTime shownUtc)
        {
            _window = window;
            _shownUtc = shownUtc;
        }

        /// <summary>
        /// Dismiss — honouring <see cref="MinShown"/> unless <paramref name="now"/> is true.
        /// <paramref name="then"/> runs on the calling dispatcher once the splash has faded out and closed.
        /// </summary>
        public void Close(bool now = false, Action? then = null)
        {
            // Atomically take the window so a second Close is a no-op rather than a double-close.
            var w = Interlocked.Exchange(ref _window, null);
            if (w is null)
            {
                // No window to fade (the splash failed, or Close was already called), so the
                // callback runs at once on the caller's thread.
                then?.Invoke();
                return;
            }

            // Captured before marshalling, so the callback returns to the thread that called Close
            // rather than the splash thread.
            var callerDispatcher = Dispatcher.CurrentDispatcher;
            // Negative when the splash has already been up longer than MinShown; the delay below
            // is then skipped. Example: shown 1500 ms ago gives 700 ms.
            var wait = now ? TimeSpan.Zero : MinShown - (DateTime.UtcNow - _shownUtc);

            _ = w.Dispatcher.BeginInvoke(async () =>
            {
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait);
                }

                EventHandler onClosed = (_, _) =>
                {
                    if (then is not null)
                    {
                        // BeginInvoke rather than Invoke: the splash thread is still unwinding its
                        // closing window and must not block on the caller.
                        _ = callerDispatcher.BeginInvoke(then);
                    }
                };
                w.Closed += onClosed;

                w.FadeOutAndClose();
            });
        }
    }
}
