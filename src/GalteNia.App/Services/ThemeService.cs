using System.Windows;
using Microsoft.Win32;

namespace GalteNia.App.Services;

/// <summary>
/// Applies the light / dark / system theme at run time by swapping the resource dictionary that
/// defines the app palette. Everything bound through dynamic resources rebinds in place, so no
/// view needs rebuilding on a switch.
/// </summary>
public sealed class ThemeService
{
    private static readonly Uri LightUri = new("pack://application:,,,/Resources/Themes/Light.xaml");
    private static readonly Uri DarkUri = new("pack://application:,,,/Resources/Themes/Dark.xaml");

    private readonly AppSettings _settings;
    private bool _watchingSystem;

    public ThemeService(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>The preference the user chose; <see cref="AppTheme.System"/> follows Windows.</summary>
    public AppTheme Preference { get; private set; }

    /// <summary>Whether the active palette is dark — what "System" resolves to right now.</summary>
    public bool IsDark { get; private set; }

    public event EventHandler? ThemeChanged;

    /// <summary>
    /// Switches palette. <paramref name="persist"/> false applies without saving the choice.
    /// </summary>
    public void Apply(AppTheme preference, bool persist = true)
    {
        Preference = preference;
        if (persist)
        {
            _settings.Theme = preference;
            _settings.Save();
        }

        // Calling this repeatedly with System subscribes only once (see WatchSystem).
        WatchSystem(preference == AppTheme.System);
        // An explicit Dark ignores Windows; System reads the registry at this moment.
        SetPalette(preference == AppTheme.Dark || (preference == AppTheme.System && WindowsAppsUseDark()));
    }

    /// <summary>Flips dark ↔ light from wherever the palette currently is, saving the choice.</summary>
    public void Toggle() => Apply(IsDark ? AppTheme.Light : AppTheme.Dark);

    private void SetPalette(bool dark)
    {
        var dictionaries = System.Windows.Application.Current.Resources.MergedDictionaries;
        // There is exactly one palette dictionary; match by URI rather than by position, so
        // reinserting it can never disturb the ordering of the other dictionaries.
        var current = dictionaries.FirstOrDefault(d =>
            d.Source == LightUri || d.Source == DarkUri
            || (d.Source?.OriginalString.EndsWith("Themes/Light.xaml", StringComparison.OrdinalIgnoreCase) ?? false)
            || (d.Source?.OriginalString.EndsWith("Themes/Dark.xaml", StringComparison.OrdinalIgnoreCase) ?? false));
        // Matching on the end of OriginalString also finds a palette loaded from XAML with a
        // relative Source, which is not equal to the pack URI.
        var next = new ResourceDictionary { Source = dark ? DarkUri : LightUri };

        // Index 0 is used because a later merged dictionary defining the same key takes precedence
        // over the palette.
        if (current is null)
            dictionaries.Insert(0, next);
        else
            dictionaries[dictionaries.IndexOf(current)] = next;

        IsDark = dark;
        // Apply raises this on every call, even when the palette is unchanged.
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    // Following "System" has to react when the user changes light/dark in Windows while the app
    // is open; an explicit choice must not, or flipping Windows would silently undo it.
    private void WatchSystem(bool watch)
    {
        // The guard keeps the subscription to one. The static SystemEvents event holds this
        // instance alive while it is subscribed.
        if (watch == _watchingSystem) return;
        _watchingSystem = watch;
        if (watch) SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        else SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Preference is checked as well, so a notification that arrives after an explicit theme
        // was picked changes nothing.
        if (e.Category != UserPreferenceCategory.General || Preference != AppTheme.System) return;
        // Resources must be swapped on the dispatcher, whatever thread the event arrives on.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var dark = WindowsAppsUseDark();
            // General fires for many unrelated setting changes, so the palette is swapped only
            // when dark actually changed.
            if (dark != IsDark) SetPalette(dark);
        });
    }

    /// <summary>
    /// The light/dark choice Windows publishes for apps (Settings → Personalisation → Colors).
    /// </summary>
    private static bool WindowsAppsUseDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or value, or a non-DWORD value, reads as light; only 0 means dark.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (System.Security.SecurityException)
        {
            // If the key cannot be read, the palette falls back to light.
            return false;
        }
    }
}
