using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace GalteNia.App.Controls;

/// <summary>
/// Attached geometry clip that rounds a FrameworkElement's corners from ITS OWN actual size.
/// A radius of 0 on a Border takes the border's top-left corner radius; a negative radius
/// removes the clip. Re-clips on load and on size change.
/// </summary>
public static class RoundClip
{
    /// <summary>
    /// The default of -1 means an element without this property set is never clipped.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached("Radius", typeof(double), typeof(RoundClip),
            new PropertyMetadata(-1d, OnChanged));

    public static double GetRadius(DependencyObject d) => (double)d.GetValue(RadiusProperty);
    public static void SetRadius(DependencyObject d, double value) => d.SetValue(RadiusProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        // Detach both handlers first so that setting the radius again never stacks duplicate
        // subscriptions, and so that a negative value leaves no handlers attached.
        fe.SizeChanged -= OnSize;
        fe.Loaded -= OnLoaded;
        if ((double)e.NewValue < 0)
        {
            fe.ClearValue(UIElement.ClipProperty);
            return;
        }
        fe.SizeChanged += OnSize;
        fe.Loaded += OnLoaded;
        Apply(fe);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) => Apply((FrameworkElement)sender);
    private static void OnSize(object sender, SizeChangedEventArgs e) => Apply((FrameworkElement)sender);

    private static void Apply(FrameworkElement fe)
    {
        var w = fe.ActualWidth;
        var h = fe.ActualHeight;
        // Before layout the actual size is 0. Skipping here is harmless because Loaded or
        // SizeChanged calls this again once a real size exists.
        if (w <= 0 || h <= 0) return;
        var r = GetRadius(fe);
        // A single radius is used for all four corners, so only the border's top-left corner
        // radius is honoured.
        if (r == 0 && fe is Border b) r = b.CornerRadius.TopLeft;
        var geo = new RectangleGeometry(new Rect(0, 0, w, h), r, r);
        // A new frozen geometry is built on every resize rather than mutating the old one.
        geo.Freeze();
        fe.Clip = geo;
    }
}
