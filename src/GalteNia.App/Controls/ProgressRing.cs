using System.Windows;
using System.Windows.Media;

namespace GalteNia.App.Controls;

/// <summary>
/// A circular progress indicator: a full track circle with an arc over it, clockwise from the top,
/// for Value out of 100. Thickness is the stroke width of both.
/// </summary>
public sealed class ProgressRing : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(ProgressRing),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(ProgressRing),
            new FrameworkPropertyMetadata(4d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IndicatorBrushProperty =
        DependencyProperty.Register(nameof(IndicatorBrush), typeof(Brush), typeof(ProgressRing),
            new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(ProgressRing),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>0 to 100; values outside are clamped when drawn.</summary>
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public Brush IndicatorBrush { get => (Brush)GetValue(IndicatorBrushProperty); set => SetValue(IndicatorBrushProperty, value); }
    public Brush? TrackBrush { get => (Brush?)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var t = Thickness;
        // The stroke is centred on the circle, so the radius is half the smaller side less one
        // stroke width, keeping it inside the bounds. A 100×60 ring with Thickness 4 gets r = 28
        // and reaches out to 30.
        var r = (Math.Min(ActualWidth, ActualHeight) - t) / 2;
        // Before layout, or when the box is no larger than the stroke, nothing is drawn, not even
        // the track.
        if (r <= 0) return;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        if (TrackBrush is { } track) dc.DrawEllipse(null, new Pen(track, t), c, r, r);

        var f = Math.Clamp(Value / 100.0, 0, 1);
        if (f <= 0) return;
        var pen = new Pen(IndicatorBrush, t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A full turn is drawn as an ellipse because an arc whose end equals its start draws
        // nothing.
        if (f >= 1)
        {
            dc.DrawEllipse(null, pen, c, r, r);
            return;
        }
        var a = f * 2 * Math.PI;
        var start = new Point(c.X, c.Y - r);
        // The angle runs clockwise from the top, and screen y grows downward. f = 0.25 gives a =
        // π/2 and ends at the right-hand side, (c.X + r, c.Y).
        var end = new Point(c.X + r * Math.Sin(a), c.Y - r * Math.Cos(a));
        var fig = new PathFigure { StartPoint = start, IsFilled = false };
        // Past half, the large-arc flag makes the arc take the long way round.
        fig.Segments.Add(new ArcSegment(end, new Size(r, r), 0, f > 0.5, SweepDirection.Clockwise, true));
        dc.DrawGeometry(null, pen, new PathGeometry([fig]));
    }
}
