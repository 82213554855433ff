using System.Runtime.InteropServices;
using GalteNia.App.Localization;

namespace GalteNia.App.Services;

/// <summary>
/// Where recovered data is written, and a check on it before anything is
/// written there: the path must be full, outside the app's own folders, on
/// a ready drive and writable.
/// </summary>
public static class RecoveryFolder
{
    /// <summary>
    /// 2 GB. Below it the folder is still accepted, but the user is warned
    /// that large scans may not fit.
    /// </summary>
    public const long LowSpaceBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// The default, outside <c>Program Files</c>:
    /// <c>Documents\GalteNia\Output</c>.
    /// </summary>
    public static string Default => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "GalteNia", "Output");

    /// <param name="path">The path as typed - may be empty, relative, or on an unavailable drive.</param>
    public static Check Validate(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new Check(false, false, Loc.T("Choose a folder for recovered data."), 0);
        }
        var trimmed = path.Trim();
        // This refuses relative paths and drive-relative forms such as "D:data" or "\data", whose
        // target depends on the current directory.
        if (!Path.IsPathFullyQualified(trimmed))
        {
            return new Check(false, false, "Use a full path, for example D:\\Recovered.", 0);
        }

        string full;
        try
        {
            full = Path.GetFullPath(trimmed);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new Check(false, false, Loc.F("That is not a valid folder path ({0}).", ex.Message), 0);
        }

        // Not our own data: recovering into the app's data directory or its
        // install directory is refused.
        if (IsInside(full, AppSettings.AppDataDirectory) || IsInside(full, AppContext.BaseDirectory))
        {
            return new Check(false, false, Loc.T("Choose a folder outside the application's own folders."), 0);
        }

        var root = Path.GetPathRoot(full);
        DriveInfo? drive;
        try
        {
            // A network share has no drive letter; its availability is shown by the write test below.
            drive = root!.StartsWith(@"\\", StringComparison.Ordinal) ? null : new DriveInfo(root!);
            if (drive is { IsReady: false })
            {
                // An external disk that is unplugged - say so, rather than
                // letting CreateDirectory fail with "path not found".
                return new Check(false, false, Loc.F("Drive {0} is not available — is it disconnected?", root), 0);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return new Check(false, false, Loc.F("Drive {0} is not available ({1}).", root, ex.Message), 0);
        }

        // A read-only external disk or an unshared network folder: fail here,
        // where the user is still looking at the dialog, instead of after a
        // full scan when the first file write is refused.
        try
        {
            Directory.CreateDirectory(full);
            // A random name cannot collide with a file the user already keeps in the folder.
            var probe = Path.Combine(full, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            // The probe is deleted straight away. If the delete throws, the folder is reported as
            // not writable.
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new Check(false, false, Loc.F("GalteNia Pro cannot write to this folder: {0}", ex.Message), 0);
        }

        // This is the space available to the current user, which can be less than the drive's
        // total free space under quotas.
        var free = drive?.AvailableFreeSpace ?? ShareFreeBytes(full);
        var message = Loc.F("{0} free on {1}", FormatBytes(free), root);
        // Exactly 2 GB counts as enough. One byte less is accepted but flagged LowSpace.
        return free >= LowSpaceBytes
            ? new Check(true, false, message, free)
            : new Check(true, true, Loc.F("Low disk space: {0}. Large scans may not fit.", message), free);
    }

    private static bool IsInside(string path, string folder)
    {
        var separator = Path.DirectorySeparatorChar;
        // Both sides are compared without trailing separators. The separator added below keeps
        // C:\App from matching C:\AppData.
        var under = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var candidate = Path.TrimEndingDirectorySeparator(path);
        return candidate.Equals(under, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(under + separator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Binary units are used. For example, 3,221,225,472 bytes shows as "3.0 GB" and 5,242,880
    /// shows as "5 MB".
    /// </summary>
    private static string FormatBytes(long b) =>
        b >= 1024L * 1024 * 1024 * 1024 ? Loc.F("{0:N1} TB", b / (1024.0 * 1024 * 1024 * 1024))
        : b >= 1024L * 1024 * 1024 ? Loc.F("{0:N1} GB", b / (1024.0 * 1024 * 1024))
        : b >= 1024L * 1024 ? Loc.F("{0:N0} MB", b / (1024.0 * 1024))
        : Loc.F("{0:N0} bytes", b);

    public sealed record Check(bool Ok, bool LowSpace, string Message, long FreeBytes);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);

    /// <summary>Space available to the current user in a folder on a network share, whose name
    /// needs a trailing separator here.</summary>
    private static long ShareFreeBytes(string folder) =>
        GetDiskFreeSpaceEx(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar,
            out var available, out _, out _) ? (long)available : 0;
}
