using System.IO;
using System.Runtime.InteropServices;
using GalteNia.App.Localization;

namespace GalteNia.App.Services;

/// <summary>
/// Checks the folder a recovery is about to be written to — whether it is usable and whether the
/// drive behind it has any space left. Checking before the recovery starts turns a lost scan into
/// a question asked the moment it could still be fixed.
/// </summary>
/// <remarks>
/// Deliberately not comparing the folder to the estimated size of the data: figures for a damaged
/// device are only a guide, and a check that refuses to proceed on an estimate would block
/// recoveries that would have fit.
/// </remarks>
public static class RecoveryFolder
{
    /// <summary>
    /// Below this the drive is almost certainly too small for the scan. A guide, not a hard limit.
    /// </summary>
    public const long LowSpaceBytes = 2L * 1024 * 1024 * 1024; // 2 GiB

    /// <summary>
    /// The default destination. On the <em>Desktop</em>, not under Documents: the application's
    /// own folders live under Documents, and a recovery written into one of them could be mixed
    /// up with the application's own data. <see cref="Validate"/> refuses the application's
    /// folders, but this default must not offer one in the first place.
    /// </summary>
    /// <remarks>
    /// <c>Environment.SpecialFolder.DesktopDirectory</c> follows the user to OneDrive's redirected
    /// Desktop when that is on, so the folder is wherever they look first.
    /// </remarks>
    public static string Default => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        "GalteNia Pro");

    /// <summary>
    /// Where recovery folders were written before the default moved to the Desktop: under
    /// Documents.
    /// </summary>
    public static string OldDefault => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "GalteNia",
        "Output");

    /// <param name="path">A candidate folder; empty, relative and drive-less values are rejected.</param>
    public static Check Validate(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return new(false, false, Loc.T("Choose a folder for recovered data."), 0);

        // Trimming comes after the blank check, so whitespace-only input gets the "choose a
        // folder" message, and " D:\Recovered " still passes the full-path test.
        path = path.Trim();

        // This rejects "Recovered", "\Recovered" and the drive-relative "C:Recovered", all of
        // which would otherwise resolve against whatever the current directory happens to be.
        if (!Path.IsPathFullyQualified(path))
            return new(false, false, "Use a full path, for example D:\\Recovered.", 0);

        string full;
        try
        {
            // GetFullPath collapses "." and ".." segments, so IsInside compares the real location:
            // "D:\App\..\X" becomes "D:\X".
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new(false, false, Loc.F("That is not a valid folder path ({0}).", UserText.Reason(ex.Message)), 0);
        }

        // This runs before the write probe, because that probe creates the folder and would
        // otherwise leave one inside the application's own folders.
        if (IsInside(full, AppSettings.AppDataDirectory) || IsInside(full, AppContext.BaseDirectory))
            return new(false, false, Loc.T("Choose a folder outside the application's own folders."), 0);

        // The destination may not exist yet, so the drive is checked through its root.
        var root = Path.GetPathRoot(full)!;
        DriveInfo? drive;
        try
        {
            // A network share has no drive letter; its availability is shown by the write test below.
            drive = root.StartsWith(@"\\", StringComparison.Ordinal) ? null : new DriveInfo(root);
            if (drive is { IsReady: false })
                return new(false, false, Loc.F("Drive {0} is not available — is it disconnected?", root), 0);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return new(false, false, Loc.F("Drive {0} is not available ({1}).", root, UserText.Reason(ex.Message)), 0);
        }

        // Writable is what actually matters — a folder under Program Files exists but refuses the
        // first write, which is far more useful to say here than at the end of a two-hour scan.
        try
        {
            // A passing check leaves the destination folder created on disk.
            Directory.CreateDirectory(full);
            // A fresh GUID per call means the probe cannot collide with an existing file or with
            // another check running at the same time.
            var probe = Path.Combine(full, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new(false, false, Loc.F("GalteNia Pro cannot write to this folder: {0}", UserText.Reason(ex.Message)), 0);
        }

        // AvailableFreeSpace is the space this user may use, so quotas count against it.
        var free = drive?.AvailableFreeSpace ?? ShareFreeBytes(full);
        var text = Loc.F("{0} free on {1}", FormatBytes(free), root);
        // Low space still returns Ok; LowSpace only asks the caller to warn. For example, 1.5 GiB
        // free gives "Low disk space: 1.5 GB free on D:\. …".
        return free < LowSpaceBytes
            ? new(true, true, Loc.F("Low disk space: {0}. Large scans may not fit.", text), free)
            : new(true, false, text, free);
    }

    // OrdinalIgnoreCase: paths here are Windows paths, which are case-insensitive — "c:\users\..."
    // typed by hand must still count as inside C:\Users\....
    private static bool IsInside(string path, string folder)
    {
        // Both sides are trimmed, and a separator is added back when matching prefixes, so
        // "C:\App" contains "C:\App\x" but not "C:\AppData".
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var p = Path.TrimEndingDirectorySeparator(path);
        return p.Equals(root, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The steps are binary (1024) and there is no KB step, so 524,288 bytes shows as "524,288
    /// bytes", and 3,221,225,472 as "3.0 GB".
    /// </summary>
    private static string FormatBytes(long b) => b switch
    {
        >= 1024L * 1024 * 1024 * 1024 => Loc.F("{0:N1} TB", b / (1024.0 * 1024 * 1024 * 1024)),
        >= 1024L * 1024 * 1024 => Loc.F("{0:N1} GB", b / (1024.0 * 1024 * 1024)),
        >= 1024L * 1024 => Loc.F("{0:N0} MB", b / (1024.0 * 1024)),
        _ => Loc.F("{0:N0} bytes", b),
    };

    /// <param name="FreeBytes">Space available to the current user on the drive, where it could be read.</param>
    public sealed record Check(bool Ok, bool LowSpace, string Message, long FreeBytes);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);

    /// <summary>Space available to the current user in a folder on a network share, whose name
    /// needs a trailing separator here.</summary>
    internal static long ShareFreeBytes(string folder) =>
        GetDiskFreeSpaceEx(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar,
            out var available, out _, out _) ? (long)available : 0;
}
