using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace GalteNia.App.Localization;

/// <summary>
/// Applies the active language to the process culture, to the default WPF
/// <see cref="FrameworkElement.LanguageProperty"/> and, for right-to-left languages, to each
/// window's flow direction.
/// </summary>
public static class LocalizationWalker
{
    /// <summary>Called once, before the first window is created.</summary>
    public static void Register()
    {
        // Keep the current culture when it already speaks the active language; otherwise use the
        // language's own culture.
        var culture = CultureInfo.CurrentCulture;
        // Comparing only two-letter codes keeps a user's regional formats, such as en-GB dates for
        // the en-US language.
        var effective = culture.TwoLetterISOLanguageName == Loc.Culture.TwoLetterISOLanguageName
            ? culture
            : Loc.Culture;

        // Set on the current thread and as the process default, so thread-pool work and threads
        // started later format the same way.
        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = effective;
        CultureInfo.DefaultThreadCurrentCulture = effective;
        CultureInfo.DefaultThreadCurrentUICulture = effective;

        // OverrideMetadata may only run once per type and must run before any element is created,
        // which is why Register is called once before the first window.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(effective.IetfLanguageTag)));
    }

    /// <summary>
    /// Called from every window constructor: a right-to-left language mirrors the window.
    /// </summary>
    public static void Apply(Window window)
    {
        // Only right-to-left is ever set; a left-to-right language keeps the window's default
        // direction.
        if (Loc.RightToLeft)
        {
            window.FlowDirection = FlowDirection.RightToLeft;
        }
    }
}

/// <summary>
/// <c>Text="{loc:T 'English source'}"</c>: the text through <see cref="Loc.Label"/>, or through
/// <see cref="Loc.T"/> when <see cref="Sentence"/> is set.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    [ConstructorArgument("text")]
    public string Text { get; set; } = "";

    /// <summary>Parameterless form, for markup that sets <see cref="Text"/> as a property.</summary>
    public TExtension()
    {
    }

    public TExtension(string text) => Text = text;

    /// <summary>
    /// When set, the text is translated without title-casing — for sentences and paragraph
    /// bodies rather than labels.
    /// </summary>
    public bool Sentence { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => Sentence ? Loc.T(Text) : Loc.Label(Text);
}
