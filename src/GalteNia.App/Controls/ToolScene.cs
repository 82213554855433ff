using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace GalteNia.App.Controls;

/// <summary>
/// The animation stage inside an action tool's full-window frame. It takes no
/// focus and no hit tests; its template's "Loop" storyboard is the animation.
/// </summary>
public class ToolScene : Control
{
    /// <summary>
    /// A new Speed applies to a loop that is already running. Before the loop starts, it is applied
    /// at Begin.
    /// </summary>
    public static readonly DependencyProperty SpeedProperty =
        DependencyProperty.Register(nameof(Speed), typeof(double), typeof(ToolScene),
            new PropertyMetadata(1.0, (d, _) => ((ToolScene)d).ApplySpeed()));

    /// <summary>The speed ratio applied to the running loop, clamped between
    /// 0.1 and 5.</summary>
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
        IsHitTestVisible = false;

        Loaded += (_, _) => Sync();
        Unloaded += (_, _) => Halt();
        // Visibility changes pause and resume the loop while the frame is hidden.
        IsVisibleChanged += (_, _) => Sync();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The old storyboard is stopped before being replaced, so it does not keep running against
        // the new template.
        Halt();
        _loop = Template?.Resources["Loop"] as Storyboard;
        Sync();
    }

    /// <summary>Starts the loop once, then pauses and resumes it as the tool's
    /// frame is shown and hidden — a scene off screen costs nothing.</summary>
    private void Sync()
    {
        if (_loop is null || Template is null)
        {
            return;
        }

        var visible = IsLoaded && IsVisible;
        if (visible)
        {
            if (!_started)
            {
                // isControllable must be true, or the later Pause, Resume, Stop and SetSpeedRatio
                // calls have no effect.
                _loop.Begin(this, Template, isControllable: true);
                _started = true;
                // ApplySpeed checks _started, so the flag is set before the call.
                ApplySpeed();
            }
            else
            {
                _loop.Resume(this);
            }
        }
        else if (_started)
        {
            _loop.Pause(this);
        }
    }

    private void Halt()
    {
        if (_loop is not null && _started)
        {
            _loop.Stop(this);
        }
        // Reset so the next Sync calls Begin again instead of Resume.
        _started = false;
    }

    private void ApplySpeed()
    {
        if (_loop is not null && _started)
        {
            // For example, a Speed of 10 runs at 5, and a Speed of 0 runs at 0.1.
            _loop.SetSpeedRatio(this, Math.Clamp(Speed, 0.1, 5));
        }
    }
}
