using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalteNia.App.Controls;

/// <summary>
/// Names a control for assistive technology from the visible text inside it.
///
/// <para>The text is read once, when the control is loaded; a control whose text changes later
/// must be named again by whoever changes it. The first visible text becomes the automation
/// name, a second one the help text.</para>
/// </summary>
public static class AccessibleName
{
    public static readonly DependencyProperty FromContentProperty =
        DependencyProperty.RegisterAttached(
            "FromContent", typeof(bool), typeof(AccessibleName),
            new PropertyMetadata(false, OnChanged));

    /// <summary>Last value written by this class, so a control that already carries its own name is left untouched.</summary>
    private static readonly DependencyProperty AppliedProperty =
        DependencyProperty.RegisterAttached(
            "Applied", typeof(string), typeof(AccessibleName), new PropertyMetadata(null));

    public static bool GetFromContent(DependencyObject d) => (bool)d.GetValue(FromContentProperty);

    public static void SetFromContent(DependencyObject d, bool value) => d.SetValue(FromContentProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
        {
            return;
        }

        // Unhooking first means setting the property true twice does not attach the handler twice.
        element.Loaded -= OnLoaded;
        if (e.NewValue is true)
        {
            element.Loaded += OnLoaded;
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;

        // Respect a name set explicitly in XAML — and one set on an earlier load, so that
        // unloading and reloading the same element does not keep overriding the caller.
        var current = AutomationProperties.GetName(element);
        // A name that equals the one this class stored was written on an earlier load, so it may
        // be refreshed; any other name belongs to the caller.
        if (!string.IsNullOrEmpty(current) && current != (string?)element.GetValue(AppliedProperty))
        {
            return;
        }

        var texts = new List<string>(2);
        Collect(element, texts);
        if (texts.Count == 0)
        {
            return;
        }

        AutomationProperties.SetName(element, texts[0]);
        // The applied value is stored so the next load can tell its own name apart from one set by
        // the caller.
        element.SetValue(AppliedProperty, texts[0]);

        // A second run of text describes the control, unless the caller set its own help text.
        if (texts.Count > 1 && string.IsNullOrEmpty(AutomationProperties.GetHelpText(element)))
        {
            AutomationProperties.SetHelpText(element, texts[1]);
        }
    }

    /// <summary>Visible text in document order, first two only — one to name the control, a second to describe it. Glyph icons are skipped.</summary>
    private static void Collect(DependencyObject node, List<string> texts)
    {
        var count = VisualTreeHelper.GetChildrenCount(node);
        // The walk stops once two texts are found, so it never visits the whole subtree of a large
        // control.
        for (var i = 0; i < count && texts.Count < 2; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);

            // A hidden or collapsed element is not what the user sees.
            if (child is UIElement visible && visible.Visibility != Visibility.Visible)
            {
                continue;
            }

            // A TextBlock that supplies text is not searched further; its inlines are not separate
            // children here.
            if (child is TextBlock block && block.Text is { } text && !string.IsNullOrWhiteSpace(text) && !IsIconGlyph(child))
            {
                texts.Add(text.Trim());
                continue;
            }

            Collect(child, texts);
        }
    }

    /// <summary>
    /// A text of at most two characters, all in the BMP Private Use Area (U+E000..U+F8FF), is an
    /// icon-font glyph.
    /// </summary>
    private static bool IsIconGlyph(DependencyObject d) =>
        d is TextBlock { Text.Length: <= 2 and var length } block
        && block.Text is var text
        && length == block.Text.Length
        && text.All(c => c is >= '\uE000' and <= '\uF8FF');
}
