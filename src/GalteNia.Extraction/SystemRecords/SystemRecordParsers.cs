/*
 * Turns raw text from Android tools (property dumps, dumpsys output, Wi-Fi lists, logs) and
 * already-parsed iOS backup property lists into RecoveredArtifact records. Each parser that yields
 * artifacts builds them through Record, which stamps the artifact type, source, recovery method,
 * integrity reason and a kind entry in the metadata. Packages must run first, because
 * InstalledApps takes its package list. ParseOffset supplies the device-local offset that Packages
 * and AppUsage pass on to LocalTime. The class keeps no state, and the source-generated regexes at
 * the end are shared by the parsers, which is why the class is partial.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using GalteNia.Core;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.SystemRecords;

/// <summary>
/// The records a device's operating system keeps about its owner, normalised into
/// <see cref="RecoveredArtifact"/>s: a phone's own settings — the device identity, the Wi-Fi
/// networks it has joined, its SIM cards, its accounts — the apps it has installed and used,
/// and its log files.
///
/// These are pure parsers over the text `adb`/`libimobiledevice` return, so they are testable
/// in isolation and shared by every backend that reads the same OS.
/// </summary>
public static partial class SystemRecordParsers
{
    /// <summary>
    /// Metadata key that Record always sets to the record kind. Because it is written last, it
    /// replaces any entry of the same name in the caller's metadata.
    /// </summary>
    public const string KindKey = "Record kind";

    /// <summary>
    /// Longest log an artifact carries — older lines are cut off rather than kept.
    /// </summary>
    public const int MaxLogChars = 1_000_000;

    /// <summary>
    /// Method is UserExport only for CommandLine sources and DirectCopy for every other source.
    /// Metadata drops entries whose value is empty or whitespace, so callers can fill absent fields
    /// with "" without cluttering the record. The kind is stored both as SourceApp and under
    /// KindKey.
    /// </summary>
    public static RecoveredArtifact Record(
        string kind,
        string title,
        string? text,
        DateTimeOffset? when,
        Dictionary<string, string> meta,
        ArtifactSource source = ArtifactSource.LiveFilesystem,
        string? integrityReason = null) => new()
        {
            Type = ArtifactType.DeviceSystemInfo,
            Source = source,
            Method = source == ArtifactSource.CommandLine ? RecoveryMethod.UserExport : RecoveryMethod.DirectCopy,
            Title = title,
            TextContent = text,
            SourceApp = kind,
            ContentTimestampUtc = when,
            Integrity = IntegrityScore.Verified(integrityReason ?? "reported by the device's operating system"),
            Metadata = new Dictionary<string, string>(meta.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))) { [KindKey] = kind }
        };

    // ------------------------------------------------------------------ #
    // Device identity
    // ------------------------------------------------------------------ #

    /// <summary>One record holding what the device says about itself.</summary>
    public static RecoveredArtifact DeviceInformation(MobileDevice d)
    {
        // Empty strings mark absent values; they are left out of the text below and dropped from
        // metadata by Record. Storage is shown in decimal GB, so 128_000_000_000 bytes gives "128
        // GB total", and a missing free figure shows as 0 GB. The serial falls back to the device
        // id.
        var fields = new Dictionary<string, string>
        {
            ["Manufacturer"] = d.Manufacturer ?? "",
            ["Model"] = d.Model ?? "",
            ["Model code"] = d.ModelCode ?? "",
            ["Platform"] = d.Platform.ToString(),
            ["OS version"] = d.OsVersion ?? "",
            ["Build"] = d.BuildNumber ?? "",
            ["Serial / id"] = d.SerialNumber ?? d.DeviceId,
            ["IMEI"] = d.Imei ?? "",
            ["Storage"] = d.TotalStorageBytes is { } total
                ? $"{total / 1_000_000_000.0:0.#} GB total, {(d.FreeStorageBytes ?? 0) / 1_000_000_000.0:0.#} GB free"
                : "",
            ["Rooted / jailbroken"] = d.Capabilities.IsRooted || d.Capabilities.IsJailbroken ? "Yes (by the owner)" : "No",
            ["Encrypted at rest"] = d.Capabilities.EncryptedAtRest ? "Yes" : "No"
        };
        // TryAdd lets a built-in field win over a detail with the same label, and among repeated
        // labels the first detail wins.
        foreach (var detail in d.Details)
            fields.TryAdd(detail.Label, detail.Value);

        // The text holds only non-empty fields, one "Key: Value" per line.
        var text = string.Join("\n", fields.Where(kv => kv.Value.Length > 0).Select(kv => $"{kv.Key}: {kv.Value}"));
        // The timestamp is the time of reading, not a time reported by the device.
        return Record("Device information", d.DisplayName, text, DateTimeOffset.UtcNow, fields);
    }

    // ------------------------------------------------------------------ #
    // Wi-Fi
    // ------------------------------------------------------------------ #

    /// <summary>
    /// Saved networks, one per network id with its security scheme. A network listed more than
    /// once has its entries merged. The passphrase is never returned — Android keeps it in a
    /// store only it can read.
    /// </summary>
    public static List<RecoveredArtifact> WifiNetworks(string output)
    {
        // Keyed by the network id column as text, compared ordinally.
        var networks = new Dictionary<string, (string Ssid, List<string> Security)>(StringComparer.Ordinal);
        foreach (var raw in output.Split('\n'))
        {
            // Strips a trailing carriage return so output with CRLF line endings parses the same
            // as output with LF.
            var line = raw.TrimEnd('\r');
            // Skips blank lines and the column header.
            if (line.Length == 0 || line.StartsWith("Network Id", StringComparison.OrdinalIgnoreCase))
                continue;
            // Columns are split on runs of two or more whitespace characters, so an SSID
            // containing single spaces stays in one column.
            var cols = ColumnSplit().Split(line.Trim());
            // Rows whose first column is not an integer id are ignored.
            if (cols.Length < 2 || !int.TryParse(cols[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                continue;
            var ssid = cols[1];
            // Security is read only when there are at least three columns, taking the last one
            // with any trailing '^' removed. A two-column row adds no security scheme.
            var security = cols.Length > 2 ? cols[^1].TrimEnd('^') : "";
            // The first row for an id fixes the SSID. The tuple shares its List with the stored
            // entry, so later rows add distinct security schemes to the stored entry directly.
            if (!networks.TryGetValue(cols[0], out var entry))
                networks[cols[0]] = entry = (ssid, []);
            if (security.Length > 0 && !entry.Security.Contains(security))
                entry.Security.Add(security);
        }

        // A network with no security scheme gets text ending in "SSID · " and an empty Security
        // field, which Record drops.
        return [.. networks.Values.Select(n => Record("Wi-Fi network", n.Ssid, $"{n.Ssid} · {string.Join(", ", n.Security)}", null,
            new Dictionary<string, string>
            {
                ["Network name (SSID)"] = n.Ssid,
                ["Security"] = string.Join(", ", n.Security),
                ["Password"] = "Not readable: Android keeps saved Wi-Fi passwords private"
            }))];
    }

    // ------------------------------------------------------------------ #
    // SIM
    // ------------------------------------------------------------------ #

    /// <summary>
    /// One record per SIM slot. The phone number itself needs carrier permission on Android 10
    /// and later, so it is shown as not readable rather than guessed.
    /// </summary>
    public static List<RecoveredArtifact> SimCards(string getprop)
    {
        // Property values parsed from getprop's "[key]: [value]" lines.
        var props = GetProps(getprop);

        // An index past the end of a property's list yields "", so properties listing fewer slots
        // than gsm.sim.state do not throw.
        string At(string[] a, int i) => i < a.Length ? a[i].Trim() : "";
        // Multi-SIM properties hold one comma-separated value per slot. A missing property gives
        // an empty list.
        string[] Slots(string key) => props.TryGetValue(key, out var v) ? v.Split(',') : [];

        // The slot count comes only from gsm.sim.state; without that property no SIM records are
        // produced.
        var states = Slots("gsm.sim.state");
        if (states.Length == 0)
            return [];
        var operators = Slots("gsm.sim.operator.alpha");
        var numeric = Slots("gsm.sim.operator.numeric");
        var iso = Slots("gsm.sim.operator.iso-country");
        var network = Slots("gsm.operator.alpha");
        var networkType = Slots("gsm.network.type");
        var roaming = Slots("gsm.operator.isroaming");

        var list = new List<RecoveredArtifact>();
        for (var i = 0; i < states.Length; i++)
        {
            var state = At(states, i);
            // A slot counts as present unless its state is blank, ABSENT, NOT_READY or UNKNOWN.
            var present = state is not ("" or "ABSENT" or "NOT_READY" or "UNKNOWN");
            // For example, states "READY,ABSENT" with operators "CarrierA," give the titles "SIM 1
            // · CarrierA" and "SIM 2 · No SIM". A present slot with no operator name is titled
            // "SIM".
            var carrier = present ? (At(operators, i) is { Length: > 0 } o ? o : "SIM") : "No SIM";
            // Roaming reads "Yes" whenever the property is "true", even on an empty slot.
            // Otherwise it reads "No" only for a present SIM. A network type of "Unknown" is
            // blanked.
            var meta = new Dictionary<string, string>
            {
                ["Slot"] = (i + 1).ToString(CultureInfo.InvariantCulture),
                ["State"] = state,
                ["SIM operator"] = At(operators, i),
                ["SIM operator code (MCC/MNC)"] = At(numeric, i),
                ["SIM country"] = At(iso, i).ToUpperInvariant(),
                ["Network"] = At(network, i),
                ["Network type"] = At(networkType, i) == "Unknown" ? "" : At(networkType, i),
                ["Roaming"] = At(roaming, i) == "true" ? "Yes" : present ? "No" : "",
                ["Phone number / ICCID"] = present ? "Not readable without system permission (Android 10+)" : ""
            };
            // The text joins the non-empty values but leaves out the "Not readable" note.
            list.Add(Record("SIM card", $"SIM {i + 1} · {carrier}",
                string.Join(" · ", meta.Values.Where(v => v.Length > 0 && !v.StartsWith("Not readable", StringComparison.Ordinal))), null, meta));
        }
        return list;
    }

    // ------------------------------------------------------------------ #
    // Accounts
    // ------------------------------------------------------------------ #

    /// <summary>
    /// Accounts signed in on the phone — Google, Samsung, and whatever others. The password is
    /// never returned; the email is, because it is usually how the owner identifies themself.
    /// </summary>
    public static List<RecoveredArtifact> Accounts(string dumpsysAccount)
    {
        // The name group is lazy up to the first ", type=", and the type runs to the next comma or
        // brace. Distinct removes repeated name/type pairs, so an account listed in several
        // sections of the dump appears once. The same name with two different types stays as two
        // records.
        return [.. AccountLine().Matches(dumpsysAccount)
            .Select(m => (
                Name: m.Groups[1].Value.Trim(),
                Type: m.Groups[2].Value.Trim()))
            .Distinct()
            .Select(a => Record("Account", a.Name, $"{a.Name} · {a.Type}", null,
                new Dictionary<string, string> { ["Account name"] = a.Name, ["Account type"] = a.Type }))];
    }

    // ------------------------------------------------------------------ #
    // Apps
    // ------------------------------------------------------------------ #

    public sealed record AndroidPackage(
        string Name,
        string? VersionName,
        string? VersionCode,
        DateTimeOffset? FirstInstall,
        DateTimeOffset? LastUpdate,
        string? Installer,
        bool System);

    /// <summary>Parses `adb shell dumpsys package` (one <see cref="AndroidPackage"/> per app).</summary>
    public static List<AndroidPackage> Packages(string dump, TimeSpan offset)
    {
        // Fields of the package block currently being read. Flush emits them and resets them.
        var list = new List<AndroidPackage>();
        string? name = null, vName = null, vCode = null, installer = null;
        DateTimeOffset? first = null, update = null;
        var sys = false;

        void Flush()
        {
            // Nothing is emitted until a header has been seen. The literal installer text "null"
            // becomes a null installer.
            if (name is not null)
                list.Add(new AndroidPackage(name, vName, vCode, first, update, installer == "null" ? null : installer, sys));
            (name, vName, vCode, installer, first, update, sys) = (null, null, null, null, null, null, false);
        }

        foreach (var raw in dump.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Only headers indented by exactly two spaces start a package block.
            var head = PackageHead().Match(line);
            if (head.Success)
            {
                Flush();
                name = head.Groups[1].Value;
                continue;
            }
            // Lines before the first header are ignored.
            if (name is null)
                continue;
            var t = line.Trim();
            // The ??= assignments keep the first occurrence of each field within a block. A
            // versionCode line such as "versionCode=120 minSdk=26" yields "120". SYSTEM counts
            // only as a space-separated word inside pkgFlags. A "Package [" line that does not
            // match the header regex flushes the block and leaves name null, so the lines after it
            // are skipped until the next real header.
            if (t.StartsWith("versionName=", StringComparison.Ordinal))
                vName ??= t["versionName=".Length..];
            else if (t.StartsWith("versionCode=", StringComparison.Ordinal))
                vCode ??= t["versionCode=".Length..].Split(' ')[0];
            else if (t.StartsWith("firstInstallTime=", StringComparison.Ordinal))
                first ??= LocalTime(t["firstInstallTime=".Length..], offset);
            else if (t.StartsWith("lastUpdateTime=", StringComparison.Ordinal))
                update ??= LocalTime(t["lastUpdateTime=".Length..], offset);
            else if (t.StartsWith("installerPackageName=", StringComparison.Ordinal))
                installer ??= t["installerPackageName=".Length..];
            else if (t.StartsWith("pkgFlags=[", StringComparison.Ordinal))
                sys |= t.Contains(" SYSTEM ", StringComparison.Ordinal);
            else if (t.StartsWith("Package [", StringComparison.Ordinal))
                Flush();
        }
        // Emits the last package in the dump.
        Flush();

        // A package shows once per declaration; the first is the one that defines it.
        return [.. list.GroupBy(p => p.Name).Select(g => g.First())];
    }

    /// <summary>User-installed apps as records; pre-installed ones are summarised in one record.</summary>
    public static List<RecoveredArtifact> InstalledApps(IReadOnlyList<AndroidPackage> packages)
    {
        // User-installed packages become one record each, ordered by name with ordinal comparison.
        var list = packages.Where(p => !p.System)
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p =>
            {
                // The record's time is the last update when known, otherwise the first install.
                var when = p.LastUpdate ?? p.FirstInstall;
                // The installer "com.android.vending" is shown as Google Play, a missing installer
                // as unknown or sideloaded, and any other installer verbatim.
                var fields = new Dictionary<string, string>
                {
                    ["Package"] = p.Name,
                    ["Version"] = p.VersionName ?? "",
                    ["Version code"] = p.VersionCode ?? "",
                    ["Installed"] = Fmt(p.FirstInstall),
                    ["Last updated"] = Fmt(p.LastUpdate),
                    ["Installed from"] = p.Installer switch
                    {
                        "com.android.vending" => "Google Play",
                        null => "Unknown / sideloaded",
                        var o => o
                    }
                };
                // Trim keeps a package with no version name from getting a trailing space.
                return Record("Installed app", p.Name, $"{p.Name} {p.VersionName}".Trim(), when, fields);
            })
            .ToList();

        // System packages are listed one name per line in a single summary record that carries
        // their count. There is no summary record when none exist.
        var system = packages.Where(p => p.System).Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
        if (system.Count > 0)
            list.Add(Record("Installed app", $"Pre-installed system packages ({system.Count})",
                string.Join("\n", system), null,
                new Dictionary<string, string> { ["Count"] = system.Count.ToString(CultureInfo.InvariantCulture) }));
        return list;
    }

    /// <summary>
    /// Which apps the owner has used and for how long, from `adb shell dumpsys usagestats`.
    /// An app with no last-used time, no launches and no time in the foreground was never
    /// opened and is left out.
    /// </summary>
    public static List<RecoveredArtifact> AppUsage(string dump, TimeSpan offset)
    {
        // The longest period found in the dump is used; the others repeat the same apps.
        var all = dump.Split('\n');
        // Holds the chosen stats section and its period label.
        string? section = null, period = null;
        // Periods are tried from longest to shortest, and the first heading found wins.
        foreach (var name in new[] { "yearly", "monthly", "weekly", "daily" })
        {
            // The heading must match exactly once trimmed.
            var at = Array.FindIndex(all, l => l.Trim() == "In-memory " + name + " stats");
            if (at < 0)
                continue;
            // The section ends at the next two-space-indented "In-memory" or "UsageStatsDatabase"
            // line. The search starts after the heading so it cannot match the heading itself. If
            // no such line exists, the section runs to the end of the dump.
            var end = Array.FindIndex(all, at + 1, l => l.StartsWith("  In-memory", StringComparison.Ordinal)
                || l.StartsWith("  UsageStatsDatabase", StringComparison.Ordinal));
            section = string.Join('\n', all[at..(end < 0 ? all.Length : end)]);
            // The period label is the quoted timeRange value when present, otherwise the period
            // name such as "weekly".
            period = TimeRange().Match(section) is { Success: true } m ? m.Groups[1].Value : name;
            break;
        }
        // A dump with none of the four headings yields no records.
        if (section is null)
            return [];

        var list = new List<RecoveredArtifact>();
        // Each match runs from "package=" to the end of its line.
        foreach (Match m in UsageLine().Matches(section))
        {
            var pkg = m.Groups[1].Value;
            // Attributes are key=value pairs where the value is either quoted or a run of
            // non-spaces; surrounding quotes are removed.
            var kv = UsageAttr().Matches(m.Value).ToDictionary(a => a.Groups[1].Value, a => a.Groups[2].Value.Trim('"'), StringComparer.Ordinal);
            // LocalTime returns null for unparseable times and for years up to 1970.
            var last = kv.TryGetValue("lastTimeUsed", out var l) ? LocalTime(l, offset) : null;
            var fg = kv.GetValueOrDefault("totalTimeUsed") ?? "";
            var launches = kv.GetValueOrDefault("appLaunchCount") ?? "0";
            // The `or` patterns bind tighter than &&, so a line is skipped only when all three
            // hold: no real last-used time, launches "0", and a foreground time that is empty or
            // "00:00". One launch alone is enough to keep the app.
            if (last is null or { Year: <= 1970 } && launches == "0" && fg is "" or "00:00")
                continue;

            list.Add(Record("App usage", pkg, $"{pkg} · used {fg} · {launches} launch(es) · last {Fmt(last)}", last,
                new Dictionary<string, string>
                {
                    ["Package"] = pkg,
                    ["Time in foreground"] = fg,
                    ["Launches"] = launches,
                    ["Last used"] = Fmt(last),
                    ["Period"] = period ?? ""
                }));
        }
        return list;
    }

    // ------------------------------------------------------------------ #
    // Logs
    // ------------------------------------------------------------------ #

    /// <summary>One log as a single record, shortened if long.</summary>
    public static RecoveredArtifact? Log(string kind, string title, string output)
    {
        // Carriage returns are removed before the log is measured, counted or shortened.
        var text = output.Replace("\r", "", StringComparison.Ordinal).Trim();
        // An empty log, or one holding nothing but a single logcat "beginning of" banner line,
        // gives no record.
        if (text.Length == 0 || (text.StartsWith("--------- beginning of", StringComparison.Ordinal) && !text.Contains('\n')))
            return null;
        // The line count is taken before shortening, so it describes the whole log.
        var lines = text.Count(c => c == '\n') + 1;
        var truncated = text.Length > MaxLogChars;
        // Keeps the last MaxLogChars characters. The first kept line may therefore start mid-line.
        if (truncated)
            text = text[^MaxLogChars..];

        // Counts Java fatal exceptions, native crash marker lines and ANR reports in the kept text
        // only.
        var crashes = System.Text.RegularExpressions.Regex.Matches(text,
            "FATAL EXCEPTION|\\bF DEBUG\\b.*\\*\\*\\* \\*\\*\\*|ANR in ").Count;
        // "N0" adds thousands separators, so 12345 lines shows as "12,345".
        var meta = new Dictionary<string, string> { ["Lines"] = lines.ToString("N0", CultureInfo.InvariantCulture) };
        if (crashes > 0)
            meta["Crashes / not responding"] = crashes.ToString(CultureInfo.InvariantCulture);
        // With MaxLogChars at 1_000_000, this reads "Only the newest 1,000 K characters are kept".
        if (truncated)
            meta["Shortened"] = $"Only the newest {MaxLogChars / 1000:N0} K characters are kept";
        return Record(kind, title, text, DateTimeOffset.UtcNow, meta);
    }

    // ------------------------------------------------------------------ #
    // iOS backup — Info.plist and Manifest.plist
    // ------------------------------------------------------------------ #

    /// <summary>The records an iOS backup keeps in its two property lists:
    /// Info.plist (the device, its SIM card) and Manifest.plist (the apps installed on it).</summary>
    public static List<RecoveredArtifact> IosBackupRecords(object? infoPlist, object? manifestPlist)
    {
        // Collects the device, SIM and app records in that order.
        var list = new List<RecoveredArtifact>();

        // An argument that is not a string-keyed dictionary is treated as absent.
        var info = infoPlist as IDictionary<string, object?>;
        var manifest = manifestPlist as IDictionary<string, object?>;
        // The Lockdown dictionary in Manifest.plist is the fallback source for device values.
        var lockdown = Get(manifest, "Lockdown") as IDictionary<string, object?>;

        // Info.plist uses spaced names; Manifest.plist's Lockdown copy uses the bare ones.
        string? InfoValue(string key) => PlistString(Get(info, key)) ?? PlistString(Get(lockdown, key.Replace(" ", "", StringComparison.Ordinal)));

        // ---- the device itself -----------------------------------------
        if (info is not null || lockdown is not null)
        {
            // The UDID falls back to Target Identifier when Unique Identifier is empty. "Backup
            // encrypted" is blank when there is no manifest and "No" when the manifest lacks
            // IsEncrypted = true.
            var fields = new Dictionary<string, string>
            {
                ["Device name"] = InfoValue("Device Name") ?? "",
                ["Product type"] = InfoValue("Product Type") ?? "",
                ["iOS version"] = InfoValue("Product Version") ?? "",
                ["Build"] = InfoValue("Build Version") ?? "",
                ["Serial number"] = InfoValue("Serial Number") ?? "",
                ["Unique device id (UDID)"] = InfoValue("Unique Identifier") is { Length: > 0 } id ? id : InfoValue("Target Identifier") ?? "",
                ["Last backup"] = PlistString(Get(info, "Last Backup Date")) ?? "",
                ["Backup encrypted"] = Get(manifest, "IsEncrypted") is true ? "Yes" : manifest is null ? "" : "No"
            };
            // The text holds only non-empty fields, one "Key: Value" per line.
            var text = string.Join("\n", fields.Where(kv => kv.Value.Length > 0).Select(kv => $"{kv.Key}: {kv.Value}"));
            // The title falls back to "iPhone backup" when the backup has no device name. The
            // timestamp is set only when Last Backup Date is a DateTime, and that value is read as
            // UTC.
            list.Add(Record("Device information",
                fields["Device name"].Length > 0 ? fields["Device name"] : "iPhone backup",
                text,
                Get(info, "Last Backup Date") is DateTime d ? new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc)) : null,
                fields,
                ArtifactSource.CommandLine,
                "read from the backup's Info.plist"));

            // ---- the SIM card ----------------------------------------------
            var sim = new Dictionary<string, string>
            {
                ["Phone number"] = InfoValue("Phone Number") ?? "",
                ["ICCID"] = InfoValue("ICCID") ?? "",
                ["IMEI"] = InfoValue("IMEI") ?? "",
                ["IMEI 2"] = InfoValue("IMEI 2") ?? "",
                ["MEID"] = InfoValue("MEID") ?? ""
            };
            // The SIM record is added only if at least one identifier is present, and it is titled
            // by the phone number when one exists.
            if (sim.Values.Any(v => v.Length > 0))
                list.Add(Record("SIM card", sim["Phone number"].Length > 0 ? sim["Phone number"] : "SIM / cellular identity",
                    string.Join(" · ", sim.Where(kv => kv.Value.Length > 0).Select(kv => $"{kv.Key} {kv.Value}")),
                    null, sim, ArtifactSource.CommandLine, "read from the backup's Info.plist"));
        }

        // ---- installed apps --------------------------------------------
        var apps = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Manifest applications give the version from CFBundleShortVersionString, then
        // CFBundleVersion, then "".
        if (Get(manifest, "Applications") is IDictionary<string, object?> appDict)
            foreach (var (bundle, v) in appDict)
                apps[bundle] = PlistString(Get(v as IDictionary<string, object?>, "CFBundleShortVersionString"))
                    ?? PlistString(Get(v as IDictionary<string, object?>, "CFBundleVersion")) ?? "";
        // Names from Info.plist's list are added with an empty version only when absent, so a
        // Manifest version is never overwritten.
        if (Get(info, "Installed Applications") is IEnumerable<object?> listNames)
            foreach (var name in listNames.Select(PlistString).OfType<string>())
                apps.TryAdd(name, "");
        // The SortedDictionary yields app records in ordinal bundle-id order.
        foreach (var (bundle, version) in apps)
            list.Add(Record("Installed app", bundle, $"{bundle} {version}".Trim(), null,
                new Dictionary<string, string> { ["Bundle id"] = bundle, ["Version"] = version },
                ArtifactSource.CommandLine, "listed in the backup's app list"));

        // The list is empty when neither property list is a dictionary.
        return list;
    }

    // ------------------------------------------------------------------ #
    // Internals
    // ------------------------------------------------------------------ #

    /// <summary>`adb shell date +%z` — "+0200" / "-0330". Android timestamps are device-local.</summary>
    public static TimeSpan ParseOffset(string? s)
    {
        // Only the exact form of a sign followed by four digits is accepted, and anything else
        // gives a zero offset.
        s = s?.Trim();
        if (s is not { Length: 5 } || (s[0] != '+' && s[0] != '-'))
            return TimeSpan.Zero;
        // NumberStyles.None rejects signs and spaces inside the hour and minute digits.
        if (!int.TryParse(s.AsSpan(1, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            || !int.TryParse(s.AsSpan(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var m))
            return TimeSpan.Zero;
        // For example, "-0330" gives hours 3 and minutes 30, and the result is negated to -03:30.
        var ts = new TimeSpan(h, m, 0);
        return s[0] == '-' ? -ts : ts;
    }

    /// <summary>
    /// Expects exactly "yyyy-MM-dd HH:mm:ss", optionally quoted. Years up to 1970 are treated as
    /// unset. The offset attaches the device's zone to the wall-clock time.
    /// </summary>
    internal static DateTimeOffset? LocalTime(string s, TimeSpan offset) =>
        DateTime.TryParseExact(s.Trim().Trim('"'), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) && d.Year > 1970
            ? new DateTimeOffset(d, offset)
            : null;

    /// <summary>
    /// A null time formats as "".
    /// </summary>
    private static string Fmt(DateTimeOffset? t) => t?.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// When a key appears twice, the later value wins.
    /// </summary>
    private static Dictionary<string, string> GetProps(string getprop)
    {
        var props = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match m in PropLine().Matches(getprop))
            props[m.Groups[1].Value] = m.Groups[2].Value;
        return props;
    }

    /// <summary>
    /// Returns null when either the dictionary or the key is missing.
    /// </summary>
    private static object? Get(IDictionary<string, object?>? d, string key) => d is not null && d.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Byte arrays are decoded as UTF-8, dates are rendered with a literal UTC suffix, and numbers
    /// use the invariant culture.
    /// </summary>
    private static string? PlistString(object? v) => v switch
    {
        null => null,
        string s => s,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture),
        byte[] b => Encoding.UTF8.GetString(b),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString()
    };

    /// <summary>
    /// Splits table columns on two or more whitespace characters.
    /// </summary>
    [GeneratedRegex("\\s{2,}")] private static partial Regex ColumnSplit();
    /// <summary>
    /// Captures an account's name and type.
    /// </summary>
    [GeneratedRegex("Account \\{name=(.+?), type=([^,}]+)")] private static partial Regex AccountLine();
    /// <summary>
    /// Captures the package name from a two-space-indented "Package [name]" header.
    /// </summary>
    [GeneratedRegex("^  Package \\[([^\\]]+)\\]")] private static partial Regex PackageHead();
    /// <summary>
    /// Matches from "package=" to the end of the line, capturing the package.
    /// </summary>
    [GeneratedRegex("package=(\\S+)[^\\n]*")] private static partial Regex UsageLine();
    /// <summary>
    /// Captures one key and its quoted or unquoted value.
    /// </summary>
    [GeneratedRegex("(\\w+)=(\"[^\"]*\"|\\S+)")] private static partial Regex UsageAttr();
    /// <summary>
    /// Captures the quoted timeRange text.
    /// </summary>
    [GeneratedRegex("timeRange=\"([^\"]+)\"")] private static partial Regex TimeRange();
    /// <summary>
    /// With Multiline, ^ anchors each getprop line. A value containing ']' does not match.
    /// </summary>
    [GeneratedRegex("^\\[([^\\]]+)\\]: \\[([^\\]]*)\\]", RegexOptions.Multiline)] private static partial Regex PropLine();
}
