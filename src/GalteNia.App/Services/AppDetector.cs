/*
 * Finds out which apps a phone has without writing anything to it. DetectAsync picks a route by
 * platform: Android asks the debugging bridge for its third-party package list, while iPhone and
 * iPad find the newest local backup for the device and read bundle ids from its Manifest.db,
 * falling back to its Info.plist. Every Android or iPhone outcome, failures included, still goes
 * through Registry.Match for that platform. Only the success path fills OtherApps through
 * UnknownCount and a Source text and leaves Problem null; each failure returns an empty Source and
 * its message in Problem.
 */
using System.Text;
using GalteNia.Core;
using GalteNia.Core.Devices;
using GalteNia.Data;
using GalteNia.Devices.Adb;
using GalteNia.Engine;
using GalteNia.Engine.Backups;
using GalteNia.App.Localization;

namespace GalteNia.App.Services;

/// <summary>What the phone had installed, as far as we can tell. <paramref name="Problem"/> is set when we couldn't look.</summary>
public sealed record AppDetection(IReadOnlyList<DetectedApp> Apps, int OtherApps, string Source, string? Problem);

/// <summary>Finds out which apps the phone has, without changing a thing on it.
/// Android answers over the debugging bridge. An iPhone does too, but only inside its backup — so we read the newest one if
/// there is one, and say plainly that we haven't looked if there isn't.</summary>
public sealed class AppDetector
{
    private readonly AdbClient _adb;

    public AppDetector(AdbClient adb) => _adb = adb;

    /// <summary>
    /// Loaded once when the detector is built and reused by every DetectAsync call, both for
    /// matching and for counting unknown ids.
    /// </summary>
    public AppSupportRegistry Registry { get; } = AppSupportRegistry.Load(null);

    public async Task<AppDetection> DetectAsync(MobileDevice d, CancellationToken ct = default)
    {
        // IPad follows the same backup route as Ios.
        var ios = d.Platform is MobilePlatform.Ios or MobilePlatform.IPad;
        // Any other platform gets an empty app list with no registry match at all, unlike the
        // Android and iPhone failures below.
        if (!ios && d.Platform != MobilePlatform.Android)
            return new AppDetection(Array.Empty<DetectedApp>(), 0, "", Loc.T("App detection is available for Android phones and iPhones."));

        IReadOnlyCollection<string> ids;
        string source;
        if (!ios)
        {
            // A phone reached only through an MTP shell path, or not in the Connected state,
            // cannot answer over the bridge, so the registry is matched against an empty id list.
            if (d.MtpShellPath is not null || d.ConnectionState != ConnectionState.Connected)
                return new AppDetection(Registry.Match(false, Array.Empty<string>()), 0, "",
                    "Turn on USB debugging (see Setup Guide) to see which apps are installed.");
            var listed = await _adb.ListThirdPartyPackagesAsync(d.DeviceId, ct).ConfigureAwait(false);
            if (listed.IsFailure)
                return new AppDetection(Registry.Match(false, Array.Empty<string>()), 0, "",
                    Loc.T("The phone did not return its app list: ") + Localization.UserText.Reason(listed.Error));
            ids = listed.Value;
            // The count covers every listed package, including ones the registry does not know;
            // for 57 ids the text reads "57 apps installed on the phone".
            source = Loc.F("{0} apps installed on the phone", ids.Count);
        }
        else
        {
            // The device id serves as the udid that backup folder names are compared against.
            var backup = NewestBackup(d.DeviceId);
            if (backup is null)
                return new AppDetection(Registry.Match(true, Array.Empty<string>()), 0, "",
                    Loc.T("iPhones list their apps only inside a backup. Create one in Tools › Device Backup (or with Apple Devices), then check again."));
            ids = await BackupAppsAsync(backup, ct).ConfigureAwait(false);
            // The date shown is the backup folder's last write time in short date form, while
            // NewestBackup ranks backups by their Manifest.db time instead.
            source = Loc.F("From the iPhone backup of {0:d}", Directory.GetLastWriteTime(backup));
        }
        return new AppDetection(Registry.Match(ios, ids), Registry.UnknownCount(ios, ids), source, null);
    }

    /// <summary>
    /// Returns the path of the newest backup folder for this device, or null when there is none.
    /// </summary>
    static string? NewestBackup(string udid)
    {
        var hits = new List<string>();
        // Each existing sync folder is searched; a subfolder counts only when IsBackupOf accepts
        // its name for this udid and it contains a Manifest.db. An unreadable root is skipped so
        // the remaining roots are still searched.
        foreach (var root in RecoveryEngine.MobileSyncFolders().Where(Directory.Exists))
        {
            try
            {
                hits.AddRange(Directory.EnumerateDirectories(root).Where(x =>
                    RecoveryEngine.IsBackupOf(Path.GetFileName(x), udid) && File.Exists(Path.Combine(x, "Manifest.db"))));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Ranked by Manifest.db's UTC write time; an empty list gives null.
        return hits.OrderByDescending(x => File.GetLastWriteTimeUtc(Path.Combine(x, "Manifest.db"))).FirstOrDefault();
    }

    static async Task<IReadOnlyCollection<string>> BackupAppsAsync(string backup, CancellationToken ct)
    {
        // Case-insensitive, so an id found both in the database and in the plist is stored once.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var cs = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(backup, "Manifest.db"),
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString();
            // Opened read-only so the backup is never changed, and without pooling so the file is
            // released when the connection is disposed.
            await using var cn = new Microsoft.Data.Sqlite.SqliteConnection(cs);
            await cn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = cn.CreateCommand();
            // App files sit under domains named "AppDomain-" plus the bundle id; the prefix is cut
            // off, so "AppDomain-com.example.notes" becomes "com.example.notes".
            cmd.CommandText = "SELECT DISTINCT domain FROM Files WHERE domain LIKE 'AppDomain-%'";
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false)) ids.Add(r.GetString(0)["AppDomain-".Length..]);
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { }

        // Fall back to the application lists in the backup's Info.plist.
        if (ids.Count == 0)
        {
            try
            {
                // Reached only when the database gave no ids, including when it could not be read;
                // both the "Installed Applications" strings and the "Applications" keys are merged
                // into the set.
                var doc = await PropertyList.ParseFileAsync(Path.Combine(backup, "Info.plist"), ct).ConfigureAwait(false);
                if (doc is Dictionary<string, object?> dict)
                {
                    if (dict.GetValueOrDefault("Installed Applications") is List<object?> list)
                        foreach (var s in list.OfType<string>()) ids.Add(s);
                    if (dict.GetValueOrDefault("Applications") is Dictionary<string, object?> apps)
                        foreach (var k in apps.Keys) ids.Add(k);
                }
            }
            catch (Exception ex) when (ex is IOException or FormatException or InvalidDataException) { }
        }
        // May be empty, in which case DetectAsync still reports success with the backup date and
        // no matched ids.
        return ids;
    }
}
