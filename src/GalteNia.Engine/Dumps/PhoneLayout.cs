using System.Text.RegularExpressions;

namespace GalteNia.Engine.Dumps;

/// <summary>
/// How an extracted phone lays a dump out, and the translation between its paths and the ones a merge carries.
/// </summary>
/// <remarks>
/// A backup names every file it holds by where it lives on the device, not by where it sits in the dump, so the listing
/// has to put every file under the path it would have had in a backup.
/// </remarks>
public sealed partial class PhoneLayout
{
    /// <summary>
    /// A layout that translates nothing: every path is left as it is.
    /// </summary>
    public static readonly PhoneLayout None = new(DumpPlatform.Unknown, string.Empty);

    /// <summary>
    /// Which kind of phone the dump is of, and so how its paths translate into a backup.
    /// </summary>
    public DumpPlatform Platform { get; }

    /// <summary>
    /// What a dump path begins with where the files sit under the device's root, and what is stripped from every dump path
    /// that is translated.
    /// </summary>
    public string Root { get; }

    /// <summary>
    /// Keys look like "Data/Application/&lt;folder&gt;", three segments taken from below
    /// var/mobile/Containers/, compared without case.
    /// </summary>
    private readonly Dictionary<string, string> _containers;

    /// <param name="platform">Which kind of phone the dump is of.</param>
    /// <param name="root">What every dump path that is translated begins with and is stripped of.</param>
    /// <param name="containers">
    /// The domain of each sandboxed directory in the dump, keyed by its kind, its type and its folder name.
    /// </param>
    private PhoneLayout(DumpPlatform platform, string root, Dictionary<string, string>? containers = null)
    {
        Platform = platform;
        Root = root;
        _containers = containers ?? new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Which of the two layouts a set of dump paths names, and what their relative part begins with.
    /// </summary>
    /// <remarks>
    /// iOS is chosen where at least as many paths match it as match Android.
    /// </remarks>
    public static PhoneLayout Detect(IEnumerable<string> paths)
    {
        var ios = 0;
        var android = 0;

        string? privateRoot = null;
        string? varRoot = null;
        string? androidRoot = null;

        foreach (var path in paths)
        {
            // The private/ form is tested first, since a private/var/mobile/ path would also match
            // the bare var/mobile/ pattern.
            if (IosPrivate().Match(path) is { Success: true } private_)
            {
                ios++;
                // Only the first match sets the root; later paths under other prefixes still count
                // towards the platform but do not move it.
                privateRoot ??= private_.Groups["root"].Value;
            }
            else if (IosVar().Match(path) is { Success: true } var_)
            {
                ios++;
                varRoot ??= var_.Groups["root"].Value;
            }
            else
            {
                var match = AndroidApp().Match(path);
                // A root ending in "Android/" means the match sits under external storage's
                // Android/data tree, so the path is retested as media instead of app data.
                if (!match.Success || match.Groups["root"].Value.EndsWith("Android/", StringComparison.OrdinalIgnoreCase))
                {
                    match = AndroidMedia().Match(path);
                    if (!match.Success)
                        continue;
                }

                android++;

                // Only what precedes the data directory varies, and the shortest root is the one every other of those
                // paths is nested inside.
                var root = match.Groups["root"].Value;
                if (androidRoot is null || root.Length < androidRoot.Length)
                    androidRoot = root;
            }
        }

        // A tie goes to iOS, and with no matches of either kind the layout is None.
        if (ios > 0 && ios >= android)
        {
            // A /private/ root wins over a bare /var/ one; in both the root ends right before 'var/'.
            return privateRoot is null
                ? new PhoneLayout(DumpPlatform.Ios, varRoot!)
                : new PhoneLayout(DumpPlatform.Ios, privateRoot + "private/");
        }

        // The Android root stops before data/, user/N or media/0/, which is why Logical adds
        // "data/" back.
        return android > 0 ? new PhoneLayout(DumpPlatform.Android, androidRoot!) : None;
    }

    /// <summary>
    /// A copy of the layout that also knows the domain of the given containers.
    /// </summary>
    public PhoneLayout WithContainers(IReadOnlyDictionary<string, string> containers)
    {
        // The new names win over any already here.
        var all = new Dictionary<string, string>(_containers, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, domain) in containers)
            all[key] = domain;

        return new(Platform, Root, all);
    }

    /// <summary>
    /// The key of the container a path is the metadata file of, where it is one.
    /// </summary>
    public string? ContainerOfMetadata(string path)
    {
        if (Platform != DumpPlatform.Ios ||
            !path.EndsWith("/.com.apple.mobile_container_manager.metadata.plist", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var relative = Relative(path);
        if (relative is null || !relative.StartsWith("var/mobile/Containers/", StringComparison.OrdinalIgnoreCase))
            return null;

        var segments = relative.Split('/');
        // A relative path "var/mobile/Containers/Data/Application/X/file.plist" splits into 7
        // segments, and segments 3 to 5 give "Data/Application/X"; deeper metadata files are
        // ignored.
        return segments.Length == 7 ? string.Join('/', segments[3..6]) : null;
    }

    /// <summary>
    /// Which domain an application's container belongs to, from its folder and its identifier.
    /// </summary>
    /// <remarks>
    /// A container of any other kind than the three below has no domain.
    /// </remarks>
    public static string? DomainFor(string containerKey, string identifier)
    {
        var parts = containerKey.Split('/');
        if (parts.Length != 3)
            return null;

        // Kind and type are lowered so the match ignores their case in the dump.
        return (parts[0].ToLowerInvariant(), parts[1].ToLowerInvariant()) switch
        {
            ("data", "application") => "AppDomain-" + identifier,
            ("shared", "appgroup") => "AppDomainGroup-" + identifier,
            ("data", "pluginkitplugin") => "AppDomainPlugin-" + identifier,
            _ => null,
        };
    }

    /// <summary>
    /// What follows the root in one of the dump's paths, or null where the path does not lie under it.
    /// </summary>
    public string? Relative(string path)
    {
        if (Platform == DumpPlatform.Unknown || !path.StartsWith(Root, StringComparison.OrdinalIgnoreCase))
            return null;

        return path[Root.Length..];
    }

    /// <summary>
    /// The path a file of the dump carries in a backup, or its own where it does not lie under the root.
    /// </summary>
    public string Logical(string path)
    {
        var relative = Relative(path);
        if (relative is null)
            return path;

        if (Platform == DumpPlatform.Android)
            return "data/" + relative;

        if (!relative.StartsWith("var/mobile/", StringComparison.OrdinalIgnoreCase))
        {
            // Each known system directory maps to its own domain with its prefix dropped; any
            // other var/ path keeps its relative path under "private/".
            return relative.StartsWith("var/root/", StringComparison.OrdinalIgnoreCase) ? "RootDomain/" + relative["var/root/".Length..]
                : relative.StartsWith("var/wireless/", StringComparison.OrdinalIgnoreCase) ? "WirelessDomain/" + relative["var/wireless/".Length..]
                : relative.StartsWith("var/Keychains/", StringComparison.OrdinalIgnoreCase) ? "KeychainDomain/" + relative["var/Keychains/".Length..]
                : relative.StartsWith("var/preferences/", StringComparison.OrdinalIgnoreCase) ? "SystemPreferencesDomain/" + relative["var/preferences/".Length..]
                : "private/" + relative;
        }

        var rest = relative["var/mobile/".Length..];

        if (rest.StartsWith("Containers/", StringComparison.OrdinalIgnoreCase))
        {
            // At most 5 segments, so the file's path inside the container stays whole in the last
            // one; "Containers/Data/Application/X/Documents/a.db" with a known domain becomes
            // "<domain>/Documents/a.db".
            var segments = rest.Split('/', 5);
            if (segments.Length == 5)
            {
                // A container whose domain is not known stays under the home domain.
                var key = string.Join('/', segments[1..4]);
                return _containers.TryGetValue(key, out var domain) ? domain + "/" + segments[4] : "HomeDomain/" + rest;
            }

            return "HomeDomain/" + rest;
        }

        // DCIM and PhotoData are tested before the broader Media/ prefix, so photos go to the
        // camera roll domain rather than the media domain.
        return rest.StartsWith("Media/DCIM/", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("Media/PhotoData/", StringComparison.OrdinalIgnoreCase) ? "CameraRollDomain/" + rest
            : rest.StartsWith("Media/", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("Library/SMS/Attachments/", StringComparison.OrdinalIgnoreCase) ? "MediaDomain/" + rest
            : "HomeDomain/" + rest;
    }

    /// <summary>
    /// A path under a private/var/mobile/ tree, with what precedes it as the root.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^(?<root>(?:.*/)?)private/var/mobile/", RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex IosPrivate();

    /// <summary>
    /// A path under a var/mobile/ tree without a private/ directory above it, with what precedes it as the root.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^(?<root>(?:.*/)?)var/mobile/(?:Library|Media|Containers)/", RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex IosVar();

    /// <summary>
    /// A path into an Android application's private data, with what precedes the data or user directory as the root.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^(?<root>(?:.*/)?)(?:data|user/\d+|user_de/\d+)/(?<pkg>[A-Za-z][\w-]*(?:\.[\w-]+)+)/(?:databases|shared_prefs|files|cache)/")]
    private static partial System.Text.RegularExpressions.Regex AndroidApp();

    /// <summary>
    /// A path into user 0's external storage, with what precedes it as the root.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^(?<root>(?:.*/)?)media/0/(?:DCIM|Pictures|Download|WhatsApp|Android)/", RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex AndroidMedia();
}
