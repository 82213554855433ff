using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace GalteNia.App.Localization;

/// <summary>
/// Look-up only runtime localization. English is the source of every key, so the English build
/// and the fallback for a key missing from another language's file are the same code path: the
/// English string itself.
///
/// Translations live in <c>Localization/{lang}.json</c> as <c>{ "English source": "translation" }</c>
/// and are embedded in the assembly.
/// </summary>
public static class Loc
{
    /// <summary>Every language shipped. Arabic is right-to-left.</summary>
    public static readonly IReadOnlyList<UiLanguage> Languages =
    [
        new("en", "English", "English", "en-US"),
        new("hi", "हिन्दी", "Hindi", "hi-IN"),
        new("ru", "Русский", "Russian", "ru-RU"),
        new("ar", "العربية", "Arabic", "ar-AE", RightToLeft: true),
        new("ja", "日本語", "Japanese", "ja-JP"),
        new("it", "Italiano", "Italian", "it-IT"),
        new("de", "Deutsch", "German", "de-DE"),
        new("fr", "Français", "French", "fr-FR"),
        new("es", "Español", "Spanish", "es-ES"),
        new("pt", "Português", "Portuguese", "pt-BR"),
        new("ko", "한국어", "Korean", "ko-KR"),
        new("tr", "Türkçe", "Turkish", "tr-TR"),
        new("id", "Bahasa Indonesia", "Indonesian", "id-ID"),
        new("nl", "Nederlands", "Dutch", "nl-NL"),
        new("pl", "Polski", "Polish", "pl-PL"),
    ];

    /// <summary>
    /// Lazy makes the language and table load once, thread-safely, on first access; a setting
    /// changed later takes effect only after restart.
    /// </summary>
    private static readonly Lazy<(UiLanguage Language, Dictionary<string, string> Table)> State = new(Load);

    /// <summary>
    /// Resolved once, on first use. A <c>--lang</c> argument on the command line wins over the
    /// saved setting. An unknown code falls back to English rather than failing.
    /// </summary>
    public static UiLanguage Language => State.Value.Language;

    /// <summary>
    /// Comparing the code rather than the culture keeps English from being lost when the culture is
    /// changed later.
    /// </summary>
    public static bool IsEnglish => Language.Code is "en";

    public static bool RightToLeft => Language.RightToLeft;

    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language.Culture);

    /// <summary>
    /// The translation for an English string, or the English string itself when the active
    /// language has no translation for it. Returns <paramref name="english"/> untouched (not
    /// <see langword="null"/>) so call sites can keep treating the result as the text.
    /// </summary>
    public static string T(string english)
    {
        if (string.IsNullOrEmpty(english))
        {
            return english;
        }

        // An empty table for English means every lookup misses and the English key comes back,
        // which is the English build.
        return Lookup(english) ?? english;
    }

    /// <summary>
    /// Like <see cref="T"/>, but for labels and headings: in English, a string with no
    /// translation is title-cased instead of left in sentence case. Shared by static XAML
    /// (<see cref="TExtension"/>) and computed text alike.
    /// </summary>
    public static string Label(string english)
    {
        if (string.IsNullOrEmpty(english))
        {
            return english;
        }

        if (Lookup(english) is { } translated)
        {
            return translated;
        }

        if (!IsEnglish)
        {
            return english;
        }

        return TitleCase.Apply(english);
    }

    // Exact key first; otherwise the trimmed key, with the original leading and trailing
    // whitespace put back around the translation.
    private static string? Lookup(string english)
    {
        var table = State.Value.Table;
        // An empty translation in the JSON counts as missing, so a blank entry falls back to
        // English rather than showing nothing.
        if (table.TryGetValue(english, out var translated) && translated.Length > 0)
        {
            return translated;
        }

        var trimmed = english.Trim();
        // When trimming changes nothing the exact lookup has already failed, so the second lookup
        // is skipped.
        if (trimmed.Length == english.Length || !table.TryGetValue(trimmed, out translated) || translated.Length == 0)
        {
            return null;
        }

        var lead = english.Length - english.TrimStart().Length;
        // For "  Save " with "Save" translated as "Speichern" the result is "  Speichern ",
        // keeping the padding layout relies on.
        return english[..lead] + translated + english[(lead + trimmed.Length)..];
    }

    /// <summary>
    /// Translate then format. The format string is the translation, so the same argument
    /// positions are used in every language — reordering a sentence is done by translating the
    /// whole format string, not by renumbering it.
    /// </summary>
    public static string F(string englishFormat, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(englishFormat), args);

    /// <summary>True when a translation exists for the string.</summary>
    public static bool Has(string english) => State.Value.Table.ContainsKey(english);

    private static (UiLanguage Language, Dictionary<string, string> Table) Load()
    {
        var requested = CommandLineLanguage() ?? SafeSettingsLanguage();
        // An unknown or null code falls back to Languages[0], so English must stay first in the
        // list.
        var language = Languages.FirstOrDefault(l => l.Code == requested) ?? Languages[0];

        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        if (language.Code is not "en")
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("GalteNia.App.Localization." + language.Code + ".json");
            // A language with no embedded resource, or a file that deserialises to null, keeps the
            // empty table and shows English text.
            if (stream is not null && JsonSerializer.Deserialize<Dictionary<string, string>>(stream) is { } loaded)
            {
                table = loaded;
            }
        }

        return (language, table);
    }

    private static string? CommandLineLanguage()
    {
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, "--lang");
        // A trailing "--lang" with no value is ignored rather than indexing past the end.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static string? SafeSettingsLanguage()
    {
        try
        {
            return Services.AppSettings.Load().Language;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed settings file means English rather than a startup
            // failure.
            return "en";
        }
    }
}
