using System.Text.Json;

namespace GalteNia.Data;

/// <summary>A known app and whether the phone has it installed.</summary>
public sealed record DetectedApp(string Name, string Id, bool Installed);

/// <summary>
/// The apps the program knows, by Android package name and iOS bundle id, read from the shipped
/// <c>Resources/app-support.json</c> or from the file at the path given.
/// </summary>
public sealed class AppSupportRegistry
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private sealed record KnownApp(string Name, string? Android, string? Ios);

    private readonly IReadOnlyList<KnownApp> _apps;

    private AppSupportRegistry(IReadOnlyList<KnownApp> apps) => _apps = apps;

    public static AppSupportRegistry Load(string? path = null)
    {
        using var stream = path is not null ? File.OpenRead(path)
            : typeof(AppSupportRegistry).Assembly.GetManifestResourceStream("GalteNia.Data.Resources.app-support.json")!;
        return new AppSupportRegistry(JsonSerializer.Deserialize<List<KnownApp>>(stream, Json) ?? []);
    }

    private static string? IdOf(KnownApp app, bool ios) => ios ? app.Ios : app.Android;

    /// <summary>Every known app of the platform, installed ones first, each marked by whether
    /// <paramref name="installedIds"/> holds its id (ignoring case).</summary>
    public IReadOnlyList<DetectedApp> Match(bool ios, IEnumerable<string> installedIds)
    {
        var installed = new HashSet<string>(installedIds, StringComparer.OrdinalIgnoreCase);
        return _apps.Where(a => IdOf(a, ios) is not null)
            .Select(a => new DetectedApp(a.Name, IdOf(a, ios)!, installed.Contains(IdOf(a, ios)!)))
            .OrderByDescending(a => a.Installed).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>How many of the installed ids are not known apps of the platform.</summary>
    public int UnknownCount(bool ios, IEnumerable<string> installedIds)
    {
        var known = new HashSet<string>(_apps.Select(a => IdOf(a, ios)).OfType<string>(), StringComparer.OrdinalIgnoreCase);
        return installedIds.Distinct(StringComparer.OrdinalIgnoreCase).Count(id => !known.Contains(id));
    }
}
