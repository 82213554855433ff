using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalteNia.App.Localization;

namespace GalteNia.App.Views
{
    /// <summary>
    /// The first-run tour. A dim veil with a hole cut around the control being
    /// explained, a floating card with a connector tick, and a glowing ring that
    /// breathes. A UserControl, so nothing here can become a second window behind
    /// the app.
    /// </summary>
    public partial class TourOverlay : UserControl
    {
        /// <summary>Raised when the tour ends or is skipped. This class does not
        /// reach for <c>Application.Current</c>.</summary>
        public event Action? Closed;

        /// <summary>
        /// Steps, in order. <see cref="Step.Target"/> is the name of the element to
        /// brighten; one with no target centres the card and raises no mask. A step
        /// whose target cannot be found is shown the same way.
        /// </summary>
        public static readonly IReadOnlyList<Step> Steps =
        [
            new(null, "IconRocket", () => Loc.T("Welcome to Mobile Recovery Pro"),
                () => Loc.T("A short tour of the app. It takes under a minute and you can leave it at any time.")),

            new("TourMyDevice", "IconPhone", () => Loc.T("My Device"),
                () => Loc.T("Connected phones show here. Click one to make it the active phone, or connect a new one with a cable or Wi-Fi.")),

            new("TourDevicePicker", "IconSwitchApps", () => Loc.T("Active phone"),
                () => Loc.T("Every screen works on the phone chosen here.")),

            new("TourStartScan", "IconSearch", () => Loc.T("Start a scan"),
                () => Loc.T("Scan the active phone for deleted photos, chats, contacts and more.")),

            new("TourToolbox", "IconTools", () => Loc.T("Toolbox"),
                () => Loc.T("Every tool as a box. Hover over one and press Start Now.")),

            new("NavRecover", "IconRecover", () => Loc.T("Recover"),
                () => Loc.T("See what the scan found, preview it and save it to this PC.")),

            new("NavReports", "IconReport", () => Loc.T("Reports"),
                () => Loc.T("Every case with its report, ready to open or share.")),

            new("TourQuickTools", "IconApps", () => Loc.T("Quick Tools"),
                () => Loc.T("The handle on the right edge opens the tools from any screen.")),

            new("TourFooter", "IconInfo", () => Loc.T("Status bar"),
                () => Loc.T("Phones connected, free space on the save drive and the licence, always in view.")),

            new("NavHelp", "IconHelp", () => Loc.T("Help"),
                () => Loc.T("Open Help or press F1 to see this tour again.")),

            new(null, "IconCheckSolid", () => Loc.T("You are ready"),
                () => Loc.T("Connect a phone to begin."))
        ];

        /// <summary>
        /// Index into Steps, kept within 0..Steps.Count-1 by Open and Go.
        /// </summary>
        int _index;
        /// <summary>Which opening is current, so a close that is still animating when
        /// the tour is reopened does not hide the new one.</summary>
        int _opened;

        /// <summary>
        /// Open and closed are read from Visibility alone, so an overlay that is still fading out
        /// after Close counts as closed.
        /// </summary>
        public bool IsOpen => Visibility == Visibility.Visible;

        public TourOverlay()
        {
            InitializeComponent();
            // On resize the card jumps straight to its new spot instead of sliding, so it keeps
            // pace with the window.
            SizeChanged += (_, _) => { if (IsOpen) Place(animate: false); };
        }

        /// <summary>Start over from the welcome step.</summary>
        public void Start() => Open(0);

        public void Open(int index)
        {
            // Each opening gets a new number, which a pending fade from an earlier Close compares
            // against before it hides anything.
            _opened++;
            // Any index is accepted; for example -3 opens the welcome step and 99 opens the last
            // step.
            _index = Math.Clamp(index, 0, Steps.Count - 1);
            // Coming back after a close still fading out: drop that fade first.
            RootGrid.BeginAnimation(OpacityProperty, null);
            RootGrid.Opacity = 1;
            Visibility = Visibility.Visible;
            Render();
            // Focus is deferred to Input priority so that it runs after the overlay has become
            // visible and been laid out. Until then the buttons cannot take focus.
            Dispatcher.BeginInvoke(() =>
            {
                Focus();
                NextButton.Focus();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        void Render()
        {
            var step = Steps[_index];
            var welcome = step.Target is null;
            // With 11 steps this gives 9, so the numbered steps run from index 1 to index 9.
            var numbered = Steps.Count - 2; // welcome and finish are not counted

            // A glyph key that is missing or is not a string leaves the icon blank instead of
            // throwing.
            StepIcon.Text = TryFindResource(step.Glyph) as string ?? "";
            TitleText.Text = step.Title();
            BodyText.Text = step.Body();
            CountChip.Visibility = welcome ? Visibility.Collapsed : Visibility.Visible;
            BarTrack.Visibility = welcome ? Visibility.Collapsed : Visibility.Visible;
            // The step's index is shown directly as its number, because the welcome step at index
            // 0 is not counted.
            CountText.Text = Loc.F("Step {0} of {1}", _index, numbered);

            // Back is only offered from the second numbered step onward, so the tour never returns
            // to the welcome card.
            BackButton.Visibility = _index > 1 && !welcome ? Visibility.Visible : Visibility.Collapsed;
            SkipButton.Visibility = _index == Steps.Count - 1 ? Visibility.Collapsed : Visibility.Visible;
            // The key hint and Back share the footer, so only one of them is shown at a time.
            KeysText.Visibility = BackButton.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

            // Labels by position: the first step reads Start Tour, the last reads Start Using the
            // App, the one before it reads Finish, and all others read Next.
            NextButton.Content = _index == 0
                ? Loc.T("Start Tour")
                : _index == Steps.Count - 1 ? Loc.T("Start Using the App")
                : _index == Steps.Count - 2 ? Loc.T("Finish")
                : Loc.T("Next");

            // The fill eases out to the current step's share of the track.
            var full = 396.0;
            // The fill width matches the BarTrack width of 396 in the XAML. For example, step 3 of
            // 9 gives 396 * 3 / 9 = 132.
            BarFill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(
                welcome ? 0 : full * _index / numbered,
                TimeSpan.FromMilliseconds(260))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

            Place(animate: true);
        }

        /// <summary>Lays out the veil, the ring, the card and its tick for the
        /// current step. Run again whenever the overlay is resized, so the
        /// cut-out never parts company with the control it frames.</summary>
        void Place(bool animate)
        {
            // Forces a layout pass so that ActualWidth, ActualHeight and the card's height reflect
            // the current text before any positions are worked out.
            UpdateLayout();
            var w = ActualWidth;
            var h = ActualHeight;
            MaskOuter.Rect = new Rect(0, 0, w, h);
            // Until the card has been measured, 260 is used as its height.
            var cardH = Card.ActualHeight > 0 ? Card.ActualHeight : 260;

            FrameworkElement? target = null;
            // The search starts at the window, so targets can be anywhere in the app. A target
            // that is hidden or has zero size is treated as missing.
            if (Steps[_index].Target is { } tname)
                target = Find(Window.GetWindow(this), tname);

            if (target is null)
            {
                // No control to light: no mask, the card takes the middle.
                MaskHole.Rect = Rect.Empty;
                Ring.Visibility = Visibility.Collapsed;
                // An empty hole hides the wire, dot and notch.
                Attach(Rect.Empty, default, cardH);
                // The card is never placed closer than 40 to the top, even when the window is
                // shorter than the card.
                Move((w - CardWidth) / 2, Math.Max(40, (h - cardH) / 2), animate);
                return;
            }

            var origin = target.TranslatePoint(new Point(0, 0), this);
            // The hole is 6 wider than the control on every side, which leaves room for the ring,
            // and is clipped to the overlay's bounds.
            var hole = new Rect(origin.X - 6, origin.Y - 6, target.ActualWidth + 12, target.ActualHeight + 12);
            hole.Intersect(new Rect(0, 0, w, h));
            if (hole.IsEmpty)
            {
                // A control lying wholly outside the overlay is shown as if it were missing.
                MaskHole.Rect = Rect.Empty;
                Ring.Visibility = Visibility.Collapsed;
                Attach(Rect.Empty, default, cardH);
                Move((w - CardWidth) / 2, Math.Max(40, (h - cardH) / 2), animate);
                return;
            }
            MaskHole.Rect = hole;

            Ring.Visibility = Visibility.Visible;
            Ring.Width = hole.Width;
            Ring.Height = hole.Height;
            Canvas.SetLeft(Ring, hole.X);
            Canvas.SetTop(Ring, hole.Y);
            // Restarting the pulse on every placement replaces the previous animation, so the
            // pulses do not stack.
            Breathe();

            var place = CardSpot(hole, w, h, CardWidth, cardH);
            Move(place.X, place.Y, animate);
            Attach(hole, place, cardH);
        }

        /// <summary>The wire from the control to a notch on whichever edge of the
        /// card faces that control.</summary>
        void Attach(Rect hole, Point card, double cardH)
        {
            // The wire, dot and notch are always shown or hidden together.
            UIElement[] pieces = [Wire, Dot, Notch];

            // Where the card lands can put it on top of the control. Then there is
            // nothing to join.
            if (hole.IsEmpty
                || (card.X < hole.Right && card.X + CardWidth > hole.Left
                    && card.Y < hole.Bottom && card.Y + cardH > hole.Top))
            {
                foreach (var p in pieces) p.Visibility = Visibility.Collapsed;
                return;
            }

            // Only a card placed below the control has its notch on the card's top edge.
            bool onTop = false;
            Point from, to;
            double notchAngle;
            if (card.Y >= hole.Bottom)
            {
                // The wire's end on the card stays at least 32 from the card's corners, and its
                // end on the control stays at least 6 inside the hole.
                var x = Math.Clamp(hole.Left + hole.Width / 2, card.X + 32, card.X + CardWidth - 32);
                from = new Point(x, card.Y);
                to = new Point(Math.Clamp(x, hole.Left + 6, hole.Right - 6), hole.Bottom);
                notchAngle = 45; // notch on the card's top edge
                onTop = true;
            }
            else if (card.Y + cardH <= hole.Top)
            {
                var x = Math.Clamp(hole.Left + hole.Width / 2, card.X + 32, card.X + CardWidth - 32);
                from = new Point(x, card.Y + cardH);
                to = new Point(Math.Clamp(x, hole.Left + 6, hole.Right - 6), hole.Top);
                notchAngle = 225; // notch on the card's bottom edge
            }
            else
            {
                // The card sits to the side of the control. "right" means the card is to the right
                // of the control.
                var right = card.X >= hole.Right;
                var y = Math.Clamp(hole.Top + hole.Height / 2, card.Y + 32, card.Y + cardH - 32);
                from = new Point(right ? card.X : card.X + CardWidth, y);
                to = new Point(right ? hole.Right : hole.Left, Math.Clamp(y, hole.Top + 6, hole.Bottom - 6));
                notchAngle = right ? -45 : 135;
            }

            // The wire runs from the control (the end with the dot) to the card (the end with the
            // notch).
            Wire.X1 = to.X; Wire.Y1 = to.Y;
            Wire.X2 = from.X; Wire.Y2 = from.Y;
            Canvas.SetLeft(Dot, to.X - Dot.Width / 2);
            Canvas.SetTop(Dot, to.Y - Dot.Height / 2);
            Canvas.SetLeft(Notch, from.X - Notch.Width / 2);
            Canvas.SetTop(Notch, from.Y - Notch.Height / 2);
            // The notch is a square with only two sides bordered, and this rotation turns its
            // bordered corner toward the control.
            NotchTurn.Angle = notchAngle;
            // A notch on the card's top edge gets a thick accent border; anywhere
            // else a hairline in the border colour.
            Notch.BorderBrush = (System.Windows.Media.Brush)FindResource(onTop ? "AccentBrush" : "BorderBrush");
            Notch.BorderThickness = onTop ? new Thickness(3, 3, 0, 0) : new Thickness(1, 1, 0, 0);
            // A notch on the bottom edge takes the subtle fill, elsewhere the surface.
            Notch.Background = (System.Windows.Media.Brush)FindResource(notchAngle == 225
                ? "SubtleFillBrush" : "SurfaceBrush");

            foreach (var p in pieces)
            {
                p.Visibility = Visibility.Visible;
                // The wire, dot and notch fade in only after a 220 ms delay, which lets the card's
                // slide get under way first.
                p.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1,
                    TimeSpan.FromMilliseconds(220)) { BeginTime = TimeSpan.FromMilliseconds(220) });
            }
        }

        /// <summary>
        /// Must match the Card Width of 440 in the XAML.
        /// </summary>
        const double CardWidth = 440;

        /// <summary>
        /// A spot for the card, beside the control being described: right of a
        /// narrow control on the left, left of a narrow control at the right edge,
        /// otherwise below it, or above it where there is no room below. The card
        /// is always kept inside the window.
        /// </summary>
        public static Point CardSpot(Rect hole, double w, double h, double cardW, double cardH)
        {
            double x, y;
            // Example: in a 1000-wide window, a control at x 20 to 220 is narrow and on the left,
            // so the card goes right of it at x = 238.
            if (hole.Right < w * 0.30 && hole.Width < w * 0.30)
            {
                x = hole.Right + 18;
                y = hole.Top + hole.Height / 2 - cardH / 2;
            }
            else if (hole.Left > w * 0.80 && hole.Width < w * 0.20)
            {
                x = hole.Left - 18 - cardW;
                y = hole.Top + hole.Height / 2 - cardH / 2;
            }
            else if (hole.Bottom + 18 + cardH <= h - 16)
            {
                x = hole.Left + hole.Width / 2 - cardW / 2;
                y = hole.Bottom + 18;
            }
            else
            {
                x = hole.Left + hole.Width / 2 - cardW / 2;
                y = hole.Top - 18 - cardH;
            }
            // The clamp is applied last, so it overrides every branch. If the window is narrower
            // than the card plus 32, the 16 minimum wins.
            x = Math.Max(16, Math.Min(x, w - cardW - 16));
            y = Math.Max(16, Math.Min(y, h - cardH - 16));
            return new Point(x, y);
        }

        void Move(double x, double y, bool animate)
        {
            // Motion is skipped when the system turns off client-area animation, or when the card
            // has never been placed and so has no position to slide from.
            if (!animate || !SystemParameters.ClientAreaAnimation || double.IsNaN(Canvas.GetLeft(Card)))
            {
                // Clearing the animations first lets the SetLeft and SetTop calls take effect,
                // because a held animation value would otherwise hide them.
                Card.BeginAnimation(Canvas.LeftProperty, null);
                Card.BeginAnimation(Canvas.TopProperty, null);
                Canvas.SetLeft(Card, x);
                Canvas.SetTop(Card, y);
                return;
            }
            // Between steps the card slides from where it was to its new spot,
            // rather than cutting.
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            Card.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(x, TimeSpan.FromMilliseconds(280)) { EasingFunction = easing });
            Card.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(y, TimeSpan.FromMilliseconds(280)) { EasingFunction = easing });
            Card.BeginAnimation(OpacityProperty, new DoubleAnimation(0.3, 1,
                TimeSpan.FromMilliseconds(260)));
        }

        /// <summary>The ring pulses gently in size and glow.</summary>
        void Breathe()
        {
            var pulse = new DoubleAnimation(1, 1.03, TimeSpan.FromMilliseconds(800))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase()
            };
            RingScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            // Each property gets its own copy of the animation.
            RingScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse.Clone());
            RingGlow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,
                new DoubleAnimation(0.45, 0.95, TimeSpan.FromMilliseconds(800))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        }

        /// <summary>
        /// Finds a visible, laid-out element by name anywhere in the visual tree
        /// below <paramref name="root"/>, skipping the tour overlay itself.
        /// </summary>
        static FrameworkElement? Find(DependencyObject? root, string name)
        {
            // A null root, such as a control that is not in a window, finds nothing.
            if (root is null) return null;
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                // The overlay is skipped so that its own named parts are never taken as targets.
                if (child is TourOverlay) continue;
                if (child is FrameworkElement fe && fe.Name == name && fe.IsVisible
                    && fe.ActualWidth > 0 && fe.ActualHeight > 0)
                    return fe;
                // The search is depth-first, so the first match in tree order wins when a name is
                // used more than once.
                if (Find(child, name) is { } nested) return nested;
            }
            return null;
        }

        void Go(int index)
        {
            // Going back past the first step does nothing. Going past the last step closes the
            // tour.
            if (index < 0)
                return;
            if (index >= Steps.Count)
            {
                Close();
                return;
            }
            _index = index;
            Render();
        }

        public void Close()
        {
            // Calling Close again while already closed does nothing and does not raise Closed a
            // second time.
            if (!IsOpen) return;
            var mine = _opened;
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
            fade.Completed += (_, _) =>
            {
                // A Start Tour repeat while this is still fading out opens a new
                // one; hiding then would hide it rather than end this.
                if (mine != _opened) return;
                Visibility = Visibility.Collapsed;
                RingScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                RingScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                RingGlow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, null);
            };
            RootGrid.BeginAnimation(OpacityProperty, fade);
            // Closed is raised right away, without waiting for the fade to finish.
            Closed?.Invoke();
        }

        void OnNextClicked(object sender, RoutedEventArgs e) => Go(_index + 1);
        void OnBackClicked(object sender, RoutedEventArgs e) => Go(_index - 1);
        void OnSkipClicked(object sender, RoutedEventArgs e) => Close();

        void OnKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.Right:
                case Key.Enter: Go(_index + 1); break;
                // The Left key follows the same rule as the Back button.
                case Key.Left: if (_index > 1) Go(_index - 1); break;
                // Keys that are not handled here keep bubbling to the rest of the app.
                default: return;
            }
            e.Handled = true;
        }

        /// <summary>A stop on the tour and the thing it lights up. <paramref name="Target"/>
        /// is an element name in the window, or null for no mask at all.</summary>
        public sealed record Step(string? Target, string Glyph, Func<string> Title, Func<string> Body);
    }
}
