/*
 * Gives every Border tagged "Block" in the control's logical tree one shared gradient brush, then
 * slides that brush while the control is visible. The animation is attached when IsVisible turns
 * true and removed when it turns false. Show and Hide switch visibility, and Hide fades opacity
 * out before collapsing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalteNia.App.Views {
    /// Animated placeholder shimmer shown while pages load — each screen declares its own grey
    /// blocks (Tag="Block"); this repaints them once with a single sweeping highlight, so there is
    /// one animation at a time no matter how long the load takes.
    public partial class PageSkeleton : UserControl {
        /// <summary>
        /// Every painted block shares this transform through the brush's RelativeTransform, so
        /// animating this one X value moves the highlight across all blocks together.
        /// </summary>
        private readonly TranslateTransform _move;

        public PageSkeleton() {
            InitializeComponent();
            // X is in brush-relative units: -1 puts the band one full width left of each block,
            // and the animation carries it to 1, one full width right.
            _move = new TranslateTransform(-1, 0);
            var band = new LinearGradientBrush {
                StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
                RelativeTransform = _move,
            };
            // The outer stops share one faint colour and the middle stop is more opaque, so the
            // edges blend into the base and only the centre stands out.
            band.GradientStops.Add(new GradientStop(Color.FromArgb(0x16, 0x80, 0x88, 0x84), 0));
            band.GradientStops.Add(new GradientStop(Color.FromArgb(0x34, 0x14, 0xB5, 0x7E), 0.5));
            band.GradientStops.Add(new GradientStop(Color.FromArgb(0x16, 0x80, 0x88, 0x84), 1));
            // The tree is walked only here in the constructor, so Borders added to the tree later
            // are not repainted.
            Paint(this, band);
            IsVisibleChanged += (_, _) => {
                if (IsVisible)
                    _move.BeginAnimation(TranslateTransform.XProperty,
                        new DoubleAnimation(-1, 1, TimeSpan.FromMilliseconds(1300)) { RepeatBehavior = RepeatBehavior.Forever });
                else _move.BeginAnimation(TranslateTransform.XProperty, null);   // closed: idle
            };
        }

        private static void Paint(DependencyObject root, System.Windows.Media.Brush brush) {
            foreach (var child in LogicalTreeHelper.GetChildren(root)) {
                if (child is Border b && b.Tag is "Block") b.Background = brush;
                if (child is DependencyObject d) Paint(d, brush);
            }
        }

        public bool IsOpen => Visibility == Visibility.Visible;

        /// <summary>
        /// The opacity animation must be cleared first, because an unfinished Hide fade would
        /// otherwise keep overriding the local Opacity of 1.
        /// </summary>
        public void Show() { BeginAnimation(OpacityProperty, null); Opacity = 1; Visibility = Visibility.Visible; }

        public void Hide() {
            if (!IsOpen) return;
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
            // This check lets a Show that arrives during the fade keep the control visible.
            fade.Completed += (_, _) => { if (Opacity < 0.05) Visibility = Visibility.Collapsed; };
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
