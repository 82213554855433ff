using System.Text.Json;

namespace GalteNia.Data;

/// <summary>
/// A version-gated note. When an Android-version field is present it only applies on builds
/// inside [MinAndroid, MaxAndroid]; an absent bound is open-ended.
/// </summary>
public sealed record VersionNote(int? MinAndroid, int? MaxAndroid, string? Text)
{
    /// <summary>
    /// Null means the Android version is unknown, not that the note is unbounded.
    /// </summary>
    public bool AppliesTo(int? android)
    {
        if (android is int v)
        {
            // Both bounds are inclusive: Min 9, Max 11 applies on 9, 10 and 11 and rejects 8 and
            // 12.
            if (MinAndroid is int lo && v < lo) return false;
            if (MaxAndroid is int hi && v > hi) return false;
            return true;
        }
        // Unknown Android version: show only notes with no android bound at all.
        return MinAndroid is null && MaxAndroid is null;
    }
}

// ---------------------------------------------------------------------------
// Guide simulation content: the happy-path screens for Developer options and
// USB debugging, plus version-gated blocker paths that replace them.
// ---------------------------------------------------------------------------

/// <summary>Content-schema wrapper for the guide simulation.</summary>
public sealed record GuideSimulation(
    List<SimScreen>? DeveloperOptions,
    List<SimScreen>? UsbDebugging,
    List<SimBlocker>? Blockers);

/// <summary>
/// Every field is nullable, so consumers must treat each absent value as "not shown" rather than
/// assume content.
/// </summary>
public sealed record SimScreen(
    string? Title,
    List<string>? Rows,
    string? Tap,
    int? Taps,
    string? Toast,
    string? Toggle,
    bool? TurnOff,
    string? Confirm);

/// <summary>
/// A path that replaces the happy path on a specific Android build range. An absent bound
/// is open-ended; an unknown Android version always applies.
/// </summary>
public sealed record SimBlocker(
    string? Name,
    int? MinAndroid,
    int? MaxAndroid,
    List<SimScreen>? Screens)
{
    public bool AppliesTo(int? android)
    {
        // Unlike VersionNote, an unknown Android version makes every blocker apply, even ones with
        // bounds, so a device with no reported version gets every blocker path.
        if (android is not int v) return true;
        if (MinAndroid is int lo && v < lo) return false;
        if (MaxAndroid is int hi && v > hi) return false;
        return true;
    }
}
