/*
 * Plays a short fade-in with an upward slide on WPF elements, driven by two attached boolean
 * properties. Reveal subscribes an element to its IsVisibleChanged event, and TransitionContent
 * subscribes a ContentControl to changes of its Content property. Both handlers end in Play, which
 * animates opacity from 0 to 1. When Play can own the render transform, it also animates a
 * TranslateTransform's Y from 8 to 0.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalteNia.App.Controls;

/// The one reveal animation. Attach Reveal="True" to a container and it fades+rises as one
/// whenever it becomes visible, i.e. whenever you switch pages, with no code behind.
/// Runs once per show, motion only (opacity + 8px rise, 200ms).
public static class Motion
{
    static readonly Duration Length = new(TimeSpan.FromMilliseconds(200));
    static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// Reveal="True" on a panel: it fades+rises whenever it becomes visible.
    public static readonly DependencyProperty RevealProperty =
        DependencyProperty.RegisterAttached("Reveal", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnRevealChanged));

    public static bool GetReveal(DependencyObject o) => (bool)o.GetValue(RevealProperty);
    public static void SetReveal(DependencyObject o, bool v) => o.SetValue(RevealProperty, v);

    /// TransitionContent="True" on a ContentControl: plays the reveal whenever its Content is set.
    public static readonly DependencyProperty TransitionContentProperty =
        DependencyProperty.RegisterAttached("TransitionContent", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnTransitionChanged));

    public static bool GetTransitionContent(DependencyObject o) => (bool)o.GetValue(TransitionContentProperty);
    public static void SetTransitionContent(DependencyObject o, bool v) => o.SetValue(TransitionContentProperty, v);

    /// <summary>
    /// Created once and shared by every ContentControl, because ContentControl has no event for
    /// Content changes and AddValueChanged supplies one.
    /// </summary>
    static readonly System.ComponentModel.DependencyPropertyDescriptor ContentDescriptor =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));

    static void OnRevealChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        // Removing the handler first keeps a single subscription when the property is set true
        // repeatedly, and setting it false leaves none.
        fe.IsVisibleChanged -= OnVisibleChanged;
        if (e.NewValue is true) fe.IsVisibleChanged += OnVisibleChanged;
    }

    static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change from hidden to visible plays the animation; hiding the element does
        // nothing.
        if (e.NewValue is true && sender is FrameworkElement fe) Play(fe);
    }

    static void OnTransitionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ContentControl cc) return;
        ContentDescriptor.RemoveValueChanged(cc, OnContentChanged);
        if (e.NewValue is true) ContentDescriptor.AddValueChanged(cc, OnContentChanged);
    }

    static void OnContentChanged(object? sender, EventArgs e)
    {
        // Setting Content to null skips the animation.
        if (sender is ContentControl cc && cc.Content is not null) Play(cc);
    }

    public static void Play(FrameworkElement fe)
    {
        // When the system turns off client-area animation, the element is left as it is, with no
        // fade or slide.
        if (!SystemParameters.ClientAreaAnimation) return; // honor reduced-motion
        if (fe.RenderTransform is not TranslateTransform t)
        {
            // A null or identity transform is replaced below. Any other kind, such as a
            // ScaleTransform, is kept, and only the fade plays.
            if (fe.RenderTransform is not null && fe.RenderTransform != Transform.Identity) { Fade(fe); return; }
            t = new TranslateTransform();
            fe.RenderTransform = t;
        }
        Fade(fe);
        t.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(8, 0, Length) { EasingFunction = Ease });
    }

    /// <summary>
    /// Because each call starts from 0, replaying during a running fade makes the element jump back
    /// to transparent.
    /// </summary>
    static void Fade(UIElement e) =>
        e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, Length) { EasingFunction = Ease });
}
