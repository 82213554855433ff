using System.Text.Json;

namespace GalteNia.Data;

/// <summary>
/// One maker's way to Developer options and USB debugging: the steps as text, and the screens the
/// guide animates. <see cref="Aliases"/> are other names the maker's phones report (sub-brands).
/// </summary>
public sealed record AndroidSetupGuide(
    string Brand,
    string? Skin,
    List<string>? Aliases,
    List<string>? DeveloperOptions,
    List<string>? UsbDebugging,
    GuideSimulation? Simulate)
{
    /// <summary>True only for the general Android guide used when no maker guide fits.</summary>
    public bool IsGeneral { get; init; }
}

/// <summary>
/// The setup guides: the general Android guide and one per maker. Read from the user's own file at
/// <see cref="UserPath"/> when there is one, else from the shipped examples.
/// </summary>
public sealed class AndroidSetupGuides
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private sealed record GuideFile(AndroidSetupGuide? General, List<AndroidSetupGuide>? Brands);

    private AndroidSetupGuides(AndroidSetupGuide general, IReadOnlyList<AndroidSetupGuide> brands)
    {
        General = general with { IsGeneral = true };
        Brands = brands;
    }

    /// <summary>The guide's JSON the user may edit, in the program's local data folder.</summary>
    public static string UserPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNiaPro", "android-setup-guides.json");

    public AndroidSetupGuide General { get; }

    public IReadOnlyList<AndroidSetupGuide> Brands { get; }

    public static AndroidSetupGuides Load()
    {
        // The user's file replaces the shipped one; one that cannot be read, or has no general
        // guide, is passed over.
        if (File.Exists(UserPath))
        {
            try
            {
                using var own = File.OpenRead(UserPath);
                if (Read(own) is { } guides) return guides;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        using var shipped = typeof(AndroidSetupGuides).Assembly.GetManifestResourceStream("GalteNia.Data.Resources.android-setup-guides.json")!;
        return Read(shipped)!;
    }

    private static AndroidSetupGuides? Read(Stream stream) =>
        JsonSerializer.Deserialize<GuideFile>(stream, Json) is { General: { } general } file
            ? new AndroidSetupGuides(general, file.Brands ?? [])
            : null;

    /// <summary>The maker guide whose brand or alias is <paramref name="name"/> (ignoring case), or null.</summary>
    public AndroidSetupGuide? Find(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        return Brands.FirstOrDefault(b => string.Equals(b.Brand, name, StringComparison.OrdinalIgnoreCase)
            || (b.Aliases ?? []).Contains(name, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The guide to show: the general one for null, else the maker guide with any part it lacks
    /// taken from the general one. A maker guide comes back as a fresh instance on every call.
    /// </summary>
    public AndroidSetupGuide Resolve(AndroidSetupGuide? guide) => guide is null ? General : guide with
    {
        DeveloperOptions = guide.DeveloperOptions ?? General.DeveloperOptions,
        UsbDebugging = guide.UsbDebugging ?? General.UsbDebugging,
        Simulate = guide.Simulate ?? General.Simulate,
    };
}
