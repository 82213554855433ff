using System.Windows.Markup;

namespace GalteNia.App.Localization;

/// <summary>
/// XAML markup extension: <c>{loc:T Key}</c> — translates a string literal at parse time.
///
/// Behavior:
/// - The returned value is the translation of <see cref="Text"/>.
/// - The `{x:Static}` expression MUST be the first argument of the extension (it becomes the
///   constructor arg). Named properties cannot come before it. This is a WPF/XAML limitation.
///
/// Example:
///   <TextBlock Text="{loc:T Text=Home.Title}" />
///   <TextBlock Text="{loc:T {x:Static loc:X.HomeTitle}}" />  ‹- preferred
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>First positional arg: the string key. Use this for {x:Static} expressions.</summary>
    [ConstructorArgument("text")]
    public string Text { get; set; } = "";

    /// <summary>Default constructor for parameterless usage ({loc:T} with the Text property).</summary>
    public TExtension()
    {
    }

    /// <summary>Primary constructor for {loc:T Key} — this is what {x:Static} expressions target.</summary>
    public TExtension(string text) => Text = text;

    /// <summary>
    /// Whether this text is a full sentence to translate. True uses <see cref="Loc.T"/>;
    /// false (default) uses <see cref="Loc.Label"/>.
    /// </summary>
    public bool Sentence { get; set; }

    /// <summary>Returns the translation of the given key.</summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        Sentence ? Loc.T(Text) : Loc.Label(Text);
}
