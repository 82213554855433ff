using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using GalteNia.App.Localization;

namespace GalteNia.App.Controls;

/// <summary>
/// A code‑built storyboard that loops the story of what happens when a user
/// plugs their device into the computer: install the small transfer agent,
/// then pull contacts, calls and messages straight across.
///
/// The whole timeline is one shared <see cref="Storyboard"/>, so adding a new
/// beat is just another <see cref="Animate"/> call. Geometry is laid out once
/// on a fixed canvas and scaled to fit.
/// </summary>
public sealed class AgentFlowAnimation : ContentControl
{
    /// <summary>
    /// All Place coordinates below are in this 320×560 space; the Viewbox scales it, so the numbers
    /// never change with the window size.
    /// </summary>
    const double W = 320, H = 560;

    /// <summary>
    /// Icon font and glyphs taken from the application's resources.
    /// </summary>
    static FontFamily IconFont => (FontFamily)Application.Current.FindResource("IconFont");
    static string Glyph(string key) => (string)Application.Current.FindResource(key);

    enum Ease { None, InOut, Out, Back }

    /// <summary>Ten seconds of activity, then a quiet beat before it repeats.</summary>
    static readonly Duration Loop = new(TimeSpan.FromSeconds(10.5));

    /// <summary>
    /// The storyboard repeats forever, so every track must end at a state that matches its 0 s key,
    /// or the loop restart will visibly jump.
    /// </summary>
    readonly Storyboard _story = new() { RepeatBehavior = RepeatBehavior.Forever };
    readonly Canvas _canvas = new() { Width = W, Height = H };
    bool _started;

    public AgentFlowAnimation()
    {
        Focusable = false;
        IsTabStop = false;
        // Scale the fixed 320×560 canvas to fit the control.
        Content = new Viewbox { Child = _canvas };

        Build();

        Loaded += (_, _) => Start();
        // Resetting _started lets a later Loaded, for example after re-parenting, begin the
        // storyboard again.
        Unloaded += (_, _) => { _story.Stop(_canvas); _started = false; };
        // Pause while hidden, resume when shown again.
        IsVisibleChanged += (_, e) =>
        {
            // Before Loaded has begun the storyboard there is no clock, so Pause or Resume would
            // have nothing to act on.
            if (!_started) return;
            if ((bool)e.NewValue) _story.Resume(_canvas); else _story.Pause(_canvas);
        };
    }

    void Start()
    {
        // Loaded can fire more than once; without the guard Begin would restart the loop from
        // zero.
        if (_started) return;
        _started = true;
        _story.Begin(_canvas, isControllable: true);

        // --snapshot: freeze mid‑progress & jump to a beat for a readable
        // capture. MR_AGENT_AT picks the moment in seconds (default 6 = during
        // contacts/calls/messages).
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--snapshot") >= 0)
        {
            // An unparsable or missing value falls back to 6 s; parsing is invariant so "6.5"
            // means the same on every machine.
            double at = double.TryParse(Environment.GetEnvironmentVariable("MR_AGENT_AT"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 6;
            // Seek must follow Begin, because a storyboard that has not started has no clock to
            // move; Pause then holds that frame.
            _story.Seek(_canvas, TimeSpan.FromSeconds(at), TimeSeekOrigin.BeginTime);
            _story.Pause(_canvas);
        }
    }

    void Build()
    {
        // The PC at the top, joined to the phone by a dashed cable whose
        // dashes keep flowing.
        var pc = new Border
        {
            Width = 120, Height = 70, CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(5),
            Child = new TextBlock { Text = Glyph("IconPc"), FontFamily = IconFont, FontSize = 30,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center },
        };
        pc.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        pc.SetResourceReference(Border.BorderBrushProperty, "TextPrimaryBrush");
        ((TextBlock)pc.Child).SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
        Place(pc, 100, 6);

        var stand = new Rectangle { Width = 50, Height = 6, RadiusX = 3, RadiusY = 3 };
        stand.SetResourceReference(Shape.FillProperty, "TextPrimaryBrush");
        Place(stand, 135, 78);

        var cable = new Line
        {
            X1 = 160, Y1 = 90, X2 = 160, Y2 = 150,
            StrokeThickness = 3, StrokeDashArray = new DoubleCollection { 1, 2.2 }, StrokeDashCap = PenLineCap.Round,
        };
        cable.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
        _canvas.Children.Add(cable);
        // The cable dash runs on its own clock outside _story, so Pause, Seek and snapshot mode
        // leave the cable still moving.
        var dash = new DoubleAnimation(0, -12, TimeSpan.FromSeconds(0.8))
        { RepeatBehavior = RepeatBehavior.Forever };
        cable.BeginAnimation(Shape.StrokeDashOffsetProperty, dash);

        // The phone: a dark body with a clipped screen inside it, where the
        // rest of the story plays out.
        var body = new Border
        {
            Width = 210, Height = 400, CornerRadius = new CornerRadius(36),
            Padding = new Thickness(8),
            Effect = new DropShadowEffect
            { BlurRadius = 30, ShadowDepth = 12, Direction = 270, Opacity = 0.25, Color = Colors.Black },
        };
        body.SetResourceReference(Border.BackgroundProperty, "PhoneBodyBrush");
        var screen = new Grid { ClipToBounds = true };
        var frame = new Border { CornerRadius = new CornerRadius(29), Child = screen };
        frame.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        body.Child = frame;
        Place(body, 55, 150);
        BuildScreen(screen);

        // The installer drops from the PC into the phone and fades out as it
        // arrives.
        var agent = Tile("IconDownload", 40, "AccentBrush", "OnAccentBrush");
        Place(agent, 140, 40);
        // The tile fades out at 1.30–1.45 s, just as the 1.40 s drop ends, so it never shows
        // resting inside the phone.
        Animate(agent, OpacityProperty,
            (0, 0), (0.15, 1), (1.30, 1), (1.45, 0), (10.5, 0));
        var drop = new TranslateTransform();
        agent.RenderTransform = drop;
        AnimatePath(agent, "(UIElement.RenderTransform).(TranslateTransform.Y)",
            (0, 0), (1.40, 170, Ease.InOut), (10.5, 170));

        // Contacts, calls and messages then leave the phone one after another,
        // converging as they rise to the PC.
        string[] fliers = { "IconContact", "IconCall", "IconMessage" };
        for (int i = 0; i < fliers.Length; i++)
        {
            var file = Tile(fliers[i], 36, "SurfaceBrush", "AccentTextBrush");
            // Rows are centred on x 142 and spaced 46 apart: i = 0, 1, 2 gives 96, 142, 188.
            Place(file, 142 + (i - 1) * 46, 300);
            file.RenderTransform = new TranslateTransform();

            // Flights start 0.25 s apart: 6.6, 6.85 and 7.1 s, so the last ends by 8.45 s, shortly
            // before the loop ends at 10.5 s.
            double start = 6.6 + i * 0.25;
            Animate(file, OpacityProperty,
                (0, 0), (start, 0), (start + 0.20, 1), (start + 1.10, 1), (start + 1.35, 0), (10.5, 0));
            AnimatePath(file, "(UIElement.RenderTransform).(TranslateTransform.Y)",
                (0, 0), (start, 0), (start + 1.30, -250, Ease.InOut), (10.5, -250));
            AnimatePath(file, "(UIElement.RenderTransform).(TranslateTransform.X)",
                (0, 0), (start, 0), (start + 1.30, -(i - 1) * 46, Ease.InOut), (10.5, -(i - 1) * 46));
        }
    }

    void BuildScreen(Grid screen)
    {
        // Front camera, so the phone reads as a phone rather than a remote.
        var lens = new System.Windows.Shapes.Ellipse
        {
            Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 0, 0),
        };
        lens.SetResourceReference(Shape.FillProperty, "PhoneBodyBrush");
        screen.Children.Add(lens);

        // ── beat 1: install the agent ──────────────────────────────
        var ring = new Grid { Width = 120, Height = 120, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 90, 0, 0) };
        var track = new System.Windows.Shapes.Ellipse { StrokeThickness = 10 };
        track.SetResourceReference(Shape.StrokeProperty, "TrackBrush");
        var bar = new ProgressRing { Thickness = 10 };
        bar.SetResourceReference(ProgressRing.IndicatorBrushProperty, "AccentBrush");
        bar.SetResourceReference(ProgressRing.TrackBrushProperty, "TrackBrush");
        var pct = Text("Installing", 13, FontWeights.SemiBold, "TextSecondaryBrush");
        pct.VerticalAlignment = VerticalAlignment.Center;
        pct.HorizontalAlignment = HorizontalAlignment.Center;
        ring.Children.Add(bar);
        ring.Children.Add(pct);
        screen.Children.Add(ring);

        // The progress ring is visible for about as long as it takes to fill —
        // from the moment the upload starts until the agent lands, so it is
        // never left on screen through beat two.
        Animate(ring, OpacityProperty,
            (0, 0), (1.3, 0), (1.5, 1), (2.9, 1), (3.1, 0), (10.5, 0));
        // Driven by the same storyboard (which is what Stop/Pause act on), so it
        // always finishes cleanly rather than racing the loop reset.
        Animate(bar, ProgressRing.ValueProperty,
            (0, 0), (1.4, 0), (2.8, 100, Ease.Out), (10.5, 100));

        // ── agent lands: bounce in, then collapse away. It lives only on the
        // transfer screen; once the copy is done the phone is left clean. ──
        var agentTile = new Border
        {
            Width = 86, Height = 86, CornerRadius = new CornerRadius(22),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 64, 0, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        agentTile.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        agentTile.Child = new System.Windows.Controls.Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/GalteNia.App;component/Assets/logo-3d.png")),
            Margin = new Thickness(6),
        };
        // Starting at zero scale keeps the tile invisible before 3.0 s without needing an opacity
        // track.
        var scale = new ScaleTransform(0, 0);
        agentTile.RenderTransform = scale;
        screen.Children.Add(agentTile);
        AnimatePath(agentTile, "(UIElement.RenderTransform).(ScaleTransform.ScaleX)",
            (0, 0), (3.0, 0), (3.45, 1, Ease.Back), (10.0, 1), (10.4, 0));
        AnimatePath(agentTile, "(UIElement.RenderTransform).(ScaleTransform.ScaleY)",
            (0, 0), (3.0, 0), (3.45, 1, Ease.Back), (10.0, 1), (10.4, 0));

        var name = Text("MRP-Agent", 16, FontWeights.Bold, "TextPrimaryBrush");
        name.VerticalAlignment = VerticalAlignment.Top;
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.Margin = new Thickness(0, 158, 0, 0);
        screen.Children.Add(name);
        // The name stays with the icon, so it disappears at the same moment
        // rather than hanging on once the title below takes over.
        Animate(name, OpacityProperty, (0, 0), (3.3, 0), (3.6, 1), (10.0, 1), (10.3, 0));

        string[] kinds = { "Contacts", "Call Logs", "Messages", "Calendar" };
        var list = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(18, 196, 18, 0) };
        screen.Children.Add(list);

        for (int i = 0; i < kinds.Length; i++)
        {
            // Rows arrive 0.55 s apart, at 3.8, 4.35, 4.9 and 5.45 s, each after the agent name is
            // visible at 3.6 s.
            double at = 3.8 + i * 0.55;
            var row = new Grid { Height = 34, Margin = new Thickness(0, 0, 0, 6) };
            var pill = new Border { CornerRadius = new CornerRadius(9) };
            pill.SetResourceReference(Border.BackgroundProperty, "SubtleFillBrush");
            row.Children.Add(pill);

            var label = Text(kinds[i], 13, FontWeights.SemiBold, "TextPrimaryBrush");
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(12, 0, 0, 0);
            row.Children.Add(label);

            var badge = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0),
                RenderTransformOrigin = new Point(0.5, 0.5),
                Child = new System.Windows.Controls.TextBlock
                { Text = Glyph("IconCheck"), FontFamily = IconFont, FontSize = 11, Foreground = Brushes.White,
                  HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            badge.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            var bscale = new ScaleTransform(0, 0);
            badge.RenderTransform = bscale;
            row.Children.Add(badge);

            list.Children.Add(row);

            // Each row slides in from the right in turn, ticking itself off as
            // it settles; the label travels with its own row.
            var slide = new TranslateTransform(24, 0);
            row.RenderTransform = slide;
            Animate(row, OpacityProperty,
                (0, 0), (at - 0.3, 0), (at, 1), (7.9, 1), (8.2, 0), (10.5, 0));
            AnimatePath(row, "(UIElement.RenderTransform).(TranslateTransform.X)",
                (0, 24), (at - 0.3, 24), (at, 0, Ease.Out), (10.5, 0));

            AnimatePath(badge, "(UIElement.RenderTransform).(ScaleTransform.ScaleX)",
                (0, 0), (at + 0.15, 0), (at + 0.45, 1, Ease.Back), (10.5, 1));
            AnimatePath(badge, "(UIElement.RenderTransform).(ScaleTransform.ScaleY)",
                (0, 0), (at + 0.15, 0), (at + 0.45, 1, Ease.Back), (10.5, 1));
        }

        // Arrived back on the PC.
        var done = new Border
        {
            Width = 170, Height = 46, CornerRadius = new CornerRadius(23),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 250, 0, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        done.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        var doneRow = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        doneRow.Children.Add(new TextBlock { Text = Glyph("IconCheck"), FontFamily = IconFont, FontSize = 13, Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        doneRow.Children.Add(new TextBlock { Text = Loc.Label("Sent To PC"), FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        done.Child = doneRow;
        // Starting at 0.6 matches the first key, so the Back ease grows the badge up to full size.
        var dscale = new ScaleTransform(0.6, 0.6);
        done.RenderTransform = dscale;
        screen.Children.Add(done);
        // The title appears once the rows have faded out.
        Animate(done, OpacityProperty, (0, 0), (8.2, 0), (8.5, 1), (10.0, 1), (10.3, 0));
        AnimatePath(done, "(UIElement.RenderTransform).(ScaleTransform.ScaleX)",
            (0, 0.6), (8.2, 0.6), (8.6, 1, Ease.Back), (10.5, 1));
        AnimatePath(done, "(UIElement.RenderTransform).(ScaleTransform.ScaleY)",
            (0, 0.6), (8.2, 0.6), (8.6, 1, Ease.Back), (10.5, 1));
    }

    void Place(UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        _canvas.Children.Add(e);
    }

    static Border Tile(string glyphKey, double size, string back, string fore)
    {
        // The corner radius grows with size (0.26 × 40 ≈ 10.4) so large and small tiles keep the
        // same shape.
        var b = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.26) };
        b.SetResourceReference(Border.BackgroundProperty, back);
        b.Effect = new DropShadowEffect
        { BlurRadius = 12, ShadowDepth = 3, Direction = 270, Opacity = 0.22, Color = Colors.Black };
        var g = new TextBlock { Text = Glyph(glyphKey), FontFamily = IconFont, FontSize = size * 0.45,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        g.SetResourceReference(TextBlock.ForegroundProperty, fore);
        b.Child = g;
        return b;
    }

    /// <summary>
    /// The text passed in is the English key handed to Loc.Label; the label shown is what Loc.Label
    /// returns.
    /// </summary>
    static TextBlock Text(string english, double size, FontWeight weight, string brushKey)
    {
        var t = new TextBlock { Text = Loc.Label(english), FontSize = size, FontWeight = weight };
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return t;
    }

    static IEasingFunction? EasingFor(Ease e) => e switch
    {
        Ease.InOut => new CubicEase { EasingMode = EasingMode.EaseInOut },
        Ease.Out => new CubicEase { EasingMode = EasingMode.EaseOut },
        Ease.Back => new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.45 },
        _ => null,
    };

    /// <summary>
    /// Like <see cref="Animate"/>, but targets a property *path* (such as a
    /// value on the element's render transform) instead of a dependency property.
    /// </summary>
    void AnimatePath(UIElement target, string path, params object[] keys)
    {
        // Key frames are built against Opacity first so tuple parsing lives in one place; only the
        // target property differs between the two helpers.
        Animate(target, UIElement.OpacityProperty, keys);   // build the keyframes, then retarget them
        // Animate always appends its animation as the last child, so [^1] is the one just built;
        // the OpacityProperty target is only a placeholder that the next line overwrites with the
        // path.
        var added = (DoubleAnimationUsingKeyFrames)_story.Children[^1];
        Storyboard.SetTargetProperty(added, new PropertyPath(path));
    }

    /// <summary>Animates one dependency property of one element across the whole loop.</summary>
    void Animate(DependencyObject target, DependencyProperty prop, params object[] keys)
    {
        // Every animation spans the full 10.5 s loop, so all tracks repeat in step under the
        // storyboard's Forever behaviour; a key past 10.5 s would be clipped when the loop
        // restarts.
        var anim = new DoubleAnimationUsingKeyFrames { Duration = Loop };
        foreach (var k in keys)
        {
            // Each key is a tuple (seconds, value[, Ease]); anything else, or a tuple shorter than
            // two items, throws while the control is being constructed, not during playback.
            if (k is not System.Runtime.CompilerServices.ITuple t || t.Length < 2)
                throw new ArgumentException("key frame must be (time, value[, ease])");
            // Times and values may be ints or doubles in the tuples; invariant culture keeps the
            // conversion independent of the user's locale.
            double at = Convert.ToDouble(t[0], CultureInfo.InvariantCulture);
            double to = Convert.ToDouble(t[1], CultureInfo.InvariantCulture);
            // A third item that is not an Ease is silently treated as linear rather than rejected.
            var ease = t.Length > 2 && t[2] is Ease e ? e : Ease.None;
            // Each frame's easing shapes the segment leading into it, so (1.40, 170, Ease.InOut)
            // eases the drop from 0 s up to 1.40 s.
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(at)), EasingFor(ease)));
        }
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, new PropertyPath(prop));
        _story.Children.Add(anim);
    }
}
