using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using GalteNia.Core;
using GalteNia.Core.Devices;
using GalteNia.Data;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Ios;
using GalteNia.Engine;
using GalteNia.Engine.Backups;

namespace GalteNia.App.Services;

/// <summary>Outcome of an app detection: matched apps, count of other apps, where the list came from, and a problem text (or null).</summary>
public sealed record AppDetection(IReadOnlyList<DetectedApp> Apps, int OtherApps, string Source, string? Problem);

/// <summary>
/// Which supported apps is this phone running? A live read for Android, a read from the newest
/// iPhone backup for iOS, and a plain answer when neither is possible. Failures come back as data
/// the UI can show.
/// </summary>
public sealed class AppDetector
{
    private readonly AdbClient _adb;

    public AppDetector(AdbClient adb)
    {
        _adb = adb;
        Registry = AppSupportRegistry.Load();
    }

    public AppSupportRegistry Registry { get; }

    public async Task<AppDetection> DetectAsync(MobileDevice d, CancellationToken ct = default)
    {
        // An iPhone lists its apps only inside a backup of it ("Installed Applications" / the per-app
        // sandbox domains) — the device itself offers no app inventory over USB.
        bool ios = d.Platform is MobilePlatform.AppleIos or MobilePlatform.AppleIpod;
        if (!ios && d.Platform != MobilePlatform.GoogleAndroid)
            return new AppDetection([], 0, "",
                Localization.Loc.T("App detection is available for Android phones and iPhones."));
        // Operator precedence groups this as two Android-only tests: an MTP-only connection, or
        // any state other than Connected, both end here before ADB is called.
        if (!ios && d.MtpShellPath is not null || !ios && d.ConnectionState != ConnectionState.Connected)
            return new AppDetection(Registry.Match(false, []), 0, "",
                "Turn on USB debugging (see Setup Guide) to see which apps are installed.");

        IReadOnlyCollection<string> installed;
        string source;
        if (!ios)
        {
            var r = await _adb.ListThirdPartyPackagesAsync(d.DeviceId, ct).ConfigureAwait(false);
            // An ADB failure is returned as a problem text rather than thrown, so the caller
            // always gets an AppDetection.
            if (r.IsFailure)
                return new AppDetection(Registry.Match(false, []), 0, "",
                    Localization.Loc.T("The phone did not return its app list: ") + r.Error);
            installed = r.Value;
            source = Localization.Loc.F("{0} apps installed on the phone", installed.Count);
        }
        else
        {
            string? backup = NewestBackup(d.DeviceId);
            // With no backup on disk the iOS registry list is still shown, paired with guidance on
            // how to create one.
            if (backup is null)
                return new AppDetection(Registry.Match(true, []), 0, "",
                    Localization.Loc.T("iPhones list their apps only inside a backup. Create one in Tools › Device Backup (or with Apple Devices), then check again."));
            installed = await BackupAppsAsync(backup, ct).ConfigureAwait(false);
            // The date shown is the backup folder's write time, which can differ from the
            // Manifest.db time used to pick the newest backup.
            source = Localization.Loc.F("From the iPhone backup of {0:d}", Directory.GetLastWriteTime(backup));
        }
        // Match gets the platform flag so Android and iOS identifiers are compared against the
        // matching side of the registry.
        return new AppDetection(Registry.Match(ios, installed), Registry.UnknownCount(ios, installed), source, null);
    }

    /// <summary>Newest iTunes/Finder/Apple Devices backup folder for a device (Manifest.db present).</summary>
    private static string? NewestBackup(string udid)
    {
        var candidates = new List<string>();
        foreach (var root in RecoveryEngine.MobileSyncFolders())
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                // A folder counts only if its name belongs to this device and it holds a
                // Manifest.db; a folder without the database is skipped.
                candidates.AddRange(Directory.EnumerateDirectories(root)
                    .Where(x => RecoveryEngine.IsBackupOf(Path.GetFileName(x), udid)
                                && File.Exists(Path.Combine(x, "Manifest.db"))));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Candidates are ranked by the Manifest.db write time, newest first; no candidates gives
        // null.
        return candidates.OrderByDescending(x => File.GetLastWriteTimeUtc(Path.Combine(x, "Manifest.db"))).FirstOrDefault();
    }

    /// <summary>
    /// Every app an iPhone backup knows about: per-app sandbox domains (<c>AppDomain-&lt;bundle&gt;</c>)
    /// from Manifest.db, falling back to iTunes' Info.plist inventory when Manifest.db yields none.
    /// </summary>
    private static async Task<IReadOnlyCollection<string>> BackupAppsAsync(string backup, CancellationToken ct)
    {
        // Case-insensitive so a bundle id reported by both Manifest.db and Info.plist is counted
        // once.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(backup, "Manifest.db"),
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            await using var cn = new SqliteConnection(csb.ToString());
            await cn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT domain FROM Files WHERE domain LIKE 'AppDomain-%'";
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
                ids.Add(r.GetString(0)["AppDomain-".Length..]);
        }
        catch (SqliteException) { }
        // The plist is read only when Manifest.db gave nothing; the two sources are never merged.
        if (ids.Count == 0)
            try
            {
                if (await PropertyList.ParseFileAsync(Path.Combine(backup, "Info.plist"), ct).ConfigureAwait(false)
                    is Dictionary<string, object?> info)
                {
                    if (info.GetValueOrDefault("Installed Applications") is System.Collections.Generic.List<object?> listed)
                        foreach (var id in listed.OfType<string>())
                            ids.Add(id);
                    // Both plist keys feed the same set, so an id listed under both appears once.
                    if (info.GetValueOrDefault("Applications") is Dictionary<string, object?> apps)
                        foreach (var id in apps.Keys)
                            ids.Add(id);
                }
            }
            catch (Exception ex) when (ex is IOException or FormatException or InvalidDataException) { }
        return ids;
    }
}
