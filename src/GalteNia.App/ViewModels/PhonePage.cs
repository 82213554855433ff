using GalteNia.App.Controls;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Data;

namespace GalteNia.App.ViewModels;

/// <summary>
/// A connected phone can't usefully "open" until it is ready. What the user needs is to know what's
/// wrong and what to do, and the step that is missing has to be taken on the phone itself. So the page
/// shows what the phone's screen shows, in order, until it's there.
/// </summary>
public static class PhonePhases
{
    /// <summary>An Android phone that is only reachable over MTP — USB debugging isn't on yet.</summary>
    public static bool IsMtpOnlyAndroid(DeviceItem d) =>
        d is { IsAndroid: true, Model.MtpShellPath: not null };

    /// <summary>The phone's actual next step, not a generic intro.</summary>
    public static PhonePhase Of(DeviceItem d, bool scanning, AgentPrepItem? agent)
    {
        // Scanning wins over everything else, so a phone mid-scan never shows a setup step even
        // when it would also need one.
        if (scanning) return PhonePhase.Scanning;
        // The MTP-only check runs before the Apple and authorization checks: an Android with an
        // MTP shell path gets the USB debugging guide whether or not it also needs authorization.
        if (IsMtpOnlyAndroid(d)) return PhonePhase.UsbDebuggingOff;
        // An Apple device that shows up with an MTP shell path is treated like one awaiting
        // authorization, so it gets the Trust prompt too.
        if (d.IsApple && (d.NeedsAuthorization || d.Model.MtpShellPath is not null)) return PhonePhase.Trust;
        if (d.IsAndroid && d.NeedsAuthorization) return PhonePhase.TapAllow;
        // Storage and imported sources are never reported offline, since they have no phone to
        // respond.
        if (!d.IsReady && !d.IsStorage && !d.IsImported) return PhonePhase.Offline;
        // The helper on the phone is waiting for the owner — say what's going on and what to do.
        if (d.IsAndroid && agent is { NeedsOwner: true }) return PhonePhase.AgentNeedsOwner;
        // Reached only when no earlier check fired; the agent check sits after the offline check,
        // so an offline phone reports Offline even if its helper is waiting.
        return PhonePhase.Ready;
    }

    /// <summary>The animation that shows the *current* phase doing something — not the whole setup guide
    /// replaying every time this page is opened.</summary>
    public static IReadOnlyList<SimFrame> Script(DeviceItem d, PhonePhase phase, AgentPrepItem? agent) => phase switch
    {
        PhonePhase.UsbDebuggingOff =>
            [.. (GuideFor(d).Simulate?.DeveloperOptions ?? []).Select(s => ToFrame(s)),
             .. (GuideFor(d).Simulate?.UsbDebugging ?? []).Select(s => ToFrame(s)),
             Allow()],
        PhonePhase.TapAllow => [Allow()],
        PhonePhase.Trust => [new SimFrame(SimKind.Permission, Loc.T("Trust This Computer?"),
                                          Array.Empty<string>(), null, 1, null, false, false, Loc.T("Trust"), 0, Loc.T("Don't Trust"))],
        PhonePhase.AgentNeedsOwner => agent is null ? [] : agent.State == AgentPrepState.WaitingForOwner
            // The phone drew the dialog itself: show *that* dialog, not a generic tap animation — it's
            // closest to what the user is about to see on their own screen, and "Allow" is one tap.
            ? [new SimFrame(SimKind.Permission, Loc.T("Allow MRP-Agent to access this data?"),
                            Array.Empty<string>(), null, 1, null, false, false, Loc.T("Allow"), 0, Loc.T("Don't allow"))]
            // Otherwise just say what is needed — there's no dialog to point at.
            : [new SimFrame(SimKind.Notice, agent.Fix ?? agent.Title, Array.Empty<string>())],
        _ => [],
    };

    /// <summary>The still shot is the last frame of [USB debugging], not Allow — the very step that
    /// was just shown.</summary>
    public static int StillFrame(DeviceItem d, PhonePhase phase)
    {
        // Only the USB debugging phase has a multi-frame script; every other phase's still shot is
        // its first frame.
        if (phase != PhonePhase.UsbDebuggingOff) return 0;
        var sim = GuideFor(d).Simulate;
        // The last guide frame, skipping the Allow card appended after it: with 3 developer-option
        // screens and 2 USB debugging screens this is 3 + 2 - 1 = 4. A guide with no screens
        // yields 0 rather than -1.
        return Math.Max(0, (sim?.DeveloperOptions?.Count ?? 0) + (sim?.UsbDebugging?.Count ?? 0) - 1);
    }

    /// <summary>The headline for the current phase.</summary>
    public static string Title(PhonePhase phase, AgentPrepItem? agent) => phase switch
    {
        PhonePhase.Scanning => Loc.Label("Scanning"),
        PhonePhase.UsbDebuggingOff => Loc.Label("USB Debugging Off"),
        PhonePhase.TapAllow => Loc.Label("Tap Allow On The Phone"),
        PhonePhase.Trust => Loc.Label("Unlock And Tap Trust"),
        PhonePhase.AgentNeedsOwner => agent?.Hint ?? agent?.Fix ?? Loc.Label("Tap On The Phone"),
        PhonePhase.Offline => Loc.Label("Not Responding"),
        _ => Loc.Label("Ready"),
    };

    /// <summary>
    /// Loaded once, on first use, and shared by every page after that.
    /// </summary>
    private static readonly Lazy<AndroidSetupGuides> Guides = new(() => AndroidSetupGuides.Load());

    /// <summary>The guide that fits *this* phone: by manufacturer first, then by the model name, then by
    /// any single word of the model name.</summary>
    private static AndroidSetupGuide GuideFor(DeviceItem d)
    {
        // Manufacturer first, then the model name with its " · MTP" suffix stripped, then each
        // word of the model name; the first hit wins.
        var g = Guides.Value;
        var match = g.Find(d.Model.Manufacturer)
            ?? g.Find(d.Model.Model?.Replace(" · MTP", ""))
            ?? FindByWords(g, d.Model.Model);
        // Resolve is handed null when nothing matched.
        return g.Resolve(match);
    }

    private static AndroidSetupGuide? FindByWords(AndroidSetupGuides g, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // The separators include the middle dot, so the word-by-word pass also splits a name still
        // carrying "· MTP".
        foreach (var word in name.Split([' ', '·', '-', '_'], StringSplitOptions.RemoveEmptyEntries))
            if (g.Find(word) is { } hit) return hit;
        return null;
    }

    /// <summary>The permission dialog the phone draws on its own. Always the same card, always "Allow";
    /// the brand guide changes, this doesn't.</summary>
    private static SimFrame Allow() => new(SimKind.Permission, Loc.T("Allow USB debugging?"),
                                           Array.Empty<string>(), null, 1, null, false, false, Loc.T("Allow"), 0,
                                           Loc.T("Always allow from this computer"));

    /// <summary>A setup step's <see cref="SimScreen"/> as the page's own frame.</summary>
    private static SimFrame ToFrame(SimScreen s) => new(SimKind.List, s.Title, s.Rows ?? [], s.Tap ?? s.Toggle,
        Math.Max(1, s.Taps ?? 1), s.Toast, s.Toggle is not null, s.TurnOff == true, s.Confirm);
}
