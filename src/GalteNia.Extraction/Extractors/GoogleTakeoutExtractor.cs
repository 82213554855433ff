/*
 * Turns a Google Takeout export into recovered artifacts, part by part. Parts resolves the device
 * path to ZIP files or unpacked folders, and ExtractAsync opens each one and walks its file list
 * twice. The first pass parses the known sections into records and saves Photos sidecar time and
 * coordinates in a dictionary. The second pass lists the remaining files as file-index rows and
 * attaches any saved sidecar data to the matching picture. Counters shared across all parts drive
 * the location cap and the closing warnings, while Record and LocationRecord build the rows with
 * their metadata.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Extraction.Parsers;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Reads a Google Takeout export: the ZIP files the owner downloaded from takeout.google.com,
/// or the folder one of them unpacks into.
///
/// Google Contacts (.vcf), Google Calendar (.ics), Chrome history and bookmarks,
/// Location History, Gmail (.mbox) and Keep notes are read where they sit, as streams.
/// Everything else in the export is listed with its size, modified time, section and path.
///
/// A Photos <c>.json</c> sidecar names its picture, so its time and place attach to the
/// picture's row rather than standing alone.
/// </summary>
public sealed partial class GoogleTakeoutExtractor : IArtifactExtractor
{
    /// <summary>The ceiling on listed location points, so an export holding a decade of
    /// driving cannot file a million rows. Past it the scan says how many are held back.</summary>
    public const int MaxLocationPoints = 200_000;

    public string Name => "Google Takeout export";

    /// <summary>
    /// Every artifact type is declared, because the second pass lists whatever type
    /// FileTypes.Classify gives a file.
    /// </summary>
    public IReadOnlyCollection<ArtifactType> Produces { get; } = Enum.GetValues<ArtifactType>();

    /// <summary>
    /// Claimed only for devices imported as a Google Takeout source; any other imported kind is
    /// left to other extractors.
    /// </summary>
    public bool CanHandle(ExtractionContext ctx) => ctx.Session.Device.ImportedKind == ImportedSourceKind.GoogleTakeout;

    /// <summary>What the device root means: a Takeout archive is a ZIP file itself; a
    /// downloads folder holds one ZIP per export part. One part opens as written.</summary>
    public static IReadOnlyList<string> Parts(string path)
    {
        // An existing file is taken as the single part whatever its extension, so a lone ZIP is
        // opened directly.
        if (File.Exists(path))
            return [path];
        var found = new List<string>();
        // The folder itself counts as an unpacked part if it contains a Takeout subfolder or is
        // named Takeout. Trailing separators are trimmed first, so "D:\Takeout\" still matches.
        if (Directory.Exists(Path.Combine(path, "Takeout")) || Path.GetFileName(path.TrimEnd('\\', '/')).Equals("Takeout", StringComparison.OrdinalIgnoreCase))
            found.Add(path);
        // Sibling takeout-*.zip files in the top directory are added in case-insensitive name
        // order. A folder can therefore yield itself and its ZIPs, and an empty folder yields no
        // parts.
        found.AddRange(Directory.EnumerateFiles(path, "takeout-*.zip").Order(StringComparer.OrdinalIgnoreCase));
        return found;
    }

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var request = ctx.Request;

        // These counters span every part, so the location cap applies to the whole export rather
        // than to each ZIP.
        var locationCount = 0;
        var locationOverflow = 0;
        // Counts matched data files, not rows, so a contacts file that parses to nothing still
        // counts.
        var records = 0;
        foreach (var part in Parts(ctx.Session.Device.ImportedPath!))
        {
            // Disposed at the end of each loop iteration, so only one part is open at a time.
            using var source = ExportSource.Open(part);
            // Materialised once because the file list is walked twice.
            var files = source.Files().ToList();

            // Photos sidecars first: their names are matched when the pictures themselves
            // come around in the second pass.
            var geo = new Dictionary<string, (DateTimeOffset? time, double lat, double lon)>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                // Checked once per file.
                ct.ThrowIfCancellationRequested();
                var section = Section(f.RelativePath);
                // Reports every file visited, including those that no branch handles.
                Report(ctx, f.RelativePath);

                if (section.StartsWith("Contacts/", StringComparison.OrdinalIgnoreCase) && f.Extension == ".vcf"
                    && request.Wants(ArtifactType.Contact))
                {
                    ++records;
                    // The whole .vcf is read into memory and split into VCARD blocks; blocks that
                    // do not parse as a contact are skipped.
                    foreach (var block in PimParsers.FindBlocks(await source.ReadAllAsync(f, ct).ConfigureAwait(false), "VCARD"))
                    {
                        if (PimParsers.Contact(block) is { } c)
                            yield return LegacyPhoneBackupExtractor.ContactRecord(c, "Google Contacts", ArtifactSource.VendorBackup, f.RelativePath);
                    }
                }
                else if (section.StartsWith("Calendar/", StringComparison.OrdinalIgnoreCase) && f.Extension == ".ics"
                    && request.Wants(ArtifactType.CalendarEvent))
                {
                    ++records;
                    var text = PimParsers.DecodeText(await source.ReadAllAsync(f, ct).ConfigureAwait(false));
                    // The calendar name is the file name without its extension, so "Work.ics" is
                    // filed under "Work".
                    var calendar = Path.GetFileNameWithoutExtension(f.Name);
                    foreach (var item in PimParsers.CalendarItems(text))
                        yield return LegacyPhoneBackupExtractor.CalendarRecord(item, "Google Calendar", calendar, ArtifactSource.VendorBackup, f.RelativePath);
                }
                else if (section.StartsWith("Chrome/", StringComparison.OrdinalIgnoreCase)
                    && request.Wants(ArtifactType.Url) && f.Name is "History.json" or "BrowserHistory.json")
                {
                    ++records;
                    await using var json = source.OpenRead(f);
                    // Streams the objects of the "Browser History" array instead of loading the
                    // file.
                    await foreach (var entry in JsonArrayStream.ObjectsAsync(json, "Browser History", ct).ConfigureAwait(false))
                    {
                        var url = Str(entry, "url");
                        // Entries without a URL string are dropped.
                        if (url.Length == 0) continue;
                        var title = Str(entry, "title");
                        // time_usec is microseconds, so dividing by 1000 gives milliseconds:
                        // 1700000000123456 becomes 1700000000123. A missing or zero value leaves
                        // the time empty.
                        var when = entry.TryGetProperty("time_usec", out var u) && u.TryGetInt64(out var usec) && usec > 0
                            ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeMilliseconds(usec / 1000) : null;
                        // With no title, the URL becomes the title, and Trim leaves the text as
                        // just the URL.
                        yield return Record(ArtifactType.Url, "Chrome", title.Length > 0 ? title : url, $"{title}\n{url}".Trim(), when,
                            new Dictionary<string, string> { ["URL"] = url, ["Title"] = title, ["Kind"] = "History" }, f.RelativePath);
                    }
                }
                else if (section.StartsWith("Chrome/", StringComparison.OrdinalIgnoreCase)
                    && f.Name.Equals("Bookmarks.html", StringComparison.OrdinalIgnoreCase) && request.Wants(ArtifactType.Url))
                {
                    ++records;
                    // Chrome writes bookmarks as HTML even in a Takeout archive of them.
                    var html = System.Text.Encoding.UTF8.GetString(await source.ReadAllAsync(f, ct).ConfigureAwait(false));
                    // Only anchors carrying an ADD_DATE attribute match the pattern; other links
                    // in the file are not read.
                    foreach (Match m in Bookmark().Matches(html))
                    {
                        var title = System.Net.WebUtility.HtmlDecode(m.Groups[3].Value).Trim();
                        // ADD_DATE is read as Unix seconds; zero or non-numeric leaves the time
                        // empty.
                        var when = long.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var added) && added > 0
                            ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(added) : null;
                        // HTML entities in the address are decoded, so "&amp;" becomes "&".
                        var url = System.Net.WebUtility.HtmlDecode(m.Groups[1].Value);
                        yield return Record(ArtifactType.Url, "Chrome", title.Length > 0 ? title : url, $"{title}\n{url}".Trim(), when,
                            new Dictionary<string, string> { ["URL"] = url, ["Title"] = title, ["Kind"] = "Bookmark" }, f.RelativePath);
                    }
                }
                else if (IsLocationFile(section, f) && request.Wants(ArtifactType.Location))
                {
                    ++records;
                    await using var json = source.OpenRead(f);
                    await foreach (var p in LocationsAsync(json, f, ct).ConfigureAwait(false))
                    {
                        // After the cap the stream is still read to the end so the overflow can be
                        // counted, but no rows are produced.
                        if (locationCount >= MaxLocationPoints) { ++locationOverflow; continue; }
                        ++locationCount;
                        yield return p;
                    }
                }
                else if (section.StartsWith("Mail/", StringComparison.OrdinalIgnoreCase)
                    && f.Extension == ".mbox" && request.Wants(ArtifactType.Email))
                {
                    ++records;
                    // One message in memory at a time: a mailbox runs to gigabytes.
                    await using var mbox = source.OpenRead(f);
                    using var reader = new StreamReader(mbox, System.Text.Encoding.UTF8);
                    // Messages come from the reader one at a time, so the mailbox is never held
                    // whole.
                    foreach (var message in PimParsers.Mbox(reader, 4000))
                    {
                        // Checked per message, since a single mailbox can run long.
                        ct.ThrowIfCancellationRequested();
                        yield return LegacyPhoneBackupExtractor.MailRecord(message, "Gmail", ArtifactSource.VendorBackup, f.RelativePath);
                    }
                }
                else if (section.StartsWith("Keep/", StringComparison.OrdinalIgnoreCase)
                    && f.Extension == ".json" && request.Wants(ArtifactType.Note))
                {
                    ++records;
                    // Counted even when the note is unreadable or empty and KeepNote returns null.
                    if (KeepNote(await source.ReadAllAsync(f, ct).ConfigureAwait(false), f.RelativePath) is { } note)
                        yield return note;
                }
                else if (section.StartsWith("Google Photos/", StringComparison.OrdinalIgnoreCase) && f.Extension == ".json")
                {
                    if (PhotoSidecar(await source.ReadAllAsync(f, ct).ConfigureAwait(false)) is { } sidecar)
                        geo[$"{Path.GetDirectoryName(f.RelativePath)}/{sidecar.title}"] = (sidecar.when, sidecar.lat, sidecar.lon);
                }
            }

            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                var section = Section(f.RelativePath);
                var type = FileTypes.Classify(f.Name);
                // Skips structured data files outside Drive, including the sidecars, plus the
                // archive index page and all of Chrome. Drive files of these types are still
                // listed.
                if ((f.Extension is ".json" or ".mbox" or ".vcf" or ".ics" or ".csv"
                     && !section.StartsWith("Drive/", StringComparison.OrdinalIgnoreCase))
                    || f.Name.Equals("archive_browser.html", StringComparison.OrdinalIgnoreCase)
                    || section.StartsWith("Chrome/", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Checked after classification, so the Location row below also needs the picture's
                // type to be wanted.
                if (!request.Wants(type)) continue;
                // The app is the first folder of the section; "Google Photos/Trip/a.jpg" gives
                // "Google Photos".
                var app = section.Split('/')[0];
                // On a miss, coordinates stay at their default: no time and 0, 0.
                geo.TryGetValue($"{Path.GetDirectoryName(f.RelativePath)}/{f.Name}", out var coordinates);
                var metadata = new Dictionary<string, string> { ["App"] = app, ["In export"] = f.RelativePath };
                // Latitude and longitude both zero mean no place was recorded, so no coordinates
                // are added.
                if (coordinates.lat != 0 || coordinates.lon != 0)
                {
                    metadata["Latitude"] = coordinates.lat.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);
                    metadata["Longitude"] = coordinates.lon.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);
                }
                yield return new RecoveredArtifact
                {
                    Type = type, Source = ArtifactSource.VendorBackup, Method = RecoveryMethod.FileIndex,
                    Title = f.Name, SourceApp = app, OriginalPath = f.RelativePath, SizeBytes = f.Size,
                    ContentTimestampUtc = coordinates.time ?? f.Modified,
                    Integrity = new IntegrityScore(IntegrityLevel.Unknown, 0,
                        "listed in the export; copied and verified when saved"),
                    Locator = f.Locator, Metadata = metadata,
                };
                // A geotagged picture also yields its own Location row, alongside its file row.
                if ((coordinates.lat != 0 || coordinates.lon != 0) && request.Wants(ArtifactType.Location))
                    yield return LocationRecord(coordinates.lat, coordinates.lon, coordinates.time,
                        $"Photo {f.Name}", "Google Photos", f.RelativePath, null);
            }
        }

        // Issued once after every part, with the counts formatted with group separators.
        if (locationOverflow > 0)
            ctx.Warnings.Add($"Location history: the first {MaxLocationPoints:N0} points are listed; {locationOverflow:N0} more are in the export but not listed.");
        // Also shown when the request excludes all the parsed types, since records then stays at
        // zero.
        if (records == 0)
            ctx.Warnings.Add("This Takeout export holds no contacts, calendar, Chrome, location, Gmail or Keep data; only its files are listed.");
    }

    /// <summary>A location row, for sidecar photos and Takeout points alike.</summary>
    internal static RecoveredArtifact LocationRecord(double lat, double lon, DateTimeOffset? when, string what, string app, string file,
        int? accuracy, DateTimeOffset? until = null)
    {
        // Six fixed decimals in the invariant culture, so 51.5 reads "51.500000" in any locale.
        var text = $"{lat.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)}, {lon.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)}";
        var meta = new Dictionary<string, string>
        {
            ["Latitude"] = lat.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture),
            ["Longitude"] = lon.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture),
            ["Map"] = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"https://www.openstreetmap.org/?mlat={lat:0.######}&mlon={lon:0.######}#map=17/{lat:0.######}/{lon:0.######}"),
        };
        // Accuracy is written in metres, and the end time is added only when it is given.
        if (accuracy.HasValue) meta["Accuracy"] = $"{accuracy.Value} m";
        if (until.HasValue) meta["Until"] = until.Value.ToString("yyyy-MM-dd HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture);
        // The title joins the label and the coordinates with " · ", for example "Location point ·
        // 51.500000, -0.120000".
        return Record(ArtifactType.Location, app, $"{what} · {text}", $"{what} at {text}", when, meta, file);
    }

    /// <summary>
    /// E7 values are degrees times ten million, so 515000000 becomes 51.5. A missing, non-integer
    /// or zero value gives null.
    /// </summary>
    private static double? E7(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.TryGetInt64(out var v) && v != 0 ? v / 1e7 : null;

    /// <summary>
    /// Parses text such as "51.5°, -0.12°": the degree signs are removed and it is split on the
    /// comma. Anything other than exactly two numbers gives null.
    /// </summary>
    private static (double lat, double lon)? LatLng(string s)
    {
        var parts = s.Replace("°", "", StringComparison.Ordinal).Split(',');
        return parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lon)
            ? (lat, lon) : null;
    }

    /// <summary>
    /// An ISO date under the first name wins. Otherwise a millisecond count under the second name
    /// is used, which is read only when it is stored as a JSON string.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement e, string iso = "timestamp", string ms = "timestampMs")
        => Parse(Str(e, iso)) is { } t ? t
            : long.TryParse(Str(e, ms), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var m) && m > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(m) : null;

    /// <summary>
    /// AssumeUniversal treats a date written without an offset as UTC; an empty or unparsable
    /// string gives null.
    /// </summary>
    private static DateTimeOffset? Parse(string s)
        => s.Length > 0 && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>A Keep note: plain text, or a checklist rendered with its boxes, and its
    /// edit time (microseconds) as the visible one.</summary>
    internal static RecoveredArtifact? KeepNote(byte[] json, string file)
    {
        try
        {
            // Malformed JSON is caught below and yields null rather than ending the scan.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var title = Str(root, "title");
            var text = Str(root, "textContent");
            // A checklist replaces any textContent. Items {"text":"milk","isChecked":true} and
            // {"text":"eggs"} render as "[x] milk\n[ ] eggs".
            if (root.TryGetProperty("listContent", out var items) && items.ValueKind == JsonValueKind.Array)
                text = string.Join("\n", items.EnumerateArray().Select(i => (i.TryGetProperty("isChecked", out var c) && c.ValueKind == JsonValueKind.True ? "[x] " : "[ ] ") + Str(i, "text")));
            // A note with neither a title nor text produces no row.
            if (title.Length == 0 && text.Length == 0) return null;
            // userEditedTimestampUsec is microseconds, divided down to milliseconds as in Chrome
            // history.
            var edited = root.TryGetProperty("userEditedTimestampUsec", out var u) && u.TryGetInt64(out var t) && t > 0
                ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeMilliseconds(t / 1000) : null;
            // Without a title, the first characters of the text stand in, through Snip.
            return Record(ArtifactType.Note, "Google Keep", title.Length > 0 ? title : Snip(text), text, edited,
                new Dictionary<string, string>
                {
                    ["Title"] = title,
                    ["In trash"] = root.TryGetProperty("isTrashed", out var x) && x.ValueKind == JsonValueKind.True ? "Yes" : "No",
                    ["Archived"] = root.TryGetProperty("isArchived", out var y) && y.ValueKind == JsonValueKind.True ? "Yes" : "No",
                }, file);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>A Photos metadata sidecar: the name whose picture it describes, when it was
    /// taken, and where.</summary>
    internal static (string title, DateTimeOffset? when, double lat, double lon)? PhotoSidecar(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var title = Str(root, "title");
            // A sidecar without a title cannot be matched to a picture, so it is dropped.
            if (root.ValueKind != JsonValueKind.Object || title is not { Length: > 0 }) return null;
            // photoTakenTime.timestamp holds Unix seconds as a string.
            var when = root.TryGetProperty("photoTakenTime", out var p) && long.TryParse(Str(p, "timestamp"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var t) && t > 0
                ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(t) : null;
            // Coordinates stay 0 when geoData or either field is missing or not a number, which
            // downstream reads as no place.
            double lat = 0, lon = 0;
            if (root.TryGetProperty("geoData", out var g) && g.ValueKind == JsonValueKind.Object)
            {
                if (g.TryGetProperty("latitude", out var a)) a.TryGetDouble(out lat);
                if (g.TryGetProperty("longitude", out var o)) o.TryGetDouble(out lon);
            }
            // Returned even without a time or place, so a sidecar can still supply only its taken
            // time.
            return (title, when, lat, lon);
        }
        catch (JsonException) { return null; }
    }

    private static string Section(string relative)
    {
        // Everything up to and including the first "Takeout/" is removed, so "Takeout/Keep/a.json"
        // becomes "Keep/a.json". Paths without it are returned whole.
        var at = relative.IndexOf("Takeout/", StringComparison.OrdinalIgnoreCase);
        return at < 0 ? relative : relative[(at + "Takeout/".Length)..];
    }

    /// <summary>
    /// Any .json under a section starting "Location History", with no slash required, or a
    /// Timeline.json anywhere in the export.
    /// </summary>
    private static bool IsLocationFile(string section, ExportFile f)
        => f.Extension == ".json" && (section.StartsWith("Location History", StringComparison.OrdinalIgnoreCase)
           || f.Name.Equals("Timeline.json", StringComparison.OrdinalIgnoreCase));

    /// <summary>Records.json's raw points, Timeline.json's semanticSegments visits and the
    /// older timelineObjects place visits, streamed member by member without holding the file.</summary>
    private static async IAsyncEnumerable<RecoveredArtifact> LocationsAsync(Stream s, ExportFile f,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Records.json holds the raw point stream under "locations".
        if (f.Name.Equals("Records.json", StringComparison.OrdinalIgnoreCase))
        {
            await foreach (var p in JsonArrayStream.ObjectsAsync(s, "locations", ct).ConfigureAwait(false))
            {
                // A point missing either coordinate, or with one stored as zero, is skipped.
                if (E7(p, "latitudeE7") is not { } lat || E7(p, "longitudeE7") is not { } lon) continue;
                // Accuracy is kept only when it fits an int.
                yield return LocationRecord(lat, lon, Time(p, ms: "timestampMs"), "Location point", "Google Location History", f.RelativePath,
                    p.TryGetProperty("accuracy", out var a) && a.TryGetInt32(out var n) ? n : null);
            }
            yield break;
        }
        if (f.Name.Equals("Timeline.json", StringComparison.OrdinalIgnoreCase))
        {
            // Only segments with visit.topCandidate.placeLocation.latLng become rows; activity and
            // path segments are passed over.
            await foreach (var seg in JsonArrayStream.ObjectsAsync(s, "semanticSegments", ct).ConfigureAwait(false))
            {
                if (seg.TryGetProperty("visit", out var visit) && visit.TryGetProperty("topCandidate", out var c)
                    && c.TryGetProperty("placeLocation", out var point) && LatLng(Str(point, "latLng")) is var place
                    && place is not null)
                    yield return LocationRecord(place.Value.lat, place.Value.lon, Parse(Str(seg, "startTime")),
                        $"Visit ({Str(c, "semanticType").ToLowerInvariant()})".Replace(" ()", "", StringComparison.Ordinal),
                        "Google Maps Timeline", f.RelativePath, null, Parse(Str(seg, "endTime")));
            }
            yield break;
        }
        // Every other location file is read as the older timelineObjects layout.
        await foreach (var o in JsonArrayStream.ObjectsAsync(s, "timelineObjects", ct).ConfigureAwait(false))
        {
            // Only the visits: activity segments are routes, not points the device was held at.
            if (o.TryGetProperty("placeVisit", out var pv) && pv.TryGetProperty("location", out var loc)
                && E7(loc, "latitudeE7") is { } lat && E7(loc, "longitudeE7") is { } lon)
            {
                // A missing duration leaves a default element whose kind is not Object, so both
                // times become null.
                var duration = pv.TryGetProperty("duration", out var d) ? d : default;
                var address = Str(loc, "address");
                var record = LocationRecord(lat, lon, duration.ValueKind == JsonValueKind.Object ? Time(duration, "startTimestamp", "startTimestampMs") : null,
                    Str(loc, "name") is { Length: > 0 } name ? name : "Place visit", "Google Location History", f.RelativePath, null,
                    duration.ValueKind == JsonValueKind.Object ? Time(duration, "endTimestamp", "endTimestampMs") : null);
                // Set after the row is built; Record copies metadata into its own dictionary, so
                // this adds to that copy.
                if (address is { Length: > 0 }) record.Metadata["Address"] = address;
                yield return record;
            }
        }
    }

    /// <summary>
    /// Builds a user-export row marked verified. Blank metadata values are dropped, and App and In
    /// export are set last, overriding any same-named keys.
    /// </summary>
    private static RecoveredArtifact Record(ArtifactType type, string app, string title, string text, DateTimeOffset? when,
        Dictionary<string, string> meta, string file)
        => new()
        {
            Type = type, Source = ArtifactSource.VendorBackup, Method = RecoveryMethod.UserExport, Title = title, TextContent = text,
            SourceApp = app, ContentTimestampUtc = when,
            Integrity = IntegrityScore.Verified("read from the owner's Google Takeout export"),
            Metadata = new Dictionary<string, string>(meta.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)))
            {
                ["App"] = app,
                ["In export"] = file,
            },
        };

    /// <summary>
    /// The progress reporter is optional; with none set, nothing is reported.
    /// </summary>
    private static void Report(ExtractionContext ctx, string item)
        => ctx.Progress?.Report(new ScanProgress { DeviceId = ctx.Request.DeviceId, Stage = "Reading the Google Takeout export", CurrentItem = item, Fraction = -1 });

    /// <summary>
    /// Returns "" for a non-object, a missing property or a non-string value, so callers test only
    /// Length.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    /// <summary>
    /// Up to 60 characters are kept whole. Longer text is cut to 57 plus "…", so a 100-character
    /// note gives 58 characters. Line breaks become spaces.
    /// </summary>
    private static string Snip(string s) => s.Length <= 60 ? s.ReplaceLineEndings(" ") : s[..57].ReplaceLineEndings(" ") + "…";

    /// <summary>
    /// Group 1 is the HREF, group 2 the ADD_DATE digits and group 3 the link text without nested
    /// tags. HREF must come before ADD_DATE in the tag.
    /// </summary>
    [GeneratedRegex("<A HREF=\"([^\"]+)\"[^>]*?ADD_DATE=\"(\\d+)\"[^>]*>([^<]*)</A>", RegexOptions.IgnoreCase)]
    private static partial Regex Bookmark();
}
