using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using GalteNia.App.Converters;

namespace GalteNia.App.Controls;

/// <summary>
/// The copy animation: a phone (source) on the left, a laptop on the right, and a band
/// of documents that crosses the gap in an arc — swelling and tilting a little as it
/// goes — while the tiles on the laptop's screen fill in with progress.
///
/// It follows <see cref="SystemParameters.ClientAreaAnimation"/>: with animation off it
/// draws one settled frame and asks for no more.
/// </summary>
public sealed class CopyFlow : FrameworkElement
{
    public static readonly DependencyProperty IsRunningProperty = DependencyProperty.Register(
        nameof(IsRunning), typeof(bool), typeof(CopyFlow),
        new PropertyMetadata(false, (d, _) => ((CopyFlow)d).UpdateClock()));

    /// <summary>0–100. Drives how much of the panel has filled.</summary>
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(CopyFlow),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender,
            (d, e) => ((CopyFlow)d).OnProgress((double)e.OldValue, (double)e.NewValue)));

    /// <summary>
    /// What the band is carrying. Optional: left unbound, the band shows generic documents.
    /// </summary>
    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(System.Collections.IEnumerable), typeof(CopyFlow),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SourceLabelProperty = DependencyProperty.Register(
        nameof(SourceLabel), typeof(string), typeof(CopyFlow),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TargetLabelProperty = DependencyProperty.Register(
        nameof(TargetLabel), typeof(string), typeof(CopyFlow),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public bool IsRunning { get => (bool)GetValue(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public System.Collections.IEnumerable? Items { get => (System.Collections.IEnumerable?)GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }
    public string SourceLabel { get => (string)GetValue(SourceLabelProperty); set => SetValue(SourceLabelProperty, value); }
    public string TargetLabel { get => (string)GetValue(TargetLabelProperty); set => SetValue(TargetLabelProperty, value); }

    private const int Chips = 6;
    private const double Period = 2.8;
    private const int TileCols = 8;
    private const int TileRows = 4;

    private readonly Stopwatch _clock = new();
    private bool _hooked;
    private double _frozenAt = 0.9;
    /// <summary>
    /// Starting well in the past makes the settle factor 0 until the first real fill, so no tile
    /// pulses at startup.
    /// </summary>
    private double _lastTileChange = -10;
    private readonly Dictionary<string, ImageSource?> _thumbs = new(StringComparer.OrdinalIgnoreCase);

    public CopyFlow()
    {
        IsVisibleChanged += (_, _) => UpdateClock();
        Loaded += (_, _) => UpdateClock();
        // A static event like CompositionTarget.Rendering holds the control alive, so it must be
        // detached when the control is unloaded.
        Unloaded += (_, _) => Unhook();
    }

    /// <summary>
    /// Once the stopwatch has run, its elapsed time is the clock even while stopped, so a paused
    /// animation holds the frame it stopped on. A control that has never run shows a fixed frame at
    /// 0.9 s instead of every chip sitting at the start of its lap.
    /// </summary>
    private double Now => _clock.IsRunning || _clock.ElapsedTicks > 0 ? _clock.Elapsed.TotalSeconds : _frozenAt;

    private void UpdateClock()
    {
        // Animation needs all four conditions. Losing any one stops the clock and unhooks the
        // per-frame redraw, so a hidden or unloaded control costs nothing per frame.
        var animate = IsRunning && IsVisible && IsLoaded && SystemParameters.ClientAreaAnimation;
        if (animate)
        {
            if (!_clock.IsRunning) _clock.Start();
            // The flag keeps the Rendering handler from being attached twice, which would double
            // the redraw rate and leave one handler behind after Unhook.
            if (!_hooked) { CompositionTarget.Rendering += OnFrame; _hooked = true; }
        }
        else
        {
            _clock.Stop();
            Unhook();
        }
        InvalidateVisual();
    }

    private void Unhook()
    {
        if (!_hooked) return;
        CompositionTarget.Rendering -= OnFrame;
        _hooked = false;
    }

    private void OnFrame(object? sender, EventArgs e) => InvalidateVisual();

    /// <summary>
    /// Progress only ever walks forward in the real run, so a strictly larger value means
    /// at least one more tile filled — which is what earns the "just changed" pulse.
    /// </summary>
    private void OnProgress(double oldValue, double newValue)
    {
        // Uses the same rounding as the tile sheet in DrawLaptop, so the pulse fires exactly when
        // a tile visibly appears. At 32 tiles, 3% becomes 0.96 and rounds to 1.
        int Filled(double p) => (int)Math.Round(Math.Clamp(p, 0, 100) / 100.0 * (TileCols * TileRows));
        // Only an increase counts. A reset to a lower value leaves the last pulse time alone, so a
        // tile never pulses on its way out.
        if (Filled(newValue) > Filled(oldValue)) _lastTileChange = Now;
    }

    private Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    private static Color ColorOf(Brush b) => b is SolidColorBrush s ? s.Color : Colors.Gray;

    private static SolidColorBrush Alpha(Color c, double a)
    {
        var b = new SolidColorBrush(Color.FromArgb((byte)(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    // ---- easing ----------------------------------------------------------------

    /// <summary>Symmetric S-curve: starts lazily, accelerates, settles. Never a step.</summary>
    private static double Ease(double u) => u < 0.5 ? 4 * u * u * u : 1 - Math.Pow(-2 * u + 2, 3) / 2;

    /// <summary>Fade in over ~10% of the lap and out over the last ~8%, so the loop never pops.</summary>
    private static double Fade(double u) => Math.Min(1, u / 0.10) * Math.Min(1, (1 - u) / 0.08);

    // ---- drawing ----------------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        // Below 20 px the scaled metrics collapse, so nothing is drawn.
        if (ActualWidth < 20 || ActualHeight < 20) return;

        double t = Now;
        // The layout is designed at 360×180. The smaller ratio keeps everything in proportion and
        // inside the bounds.
        double s = Math.Min(ActualWidth / 360, ActualHeight / 180);   // scale all metrics together

        var stroke = Res("CF.Stroke", Brushes.LightGray);
        var panel = Res("CF.Panel", Brushes.GhostWhite);
        var accent = ColorOf(Res("Brush.Accent", Brushes.Gray));

        DrawGlow(dc, new Point(ActualWidth * 0.25, ActualHeight * 0.55), ActualHeight * 0.5, accent, 0.12);
        DrawGlow(dc, new Point(ActualWidth * 0.76, ActualHeight * 0.50), ActualHeight * 0.55, accent, 0.10);

        double phoneW = 64 * s, phoneH = 112 * s;
        var phone = new Rect(ActualWidth * 0.085 + 20 * s, ActualHeight / 2 - phoneH / 2, phoneW, phoneH);
        DrawPhone(dc, phone, panel, accent, t, s);

        double laptopW = 132 * s, laptopH = 92 * s;
        var screen = new Rect(ActualWidth * 0.92 - laptopW - 28 * s,
                              ActualHeight / 2 - 30 * s,
                              laptopW, laptopH);
        DrawLaptop(dc, screen, stroke, panel, panel, stroke, Alpha(ColorOf(stroke), 0.5), accent, t, s);

        for (int i = 0; i < Chips; i++)
        {
            // Each chip is offset by 1/Chips of a lap, so the six spread evenly along the path.
            // The double modulo keeps u in [0, 1) even if t were negative. For example, at t = 1.4
            // and i = 2: 0.5 + 0.333 = 0.833.
            double u = ((t / Period + i / (double)Chips) % 1 + 1) % 1;

            // Where the documents are right now — this is what the glow blooms around.
            var from = new Point(phone.Right - 8 * s, phone.Top + phone.Height * (0.42 + 0.04 * i));
            var to = new Point(screen.Left + screen.Width * (0.5 + 0.13 * ((i % 3) - 1)),
                               screen.Top + screen.Height * (0.4 + 0.1 * ((i % 4) - 1.5)));
            // The glow is skipped while a chip is mostly faded, so the bloom only appears around
            // chips that are actually visible.
            if (Fade(u) > 0.35) DrawGlow(dc, new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2 - 30 * s), 70, accent, 0.18 * Fade(u));

            // The arc's height is proportional to the horizontal gap, so the curve keeps its shape
            // at any size.
            double lift = Math.Abs(to.X - from.X) * 0.35;
            var flow = new Flow
            {
                start = from,
                c1 = new Point(from.X + (to.X - from.X) * 0.3, from.Y - lift),
                c2 = new Point(from.X + (to.X - from.X) * 0.7, to.Y - lift),
                end = to,
            };

            DrawChip(dc, Bezier(Ease(u), ref flow), u, ItemAt(i), panel, stroke, accent, s);
        }

        DrawCaption(dc, SourceLabel, new Point(phone.Left + phone.Width / 2, phone.Bottom + 10 * s), stroke, panel, s);
        DrawCaption(dc, TargetLabel, new Point(screen.Left + screen.Width / 2, screen.Bottom + 10 * s), stroke, panel, s);

        // Which item the i-th chip is carrying, if the caller is showing real data.
        GalteNia.App.ViewModels.ArtifactItem? ItemAt(int i)
        {
            if (Items is not System.Collections.IEnumerable seq) return null;
            // Non-ArtifactItem elements make Cast throw when the list is built. A plain list is
            // rebuilt on every call, six times per frame.
            var list = seq as System.Collections.Generic.IList<GalteNia.App.ViewModels.ArtifactItem>
                       ?? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<GalteNia.App.ViewModels.ArtifactItem>(seq));
            if (list.Count == 0) return null;
            // Modulo reuses items when there are fewer than six, so every chip still carries
            // something.
            return list[i % list.Count];
        }
    }

    private static void DrawGlow(DrawingContext dc, Point c, double r, Color color, double alpha)
    {
        if (alpha <= 0.005) return;
        var g = new RadialGradientBrush(Color.FromArgb((byte)(255 * Math.Clamp(alpha, 0, 1)), color.R, color.G, color.B),
                                        Color.FromArgb(0, color.R, color.G, color.B));
        g.Freeze();
        dc.DrawEllipse(g, null, c, r, r);
    }

    /// <summary>
    /// A phone: rounded body, an accent-coloured screen, a front camera, and twelve apps
    /// taking turns being the one being read.
    /// </summary>
    private static void DrawPhone(DrawingContext dc, Rect r, Brush body, Color accent, double t, double s)
    {
        // A little shadow, so it reads as an object and not a stamp.
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(34, 0, 0, 0)), null,
                                new Rect(r.X + 4 * s, r.Y + 10 * s, r.Width, r.Height), 20 * s, 20 * s);
        dc.DrawRoundedRectangle(body, null, r, 18 * s, 18 * s);

        var window = new Rect(r.X + 5 * s, r.Y + 5 * s, r.Width - 10 * s, r.Height - 10 * s);
        var grad = new LinearGradientBrush(
            new GradientStopCollection
            {
                new(Lighten(accent, 0.35), 0),
                new(accent, 0.48),
                new(Darken(accent, 0.55), 1),
            }, new Point(0.1, 0), new Point(0.9, 1));
        grad.Freeze();
        dc.DrawRoundedRectangle(grad, null, window, 14 * s, 14 * s);

        // The front camera — the detail that makes it unmistakably a phone.
        dc.DrawEllipse(body, null, new Point(window.X + window.Width / 2, window.Y + 9 * s), 3.2 * s, 3.2 * s);

        // Twelve apps, taking turns being the one being read — one turn per chip interval.
        double cell = 15 * s, gap = 7 * s;
        double gridW = 3 * cell + 2 * gap, gridH = 4 * cell + 3 * gap;
        double ox = window.X + (window.Width - gridW) / 2, oy = window.Y + 38 * s;
        // With one turn per Period / Chips (about 0.47 s), the highlighted app advances in step
        // with each new chip leaving the phone.
        int current = (int)Math.Floor(t / (Period / Chips)) % 12;
        for (int i = 0; i < 12; i++)
        {
            int col = i % 3, row = i / 3;
            var cr = new Rect(ox + col * (cell + gap), oy + row * (cell + gap), cell, cell);
            double a = i == current ? 0.95 : 0.28;
            if (i == current) cr.Offset(0, -2 * s);
            dc.DrawRoundedRectangle(Alpha(Colors.White, a), null, cr, 4 * s, 4 * s);
        }

        // The transfer affordance, at the base of the window: a breathing pill with an
        // arrow in it.
        var pillAt = new Point(window.X + window.Width / 2, window.Bottom - 26 * s);
        // Driven by clock time, so the pulse rate does not depend on frame rate.
        var breath = 0.5 + 0.5 * Math.Sin(t * 4);   // seconds, not frames
        dc.DrawEllipse(Alpha(Colors.White, 0.18 + 0.12 * breath), null, pillAt, 12 * s, 12 * s);
        var arrow = new StreamGeometry();
        using (var g = arrow.Open())
        {
            g.BeginFigure(new Point(pillAt.X, pillAt.Y - 6 * s), true, true);
            g.LineTo(new Point(pillAt.X + 5 * s, pillAt.Y), true, false);
            g.LineTo(new Point(pillAt.X + 2 * s, pillAt.Y), true, false);
            g.LineTo(new Point(pillAt.X + 2 * s, pillAt.Y + 6 * s), true, false);
            g.LineTo(new Point(pillAt.X - 2 * s, pillAt.Y + 6 * s), true, false);
            g.LineTo(new Point(pillAt.X - 2 * s, pillAt.Y), true, false);
            g.LineTo(new Point(pillAt.X - 5 * s, pillAt.Y), true, false);
        }
        arrow.Freeze();
        dc.DrawGeometry(Brushes.White, null, arrow);
    }

    private void DrawLaptop(DrawingContext dc, Rect screen, Brush body, Brush surface, Brush layer,
                            Brush border, Brush subtle, Color accent, double t, double s)
    {
        // Bezel + a narrow slab of base showing through under it.
        var panelR = new Rect(screen.X - 9 * s, screen.Y - 9 * s, screen.Width + 18 * s, screen.Height + 18 * s);
        dc.DrawRoundedRectangle(Alpha(Colors.Black, 0.12), null,
                                new Rect(panelR.X + 4 * s, panelR.Y + 10 * s, panelR.Width, panelR.Height), 12 * s, 12 * s);
        dc.DrawRoundedRectangle(body, null, panelR, 11 * s, 11 * s);
        dc.DrawRoundedRectangle(layer, null, screen, 5 * s, 5 * s);          // the screen itself

        var slab = new StreamGeometry();
        using (var g = slab.Open())
        {
            double baseY = panelR.Bottom + 1 * s;
            double flare = 30 * s;
            g.BeginFigure(new Point(panelR.Left - flare * 0.4, baseY), true, true);
            g.LineTo(new Point(panelR.Right + flare * 0.4, baseY), true, false);
            g.LineTo(new Point(panelR.Right + flare, baseY + 12 * s), true, false);
            g.LineTo(new Point(panelR.Left - flare, baseY + 12 * s), true, false);
        }
        slab.Freeze();
        dc.DrawGeometry(body, null, slab);
        // The notch groove the keyboard sits in front of.
        dc.DrawRoundedRectangle(Alpha(Colors.White, 0.18), null,
                                new Rect(panelR.Left + panelR.Width / 2 - 22 * s, panelR.Bottom + 2 * s, 44 * s, 3 * s),
                                1.5 * s, 1.5 * s);

        var titleBar = new Rect(screen.X, screen.Y, screen.Width, 18 * s);
        dc.DrawRoundedRectangle(surface, null, titleBar, 5 * s, 5 * s);
        // Squares off the lower half of the rounded title bar, so only its top corners are round.
        dc.DrawRectangle(surface, null, new Rect(titleBar.X, titleBar.Y + 9 * s, titleBar.Width, 9 * s));
        dc.DrawRoundedRectangle(Alpha(accent, 1), null,
                                new Rect(titleBar.X + 8 * s, titleBar.Y + 6 * s, 6 * s, 6 * s), 1.5 * s, 1.5 * s);
        dc.DrawRoundedRectangle(subtle, null,
                                new Rect(titleBar.X + 20 * s, titleBar.Y + 7 * s, 54 * s, 4 * s), 2 * s, 2 * s);
        dc.DrawLine(new Pen(border, 1), new Point(titleBar.X, titleBar.Bottom), new Point(titleBar.Right, titleBar.Bottom));

        // The "panel": a tile sheet that fills in as Progress climbs — one cell per
        // fraction of progress, so the ending aligns with "finished copying" exactly.
        const int cols = TileCols, rows = TileRows;
        // Must round exactly like Filled in OnProgress, or the pulse lands on the wrong tile.
        int toFill = (int)Math.Round(Math.Clamp(Progress, 0, 100) / 100 * (cols * rows));
        double pad = 9 * s, gap = 5 * s;
        double cw = (screen.Width - 2 * pad - (cols - 1) * gap) / cols;
        double ch = (screen.Height - titleBar.Height - 2 * pad - (rows - 1) * gap) / rows;

        var pal = new[]
        {
            accent,
            Color.FromRgb(0x2F, 0x7B, 0xEA),   // blue
            Color.FromRgb(0x8B, 0x5C, 0xF6),   // purple
            Color.FromRgb(0xF5, 0x8E, 0x0B),   // orange
            Color.FromRgb(0x10, 0xB9, 0x81),   // green
        };

        // How long a freshly-filled cell takes to settle, measured from the run's own
        // clock; it falls to 0 on its own.
        const double settle = 0.6;
        // This is 1 the moment a tile lands and falls linearly to 0 over settle seconds. For
        // example, 0.3 s later it is 0.5. While the clock is stopped it stays wherever it was.
        double settle_t = Math.Clamp(1 - (Now - _lastTileChange) / settle, 0, 1);

        for (int k = 0; k < cols * rows; k++)
        {
            int c = k % cols, r = k / cols;
            var cell = new Rect(screen.X + pad + c * (cw + gap),
                                titleBar.Bottom + pad + r * (ch + gap), cw, ch);
            if (k < toFill)
            {
                // Stepping by 7 (coprime with 5) plus the row shifts the colours, so neighbours
                // across rows rarely match.
                Color col = pal[(k * 7 + r) % pal.Length];
                if (k == toFill - 1 && settle_t > 0)
                {
                    // The tile just landed: it pulses out past its own cell and the glow
                    // fades back over the first moments. The radius is measured against a
                    // cell, so it scales with the panel.
                    DrawGlow(dc, new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2),
                             cw * (0.9 + settle_t), accent, 0.5 * settle_t);
                    cell.Inflate(1.5 * s * settle_t, 1.5 * s * settle_t);
                }
                dc.DrawRoundedRectangle(Alpha(col, 0.85), null, cell, 3 * s, 3 * s);
                // A tiny highlight, so a filled tile reads as a thumbnail and not a button.
                dc.DrawRoundedRectangle(Alpha(Colors.White, 0.35), null,
                                        new Rect(cell.X + 3 * s, cell.Y + 3 * s, cell.Width * 0.45, 2 * s), 1 * s, 1 * s);
            }
            else
            {
                dc.DrawRoundedRectangle(subtle, null, cell, 3 * s, 3 * s);
            }
        }
    }

    /// <summary>A real thumbnail, decoded small and lazily the first time it is needed.</summary>
    private ImageSource? Thumb(string path)
    {
        if (_thumbs.TryGetValue(path, out var cached)) return cached;
        // A null entry marks a decode as in flight or failed. Later calls return null without
        // starting another decode, and a failed file stays on the glyph.
        _thumbs[path] = null;   // reserve the slot so we never decode twice
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                if (!System.IO.File.Exists(path)) return null;
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open after
                // the decode. Freeze lets the bitmap cross from the worker thread to the UI
                // thread.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 96;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                return (ImageSource?)bmp;
            }
            catch (Exception ex) when (ex is System.IO.IOException or NotSupportedException
                                            or UnauthorizedAccessException or ArgumentException
                                            or InvalidOperationException or FormatException
                                            or OverflowException or System.Runtime.InteropServices.COMException)
            {
                // A thumbnail is purely cosmetic: an unreadable or unsupported file just
                // means the draw falls back to the type glyph for good, rather than
                // retrying forever.
                return null;
            }
        }).ContinueWith(task => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Writes back to the dictionary on the dispatcher only, so _thumbs is never touched
            // from the worker thread.
            _thumbs[path] = task.Result;
            InvalidateVisual();
        })), System.Threading.Tasks.TaskScheduler.Default);
        return null;
    }

    private void DrawChip(DrawingContext dc, Point p, double u, GalteNia.App.ViewModels.ArtifactItem? item,
                          Brush panel, Brush stroke, Color accent, double s)
    {
        double k = Fade(u);
        if (k <= 0.01) return;

        // Size ranges from 34·s at the ends to 44·s mid-path.
        double size = (34 + 10 * Math.Sin(Math.PI * u)) * s;      // swells to full size mid-journey
        double tilt = Math.Sin(u * Math.PI * 2) * 7;               // a gentle wobble, like carrying a sheet

        var rect = new Rect(p.X - size / 2, p.Y - size / 2, size, size);
        // Two pushes, opacity then rotation, are matched by the two Pops at the end. The clip's
        // Pop inside is balanced on its own.
        dc.PushOpacity(k);
        dc.PushTransform(new RotateTransform(tilt, p.X, p.Y));
        dc.DrawRoundedRectangle(Alpha(Colors.Black, 0.16), null,
                                new Rect(rect.X + 2 * s, rect.Y + 5 * s, rect.Width, rect.Height), 10 * s, 10 * s);
        dc.DrawRoundedRectangle(panel, new Pen(stroke, 1), rect, 10 * s, 10 * s);

        // The card's actual contents when there are any: a recovered photo is a thumbnail
        // of that photo; otherwise the glyph of its type.
        var inner = new Rect(rect.X + 3 * s, rect.Y + 3 * s, rect.Width - 6 * s, rect.Height - 6 * s);
        var thumb = item?.ThumbPath is { } tp ? Thumb(tp) : null;
        if (thumb is not null)
        {
            dc.PushClip(new RectangleGeometry(inner, 7 * s, 7 * s));
            // The larger ratio makes the image cover the card, and the clip trims the overflow
            // instead of leaving letterbox bars.
            var scale = Math.Max(inner.Width / thumb.Width, inner.Height / thumb.Height);
            var w = thumb.Width * scale;
            var h = thumb.Height * scale;
            dc.DrawImage(thumb, new Rect(inner.X + (inner.Width - w) / 2, inner.Y + (inner.Height - h) / 2, w, h));
            dc.Pop();
        }
        else
        {
            var type = item?.Type;
            var col = type is { } t ? ArtifactTypeToBrushConverter.ColorFor(t) : accent;
            dc.DrawRoundedRectangle(Alpha(col, 0.16), null, inner, 7 * s, 7 * s);
            var glyph = new FormattedText(ArtifactTypeToGlyphConverter.Glyph(type), System.Globalization.CultureInfo.InvariantCulture,
                                          FlowDirection.LeftToRight, new Typeface(TryFindResource("IconFont") as FontFamily ?? new FontFamily("Segoe Fluent Icons"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                                          size * 0.42, Alpha(col, 1), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(glyph, new Point(inner.X + (inner.Width - glyph.Width) / 2, inner.Y + (inner.Height - glyph.Height) / 2));
        }

        // The check that lands with the document, near the end of its journey: a small ✓
        // on the card, so arriving reads as an outcome and not a timer.
        if (u > 0.55)
        {
            var mark = new Point(rect.Right - 3 * s, rect.Top + 3 * s);
            dc.DrawEllipse(Alpha(accent, 1), new Pen(panel, 1.5 * s), mark, 6 * s, 6 * s);
            var tick = new StreamGeometry();
            using (var g = tick.Open())
            {
                g.BeginFigure(new Point(mark.X - 3 * s, mark.Y), false, false);
                g.LineTo(new Point(mark.X - 0.8 * s, mark.Y + 2.2 * s), true, false);
                g.LineTo(new Point(mark.X + 3.2 * s, mark.Y - 2.2 * s), true, false);
            }
            tick.Freeze();
            dc.DrawGeometry(null, new Pen(Brushes.White, 1.4 * s) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, tick);
        }

        dc.Pop();
        dc.Pop();
    }

    private void DrawCaption(DrawingContext dc, string text, Point centreTop, Brush primary, Brush secondary, double s)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(TextElementFont(), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            13 * Math.Max(0.9, s), primary, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = 260, Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
        // Centred on the trimmed width, capped at MaxTextWidth, so long labels stay centred.
        dc.DrawText(ft, new Point(centreTop.X - Math.Min(ft.Width, 260) / 2, centreTop.Y));
    }

    private FontFamily TextElementFont() => (FontFamily)GetValue(System.Windows.Documents.TextElement.FontFamilyProperty);

    private static Color Lighten(Color c, double f) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * f), (byte)(c.G + (255 - c.G) * f), (byte)(c.B + (255 - c.B) * f));

    private static Color Darken(Color c, double f) => Color.FromRgb(
        (byte)(c.R * (1 - f)), (byte)(c.G * (1 - f)), (byte)(c.B * (1 - f)));

    // ---- reused metrics -----------------------------------------------------

    /// <summary>The four points of the cubic Bézier a chip travels along.</summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Flow
    {
        public Point start, c1, c2, end;
    }

    private static Point Bezier(double u, ref Flow f)
    {
        // Cubic Bézier with raised control points, so travel reads as a hand picking
        // something up rather than a straight slide.
        double a = 1 - u;
        return new Point(
            a * a * a * f.start.X + 3 * a * a * u * f.c1.X + 3 * a * u * u * f.c2.X + u * u * u * f.end.X,
            a * a * a * f.start.Y + 3 * a * a * u * f.c1.Y + 3 * a * u * u * f.c2.Y + u * u * u * f.end.Y);
    }
}
