using System.Globalization;
using GalteNia.Core;
using GalteNia.Core.Recovery;
using GalteNia.Extraction.Extractors;

namespace GalteNia.Extraction;

/// <summary>What an android on-device file tells us about the Recycle Bin.</summary>
public sealed record TrashedFile(string? OriginalPath, string Name, DateTimeOffset? DeletedUtc, DateTimeOffset? PurgeUtc, string Bin);

/// <summary>
/// Android has no Recycle Bin (a Samsung has one only where the user turned it on). What it has
/// is two kinds of near-copy - one the OS parked somewhere deliberately, one left behind halfway
/// through a file operation - and both come out of <see cref="AndroidLiveMediaExtractor"/> at the
/// same point, when it reads the live tree. Classifying them here, rather than in the walk, keeps
/// the walk describing the device and this saying what the rows mean.
/// </summary>
public static class RecycleBin
{
    /// <summary>Samsung's recycle bin keeps its store and its index under this one directory.</summary>
    private const string SamsungTrash = "/Android/.Trash/";

    /// <summary>The markers inside it that mean something bookkeeping wrote, and never a person.</summary>
    private const string SamsungMarker = ".!%#@$";

    /// <summary>MediaStore renames a trashed row to ".trashed-&lt;epoch&gt;-&lt;original name&gt;" in
    /// place. The app deletes this file with a rename instead of an unlink, so until something else
    /// reuses the name the data is still there - and the timestamp in the name is when it goes for good.</summary>
    private const string MediaStorePrefix = ".trashed-";

    /// <summary>After this long Android removes a MediaStore-trashed item for good, so the date in
    /// the name is when the data stops existing, not when it was deleted.</summary>
    private static readonly TimeSpan MediaStoreRetention = TimeSpan.FromDays(30);

    //Samsung writes .nomedia and is_legacy_not_exist_file into its own bin, as bookkeeping for the
    //app's gallery index, and the walk is the only place that still holds the Files-by-Google rows,
    //so this is the only place it can be said: the same pair reads as a deleted photo anywhere else.
    /// <summary>True when this is one of the two files Samsung writes into its own recycle bin about its own bookkeeping.</summary>
    public static bool IsBookkeeping(string path)
    {
        // With no slash LastIndexOf gives -1, so the whole string is taken as the name.
        var slash = path.LastIndexOf('/');
        var name = path[(slash + 1)..];
        // The directory test ignores case but the legacy marker name must match exactly, so only
        // those two names inside the Samsung bin count.
        return path.Contains(SamsungTrash, StringComparison.OrdinalIgnoreCase)
            && (name.Equals(".nomedia", StringComparison.OrdinalIgnoreCase) || name.Equals("is_legacy_not_exist_file", StringComparison.Ordinal));
    }

    /// <summary>Turns a live file the walk reached into what the recycle bin said about it, or null when the file was never one of them.</summary>
    public static TrashedFile? Recognize(string path)
    {
        // Null, empty and paths ending in a slash have no file name to classify, so they are never
        // treated as trashed.
        if (string.IsNullOrEmpty(path)) return null;
        var slash = path.LastIndexOf('/');
        var name = path[(slash + 1)..];
        if (name.Length == 0) return null;

        // /Android/.Trash/<package>/<folder>/<millis>/<the original folder>/.!%#@$/<name>
        var markerAt = path.IndexOf(SamsungTrash, StringComparison.OrdinalIgnoreCase);
        // The Samsung bin is checked first, so a .trashed- name inside it is read by the Samsung
        // layout, not the MediaStore rule.
        if (markerAt >= 0) return Samsung(path[(markerAt + SamsungTrash.Length)..], name);

        // There is exactly one stamp in this name format, in seconds, and it says when the OS purges it.
        if (name.StartsWith(MediaStorePrefix, StringComparison.Ordinal))
        {
            // For ".trashed-1700000000-IMG_1.jpg" this leaves "1700000000-IMG_1.jpg": the stamp
            // before the first dash, the original name after it.
            var rest = name[MediaStorePrefix.Length..];
            var dash = rest.IndexOf('-');
            // A dash at the start or the end means there is no stamp or no name, and a stamp that
            // is not an integer is not this format; each gives null.
            if (dash <= 0 || dash == rest.Length - 1 || !long.TryParse(rest.AsSpan(0, dash), out var epochSeconds)) return null;
            // The stamp is read as seconds and scaled to milliseconds, because Epoch works in
            // milliseconds.
            var purge = Epoch(epochSeconds * 1000);
            // The original path is the same folder with the prefix and stamp removed. The stamp is
            // kept as the purge time, and the deletion time is placed 30 days before it.
            return new TrashedFile(path[..(slash + 1)] + rest[(dash + 1)..], rest[(dash + 1)..],
                purge - MediaStoreRetention, purge, "Android recycle bin");
        }
        return null;
    }

    /// <summary>
    /// inBin is the path after "/Android/.Trash/", so parts[0] is the package that owns the bin.
    /// </summary>
    private static TrashedFile Samsung(string inBin, string name)
    {
        var parts = inBin.Split('/');
        var bin = parts[0] switch
        {
            "com.sec.android.gallery3d" => "Samsung Gallery recycle bin",
            "com.sec.android.app.myfiles" => "Samsung My Files recycle bin",
            "com.sec.android.app.voicenote" => "Samsung Voice Recorder recycle bin",
            _ => "Samsung recycle bin",
        };
        // The stamp is when the item went into the bin; the folders between it and the marker are
        // where the file was before.
        var marker = Array.IndexOf(parts, SamsungMarker);
        // The marker must sit directly above the file and have at least package, folder and stamp
        // before it. For "pkg/f/1700000000000/DCIM/Camera/.!%#@$/a.jpg" the original path is
        // "/DCIM/Camera/a.jpg".
        if (marker == parts.Length - 2 && marker >= 3 && long.TryParse(parts[2], out var stamp) && Epoch(stamp) is { } deleted)
            return new TrashedFile("/" + string.Join('/', parts[3..marker]) + "/" + name, name, deleted, null, bin);
        // Any other layout still names the bin, but claims no origin or date.
        return new TrashedFile(null, name, null, null, bin);
    }

    /// <summary>Says it in the artifact's own words rather than keeping a field only this
    /// extractor fills, then raises the kind so it is judged as what it is.</summary>
    public static RecoveredArtifact Mark(RecoveredArtifact a)
    {
        // The locator path wins over OriginalPath, because it is where the file actually sits now.
        var path = a.Locator?.Path ?? a.OriginalPath;
        // Artifacts the recycle bin rules do not recognize are returned unchanged, as the same
        // instance.
        if (path is null || RecycleBin.Recognize(path) is not { } d) return a;

        // "Recycle bin" is what a list is filtered on, "Location in recycle bin" is the row-level fact.
        var meta = new Dictionary<string, string>(a.Metadata)
        {
            ["Recycle bin"] = d.Bin,
            ["Location in recycle bin"] = path,
        };
        if (d.DeletedUtc is { } from) meta["Deleted"] = from.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
        if (d.PurgeUtc is { } gone) meta["Removed from the phone for good after"] = gone.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Resolved before the record is built, because the record holds the locator and the locator
        // holds the same path either way. A .trashed- copy is stored under the app's own tree, so the
        // folder is what names it; the path form names anything else.
        var app = d.OriginalPath is not null ? AndroidLiveMediaExtractor.AppOf(d.OriginalPath) ?? a.SourceApp : a.SourceApp;
        // A stale App entry is removed when no app can be named, so the metadata never contradicts
        // SourceApp.
        if (app is not null) meta["App"] = app; else meta.Remove("App");

        var locator = a.Locator;
        return a with
        {
            Source = ArtifactSource.RecycleBin,
            Type = FileTypes.Classify(d.Name),
            Title = d.Name,
            // When the origin is unknown, the bin location is the only path there is.
            OriginalPath = d.OriginalPath ?? path,
            SourceApp = app,
            // An existing locator keeps its path and only takes the real name. Without one, the file
            // is addressed on the device by its bin path.
            Locator = locator is not null ? locator with { FileName = d.Name } : new ContentLocator
            {
                Kind = ContentLocatorKind.DeviceFile,
                Path = path,
                DeviceId = a.Metadata.GetValueOrDefault("Listed on device"),
                Length = a.SizeBytes,
                FileName = d.Name,
            },
            Metadata = meta,
        };
    }

    private static DateTimeOffset? Epoch(long ms)
    {
        // Stamps below this floor are rejected as a bad clock rather than read as a date.
        if (ms < 1199145600000L) return null;                                // a wrong clock is not a deletion date
        // Clamped to the largest value FromUnixTimeMilliseconds accepts, so a huge stamp cannot
        // make it throw.
        var t = DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(ms, 253402300799000L));
        // Dates more than 400 days ahead are dropped, not shown as a future deletion.
        return t > DateTimeOffset.UtcNow.AddDays(400) ? null : t;
    }
}
