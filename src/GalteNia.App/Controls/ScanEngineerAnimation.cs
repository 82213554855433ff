using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace GalteNia.App.Controls;

/// <summary>
/// The Scan screen hero illustration: an engineer beside a phone on a desk, a cable runs
/// from the phone to the computer, and a magnifier passes over the phone while four data
/// chips (Photos, Messages, Contacts, Call logs) fill their count bars as they're "found".
/// Nine seconds, looping, all resource brushes — no external artwork (one icon-font glyph
/// per chip only). Drawn inside a Viewbox at its native 520x360.
/// </summary>
public sealed class ScanEngineerAnimation : ContentControl
{
    private const double W = 520, H = 360;
    private static Brush B(string key) => (Brush)Application.Current.FindResource(key);
    private static FontFamily IconFont => (FontFamily)Application.Current.FindResource("IconFont");

    // Icon-font glyph text by resource key.
    private static string Glyph(string key) => (string)Application.Current.FindResource(key);

    private readonly Storyboard _story;
    private readonly Canvas _canvas;
    private bool _started;

    public ScanEngineerAnimation()
    {
        _story = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        _canvas = new Canvas { Width = W, Height = H };
        Focusable = false;
        IsTabStop = false;
        Content = new Viewbox { Child = _canvas, Stretch = Stretch.Uniform };
        Build();
        Loaded += (_, _) => Start();
        // Clearing the flag lets a later Loaded begin the storyboard again from the start.
        Unloaded += (_, _) => { _story.Stop(_canvas); _started = false; };
        IsVisibleChanged += (_, e) =>
        {
            // Until Start has begun the storyboard, there is nothing to pause or resume.
            if (!_started) return;
            if ((bool)e.NewValue) _story.Resume(_canvas); else _story.Pause(_canvas);
        };
    }

    private void Start()
    {
        if (_started) return;
        _started = true;
        // The storyboard must begin as controllable; otherwise the later Pause, Resume, Seek and
        // Stop calls on the canvas have no effect.
        _story.Begin(_canvas, true);
        if (Environment.GetCommandLineArgs().Contains("--snapshot"))
        {
            // The seek time is parsed with the invariant culture so that "4.2" reads the same in
            // any locale. A missing or unparsable value falls back to 4.2 s.
            var at = double.TryParse(Environment.GetEnvironmentVariable("MR_SCAN_ANIM_AT"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t) ? t : 4.2;
            _story.Seek(_canvas, TimeSpan.FromSeconds(at), TimeSeekOrigin.BeginTime);
            // Snapshot mode holds one fixed frame so that captures stay repeatable.
            _story.Pause(_canvas);
        }
    }

    private void Add(UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        _canvas.Children.Add(e);
    }

    private void Build()
    {
        _canvas.Children.Clear();
        // Desk surface.
        var desk = new Rectangle { Width = W, Height = 10, RadiusX = 4, RadiusY = 4, Fill = B("DividerBrush"), Opacity = 0.9 };
        Add(desk, 0, 300);

        // Computer monitor (the app window the cable runs to).
        var monitor = new Rectangle { Width = 150, Height = 96, RadiusX = 10, RadiusY = 10, Fill = B("SurfaceBrush"), Stroke = B("BorderBrush"), StrokeThickness = 1 };
        Add(monitor, 300, 206);

        // Engineer: head, torso, arm + hand (arm swings while the user plugs the cable in).
        var head = new Ellipse { Width = 40, Height = 40, Fill = B("AccentBrush") };
        Add(head, 70, 150);
        var torso = new Rectangle { Width = 86, Height = 90, RadiusX = 26, RadiusY = 26, Fill = B("AccentGradientBrush") };
        Add(torso, 47, 196);
        var arm = new Border { Width = 70, Height = 16, CornerRadius = new CornerRadius(8), Background = B("AccentBrush"), RenderTransformOrigin = new Point(0.1, 0.5) };
        var armRotate = new RotateTransform(-8);
        arm.RenderTransform = armRotate;
        Add(arm, 118, 214);
        Animate(armRotate, RotateTransform.AngleProperty, (0, -8), (1.1, 10), (2.2, -8), (9, -8));

        // Phone pedestal connecting phone to desk.
        var pedestal = new Rectangle { Width = 84, Height = 12, RadiusX = 6, RadiusY = 6, Fill = B("BorderBrush") };
        Add(pedestal, 243, 280);

        // Phone body + screen + a scan line that sweeps while the magnifier passes.
        var body = new Rectangle { Width = 70, Height = 132, RadiusX = 12, RadiusY = 12, Fill = B("PhoneBodyBrush"), Stroke = B("PhoneFrameBrush"), StrokeThickness = 3 };
        Add(body, 250, 150);
        var screen = new Rectangle { Width = 56, Height = 108, RadiusX = 5, RadiusY = 5, Fill = B("PhoneScreenBrush") };
        Add(screen, 257, 162);
        var scanBand = new Rectangle { Width = 56, Height = 26, Fill = B("AccentBrush"), Opacity = 0.22 };
        var scanLine = new Rectangle { Width = 56, Height = 3, Fill = B("AccentBrush") };
        // This clip matches the screen's size and 5 px radius so the sweep never paints outside
        // the rounded screen.
        var clip = new RectangleGeometry(new Rect(0, 0, 56, 108), 5, 5);
        var layer = new Canvas { Width = 56, Height = 108, Clip = clip };
        layer.Children.Add(scanBand);
        layer.Children.Add(scanLine);
        Add(layer, 257, 162);
        // The band's top runs 0 to 82 and back, and 82 + 26 = 108, the screen height. The line
        // likewise peaks at 105 + 3 = 108.
        Animate(scanBand, Canvas.TopProperty, (0, 0), (2.4, 82), (4.8, 0), (9, 0));
        Animate(scanLine, Canvas.TopProperty, (0, 0), (2.4, 105), (4.8, 0), (9, 0));

        // Magnifier (ring + handle) sweeps across the phone.
        var lensGroup = new Grid { Width = 46, Height = 46 };
        var ring = new Ellipse { Width = 40, Height = 40, Stroke = B("TextPrimaryBrush"), StrokeThickness = 3, Fill = B("GlassBrush") };
        lensGroup.Children.Add(ring);
        var handle = new Rectangle { Width = 6, Height = 16, RadiusX = 3, RadiusY = 3, Fill = B("TextPrimaryBrush"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 2, -6) };
        var handleRotate = new RotateTransform(45) { CenterX = 3, CenterY = 8 };
        handle.RenderTransform = handleRotate;
        lensGroup.Children.Add(handle);
        Add(lensGroup, 300, 150);
        // The lens follows the same 2.4 s down and up timing as the scan band.
        Animate(lensGroup, Canvas.TopProperty, (0, 144), (2.4, 212), (4.8, 144), (9, 144));

        // USB cable from the phone to the computer.
        var cable = new System.Windows.Shapes.Path { Stroke = B("TextTertiaryBrush"), StrokeThickness = 4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        // The cable is added directly in canvas coordinates rather than through Add. It runs from
        // the phone's right edge (x 320) to the monitor.
        cable.Data = Geometry.Parse("M 320 272 C 370 302, 360 300, 375 250");
        _canvas.Children.Add(cable);

        // Four data chips, each with a count bar that fills while scanning.
        var chips = new[] { ("IconPhoto", "AccentBrush", "Photos"), ("IconMessage", "InfoBrush", "Messages"), ("IconContact", "PurpleBrush", "Contacts"), ("IconCall", "SuccessBrush", "Call logs") };
        const double chipX = 356; const double chipY0 = 70; const double chipStep = 44;
        for (int i = 0; i < chips.Length; i++)
        {
            var (glyphKey, colorKey, title) = chips[i];
            // Rows fall at 70, 114, 158 and 202, and each 36 px card leaves an 8 px gap.
            var y = chipY0 + i * chipStep;
            var card = new Border { Width = 150, Height = 36, CornerRadius = new CornerRadius(10), Background = B("SurfaceBrush"), BorderBrush = B("BorderBrush"), BorderThickness = new Thickness(1) };
            Add(card, chipX, y);
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(new TextBlock { Text = Glyph(glyphKey), FontFamily = IconFont, FontSize = 17, Foreground = B(colorKey), Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            inner.Children.Add(new TextBlock { Text = title, FontSize = 13, Foreground = B("TextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
            Add(inner, chipX, y + 8);
            var count = new Rectangle { Width = 0, Height = 4, RadiusX = 2, RadiusY = 2, Fill = B(colorKey) };
            // A 120 px bar starting 10 px in ends at 130, inside the 150 px card.
            Add(count, chipX + 10, y + 28);
            // The counters start at 1.2, 2.5, 3.8 and 5.1 s. The last one fills by 7.5 s, inside
            // the 9 s loop.
            var t0 = 1.2 + i * 1.3; // chip brightens the instant its counter starts
            Animate(count, FrameworkElement.WidthProperty, (0, 0), (t0, 0), (t0 + 2.4, 120), (9, 120));
            Animate(card, UIElement.OpacityProperty, (0, 0.6), (t0, 0.6), (t0 + 0.25, 1), (9, 1));
        }

        // Data lane animation: small dots travel from the phone to each chip.
        for (int i = 0; i < 4; i++)
        {
            // This loop count must match the four entries in the chips array.
            var dot = new Ellipse { Width = 10, Height = 10, Fill = B(chips[i].Item2) };
            // The 0,0 position is always overridden by the Left and Top animations.
            Add(dot, 0, 0);
            // Dots leave at 0.4, 1.0, 1.6 and 2.2 s. Each reaches its chip after 1.1 s and snaps
            // back during the 0.1 s fade-out.
            var t0 = 0.4 + i * 0.6;
            Animate(dot, Canvas.LeftProperty, (0, 310), (t0, 310), (t0 + 1.1, chipX + 18), (t0 + 1.15, 310), (9, 310));
            Animate(dot, Canvas.TopProperty, (0, 258), (t0, 258), (t0 + 1.1, chipY0 + i * chipStep + 14), (t0 + 1.15, 258), (9, 258));
            Animate(dot, UIElement.OpacityProperty, (0, 0), (t0, 0), (t0 + 0.05, 1), (t0 + 1.05, 1), (t0 + 1.15, 0), (9, 0));
        }

        // Scan phase label followed by a pulsing ellipsis.
        var label = new TextBlock { Text = GalteNia.App.Localization.Loc.Label("Scanning the device safely"), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = B("TextSecondaryBrush") };
        Add(label, 47, 312);
        var pulse = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = B("AccentTextBrush") };
        Add(pulse, 232, 312);
        Animate(pulse, UIElement.OpacityProperty, (0, 0.25), (1, 1), (2, 0.25), (9, 0.25));
        pulse.Text = "•••";
    }

    private static readonly Duration Loop = new(TimeSpan.FromSeconds(9));

    private static (double T, double V) Key(double t, double v) => (t, v);

    // Builds one keyframe-timeline animation and registers it on the story.
    private void Animate(DependencyObject target, DependencyProperty prop, params (double T, double V)[] keys)
    {
        var anim = new DoubleAnimationUsingKeyFrames { Duration = Loop };
        // Every animation spans the shared 9 s loop. A final key at 9 holds the value until the
        // loop restarts, so no key should lie past 9 s.
        foreach (var (t, v) in keys) anim.KeyFrames.Add(new LinearDoubleKeyFrame(v, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t))));
        // Targeting by object reference needs no element names or name scope.
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, new PropertyPath(prop));
        _story.Children.Add(anim);
    }
}
