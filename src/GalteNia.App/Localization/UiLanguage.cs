namespace GalteNia.App.Localization;

/// <summary>
/// A UI language the app ships a translation for. <see cref="Code"/> is the stable identifier
/// stored in settings; <see cref="NativeName"/> is how the language labels itself (the picker
/// entry a user who cannot read the current UI language must be able to recognise).
/// </summary>
public sealed record UiLanguage(string Code, string NativeName, string EnglishName, string Culture, bool RightToLeft = false)
{
    /// <summary>The picker entry: the language name in that language, then its English name in parentheses (only the name itself when the two are the same).</summary>
    public string Display => NativeName == EnglishName ? NativeName : NativeName + " (" + EnglishName + ")";
}
