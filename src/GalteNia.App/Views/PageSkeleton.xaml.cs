/*
 * Builds one translucent horizontal gradient, paints it on every Border tagged "Block" in its
 * logical tree, and slides it across by animating its relative transform while the control is
 * visible. Show makes it appear at once; Hide fades it out over 180 ms and then collapses it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalteNia.App.Views;

/// <summary>
/// The placeholder a page shows while it composes.
/// <para>
/// A shine sweeps across the placeholder blocks while it is visible, and it
/// fades out when the content is ready.
/// </para>
/// </summary>
public partial class PageSkeleton : System.Windows.Controls.UserControl
{
    private readonly TranslateTransform _move;

    public PageSkeleton()
    {
        InitializeComponent();

        // Offsets are in brush-relative units: -1 puts the bright middle one full width to the
        // left, off the block.
        _move = new TranslateTransform(-1, 0);
        var highlight = new LinearGradientBrush
        {
            StartPoint = new Point(0, .5),
            EndPoint = new Point(1, .5),
            RelativeTransform = _move,
        };
        highlight.GradientStops.Add(new GradientStop(Color.FromArgb(22, 128, 136, 132), 0));
        // The more opaque green middle stop forms the shine; both edge stops are identical so the
        // band blends out.
        highlight.GradientStops.Add(new GradientStop(Color.FromArgb(52, 20, 181, 126), .5));
        highlight.GradientStops.Add(new GradientStop(Color.FromArgb(22, 128, 136, 132), 1));
        Paint(this, highlight);

        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                // Moving from -1 to 1 over 1.3 seconds carries the shine across a block once per
                // cycle, forever.
                _move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-1, 1, TimeSpan.FromMilliseconds(1300))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                });
            }
            else
            {
                // Removing the animation while hidden keeps it from running unseen.
                _move.BeginAnimation(TranslateTransform.XProperty, null);
            }
        };
    }

    private static void Paint(DependencyObject root, Brush brush)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            // All tagged blocks share one brush and one transform, so the shine moves across them
            // in step.
            if (child is Border block && block.Tag as string == "Block")
            {
                block.Background = brush;
            }
            if (child is DependencyObject node)
            {
                // Recurses into every child, painted blocks included, to reach nested blocks.
                Paint(node, brush);
            }
        }
    }

    public bool IsOpen => Visibility == Visibility.Visible;

    public void Show()
    {
        // A running fade would keep overriding the local value, so it is cleared before opacity is
        // set to 1.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        Visibility = Visibility.Visible;
    }

    public void Hide()
    {
        if (!IsOpen)
        {
            return;
        }
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        // Collapses only if opacity really reached near zero, leaving the skeleton visible if it
        // was shown again meanwhile.
        fade.Completed += (_, _) => { if (Opacity < .05) Visibility = Visibility.Collapsed; };
        BeginAnimation(OpacityProperty, fade);
    }
}
