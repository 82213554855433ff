using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalteNia.App.Controls;

/// <summary>
/// Accessibility helpers. Icon-only buttons (a vector path or a Segoe Fluent
/// glyph in a Button Content) have no name — the toolkit's native button
/// strategy exposes the raw Content, which is invisible — and a ToolTip is not
/// an accessible name either, so screen readers announce "Button" and the user
/// must activate it to find out what it is. AutomationProperties.Name is the
/// ready label: left empty, WPF falls back to the tooltip only.
///
/// <see cref="FromContentProperty"/> fills the name from the element's visible
/// text when the markup has not provided one — every plain Content button gets
/// its name for free instead of depending on someone remembering. A second
/// visible text becomes the HelpText when none is set.
/// </summary>
public static class AccessibleName
{
    public static readonly DependencyProperty FromContentProperty =
        DependencyProperty.RegisterAttached(
            "FromContent", typeof(bool), typeof(AccessibleName),
            new PropertyMetadata(false, OnChanged));

    // The name this class last wrote — so a later explicit AutomationProperties.Name
    // (markup) beats the content-derived one.
    private static readonly DependencyProperty AppliedProperty =
        DependencyProperty.RegisterAttached(
            "Applied", typeof(string), typeof(AccessibleName), new PropertyMetadata(null));

    public static bool GetFromContent(DependencyObject d) => (bool)d.GetValue(FromContentProperty);
    public static void SetFromContent(DependencyObject d, bool value) => d.SetValue(FromContentProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el) return;
        el.Loaded -= OnLoaded;
        // Removing first means the handler is attached at most once when the property is set true
        // repeatedly. Setting it false leaves the handler detached.
        if (e.NewValue is true) el.Loaded += OnLoaded;
    }

    /// <summary>
    /// Runs on Loaded because the template's visual tree is not built before then. Loaded can fire
    /// again when the element re-enters the tree, so the name is refreshed each time.
    /// </summary>
    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var el = (FrameworkElement)sender;
        // An explicit name (markup/code) wins, whatever it is.
        var current = AutomationProperties.GetName(el);
        // A name equal to the one written last is ours and may be replaced; anything else counts
        // as explicit.
        if (!string.IsNullOrEmpty(current)
            && current != (string?)el.GetValue(AppliedProperty)) return;

        var texts = new List<string>(2);
        Collect(el, texts);
        // With no visible text to read, as with an icon-only button, the name stays unset.
        if (texts.Count == 0) return;
        AutomationProperties.SetName(el, texts[0]);
        el.SetValue(AppliedProperty, texts[0]);
        // HelpText is not tracked like the name, so once written it stays across later loads.
        if (texts.Count > 1 && string.IsNullOrEmpty(AutomationProperties.GetHelpText(el)))
            AutomationProperties.SetHelpText(el, texts[1]);
    }

    private static void Collect(DependencyObject node, List<string> texts)
    {
        // Depth-first, stopping once two texts are found.
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(node); i < n && texts.Count < 2; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            // Hidden or collapsed subtrees contribute nothing.
            if (child is UIElement ue && ue.Visibility != Visibility.Visible) continue;
            if (child is TextBlock tb && tb.Text is { } t && !string.IsNullOrWhiteSpace(t) && !IsIconGlyph(child))
                texts.Add(t.Trim());
            else
                Collect(child, texts);
        }
    }

    // Private-use glyphs (U+E000–U+F8FF, e.g. Segoe Fluent Icons) are visuals, never the label.
    private static bool IsIconGlyph(DependencyObject d) =>
        d is TextBlock { Text: { Length: <= 2 } t } && t.All(c => c is >= '\uE000' and <= '\uF8FF');
}
