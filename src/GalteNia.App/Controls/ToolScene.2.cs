using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace GalteNia.App.Controls;

/// <summary>
/// Runs the template's Loop storyboard while the scene is loaded and visible.
/// A hidden scene is paused and resumed when it shows again; an unloaded
/// scene or a new template stops the storyboard outright.
/// </summary>
public class ToolScene : Control
{
    /// <summary>
    /// Changing Speed after the loop has started retimes the running clock at once; before it
    /// starts, the value is applied when Begin runs.
    /// </summary>
    public static readonly DependencyProperty SpeedProperty =
        DependencyProperty.Register(nameof(Speed), typeof(double), typeof(ToolScene),
            new PropertyMetadata(1.0, (d, _) => ((ToolScene)d).ApplySpeed()));

    /// <summary>Speed multiplier: 1.0 runs at the authored pace, above 1.0 speeds
    /// the animation up and below 1.0 slows it down (clamped to 0.1–5).</summary>
    public double Speed
    {
        get => (double)GetValue(SpeedProperty);
        set => SetValue(SpeedProperty, value);
    }

    private Storyboard? _loop;
    private bool _started;

    public ToolScene()
    {
        Focusable = false;
        IsTabStop = false;
        // The scene is only decoration, so it takes no focus, tab stop or mouse input from the
        // page behind it.
        IsHitTestVisible = false;
        Loaded += (_, _) => Sync();
        Unloaded += (_, _) => Halt();
        IsVisibleChanged += (_, _) => Sync();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        Halt();
        // A template without a Loop resource leaves _loop null, and Sync then does nothing.
        _loop = Template?.Resources["Loop"] as Storyboard;
        Sync();
    }

    private void Sync()
    {
        // Loaded and visibility events can arrive before a template is applied, so they are
        // ignored until both exist.
        if (_loop is null || Template is null) return;
        if (IsLoaded && IsVisible)
        {
            if (!_started)
            {
                // isControllable is required, otherwise the Pause, Resume, Stop and SetSpeedRatio
                // calls below have no effect.
                _loop.Begin(this, Template, isControllable: true);
                _started = true;
                // The speed ratio can only be set on a begun clock, so it is applied right after
                // Begin.
                ApplySpeed();
            }
            else _loop.Resume(this);
        }
        else if (_started)
        {
            _loop.Pause(this);
        }
    }

    private void Halt()
    {
        // Stop is only sent to a storyboard begun on this control; _started is reset so the next
        // Sync begins it again.
        if (_loop is not null && _started) _loop.Stop(this);
        _started = false;
    }

    private void ApplySpeed()
    {
        // For example, a Speed of 20 runs at 5× and 0 runs at 0.1×, so the loop never freezes.
        if (_loop is not null && _started) _loop.SetSpeedRatio(this, Math.Clamp(Speed, 0.1, 5));
    }
}
