using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalteNia.App.ViewModels;

namespace GalteNia.App.Controls;

/// <summary>
/// The phone the user is holding, as an object that sits on the desk and shows what
/// its own screen is doing.
/// </summary>
public class LivePhone : Control
{
    public static readonly DependencyProperty DeviceProperty =
        DependencyProperty.Register(nameof(Device), typeof(DeviceItem), typeof(LivePhone));

    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(string), typeof(LivePhone));

    /// <summary>
    /// The default is Ready, so an unbound phone shows its idle state.
    /// </summary>
    public static readonly DependencyProperty PhaseProperty =
        DependencyProperty.Register(nameof(Phase), typeof(PhonePhase), typeof(LivePhone), new PropertyMetadata(PhonePhase.Ready));

    /// <summary>
    /// What the phone would show in each step of the chosen flow.
    /// </summary>
    public static readonly DependencyProperty ScriptProperty =
        DependencyProperty.Register(nameof(Script), typeof(IReadOnlyList<SimFrame>), typeof(LivePhone),
            new PropertyMetadata(null, (d, _) =>
            {
                var c = (LivePhone)d;
                // HasScript is true only for a non-null script with at least one frame. Bindings
                // can use it without checking the count themselves.
                c.HasScript = c.Script is { Count: > 0 };
            }));

    /// <summary>
    /// Which step of the script the simulation is showing now.
    /// </summary>
    public static readonly DependencyProperty SimPreviewProperty =
        DependencyProperty.Register(nameof(SimPreview), typeof(int), typeof(LivePhone), new PropertyMetadata(-1));

    /// <summary>0–100 while the scan is measurably going; anything else means "indeterminate".</summary>
    public static readonly DependencyProperty ScanPercentProperty =
        DependencyProperty.Register(nameof(ScanPercent), typeof(double), typeof(LivePhone), new PropertyMetadata(0.0));

    /// <summary>
    /// The key stays private, so only the Script callback can set HasScript, while the public
    /// property allows binding to it.
    /// </summary>
    private static readonly DependencyPropertyKey HasScriptKey =
        DependencyProperty.RegisterReadOnly(nameof(HasScript), typeof(bool), typeof(LivePhone), new PropertyMetadata(false));

    public static readonly DependencyProperty HasScriptProperty = HasScriptKey.DependencyProperty;

    public DeviceItem? Device { get => (DeviceItem?)GetValue(DeviceProperty); set => SetValue(DeviceProperty, value); }
    public string? Status { get => (string?)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }
    public PhonePhase Phase { get => (PhonePhase)GetValue(PhaseProperty); set => SetValue(PhaseProperty, value); }
    public IReadOnlyList<SimFrame>? Script { get => (IReadOnlyList<SimFrame>?)GetValue(ScriptProperty); set => SetValue(ScriptProperty, value); }
    public int SimPreview { get => (int)GetValue(SimPreviewProperty); set => SetValue(SimPreviewProperty, value); }
    public double ScanPercent { get => (double)GetValue(ScanPercentProperty); set => SetValue(ScanPercentProperty, value); }
    public bool HasScript { get => (bool)GetValue(HasScriptProperty); private set => SetValue(HasScriptKey, value); }
}
