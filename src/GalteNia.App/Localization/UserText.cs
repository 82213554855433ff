using System.Text.RegularExpressions;
using System.Windows;
using Serilog;

namespace GalteNia.App.Localization;

/// <summary>
/// Keeps adb/shell/stack/path-level technical detail off the user-facing surface.
/// Any string shown on screen passes through here: plain strings that merely carry
/// plumbing (exit codes, package ids, INSTALL_FAILED, stack-looking text) are
/// replaced with friendly wording and logged at Warning; structured detail is
/// captured by the logger only and omitted from the UI.
/// </summary>
public static partial class UserText
{
    // Unambiguous plumbing only — no naked numbers (stats like "matched 134" must
    // stay visible), no generic words (path/test/call/install/check — they occur
    // in friendly copy too). A stray adb/exe/stack/colon reason falls back to the
    // friendly message; being too eager would erase real statistics and history.
    [GeneratedRegex(@"\badb\b|\.exe\b|\.dll\b|[A-Za-z]:\\|\\\\|/sdcard|/storage/|/data/|/system/|Exception|HRESULT|\b0x[0-9A-Fa-f]{4,}|INSTALL_|INSTALL_FAILED|stderr|stdout|exit code|errno|\bpm (grant|install|list)|am start|\bshell\b|\bpull\b|\bpush\b|protocol|\bjson\b|IOCTL|Win32|sqlite|\bnull\b|at [A-Z][\w.]+\(|timed out after|process (cancelled|failed)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TechRegex();

    /// <summary>True when the text contains shell/adb/stack/path-level detail that must not be shown.</summary>
    public static bool IsTechnical(string? text)
        => !string.IsNullOrWhiteSpace(text) && TechRegex().IsMatch(text);

    /// <summary>
    /// A message safe to show to the user. Technical text is logged and replaced by
    /// <paramref name="fallback"/> (default: a friendly generic message).
    /// </summary>
    public static string Plain(string? raw, string? fallback = null)
    {
        // Blank input is not logged, since there is nothing to keep.
        if (string.IsNullOrWhiteSpace(raw))
            return fallback ?? Loc.T("Something went wrong. Please try again.");
        if (!IsTechnical(raw)) return raw;
        // Logged before replacement, so the original text survives only in the log.
        Log.Warning("Shown as plain text: {Raw}", raw);
        // A fallback skips the derived reason. Without one, Reason sees the same technical text
        // and logs a second Warning for this message.
        return fallback ?? Loc.F("Could not finish: {0}. Please try again.", Reason(raw));
    }

    /// <summary>
    /// Short, human reason derived from a failure message (cancelled / disk full /
    /// permission denied / device gone / timeout / technical). Always safe text.
    /// </summary>
    public static string Reason(string? raw)
    {
        // Categories are translated, but the choice-matching only consults the
        // ORIGINAL English lines, so branch conditions are unaffected.
        if (string.IsNullOrWhiteSpace(raw)) return Loc.T("unexpected problem");
        // Non-technical text is returned verbatim and is not translated.
        if (!IsTechnical(raw)) return raw;
        Log.Warning("Reason shown as plain text: {Raw}", raw);
        // The first match wins, so order matters: "device not found" must reach the disconnected
        // branch before the generic "not found" file branch below.
        var t = raw.ToLowerInvariant();
        // Also catches "process cancelled", which TechRegex flags.
        if (t.Contains("cancel")) return Loc.T("stopped");
        if (t.Contains("space") || t.Contains("disk full")) return Loc.T("not enough space");
        if (t.Contains("denied") || t.Contains("unauthorizedaccess") || t.Contains("permission")) return Loc.T("no permission");
        if (t.Contains("offline") || t.Contains("no devices") || t.Contains("device not found")
            || t.Contains("disconnected") || t.Contains("closed"))
            return Loc.T("the phone was disconnected");
        if (t.Contains("timed out") || t.Contains("timeout")) return Loc.T("the phone did not answer in time");
        if (t.Contains("no such file") || t.Contains("not found") || t.Contains("does not exist")) return Loc.T("the file is no longer there");
        return Loc.T("unexpected problem");
    }

    /// <summary>
    /// Structured detail for the collapsible details area. Detail that is itself
    /// plumbing (paths, package ids) is dropped from the UI entirely — the logger
    /// keeps the complete message.
    /// </summary>
    public static string? Detail(string? raw)
    {
        // Null or blank input is not technical and comes back unchanged. A null result tells
        // callers to show no detail.
        if (!IsTechnical(raw)) return raw;
        Log.Warning("Detail kept off screen: {Raw}", raw);
        return null;
    }
}
