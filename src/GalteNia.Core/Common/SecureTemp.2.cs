/*
 * Gives each process its own scratch directory under a fixed per-user base folder, created lazily
 * the first time Root is read. On Windows, the directory's ACL grants full control to the current
 * user alone, and file-system encryption is attempted; IsEncrypted records whether that worked.
 * The folder name begins with the process id. PurgeStale uses that id to remove folders left by
 * dead processes, and DeleteSession removes this process's folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GalteNia.Core.Common;

public static class SecureTemp
{
    public static string BaseDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalteNiaPro", "tmp");

    private static readonly Lazy<string> RootLazy = new(Create);

    public static string Root => RootLazy.Value;

    public static bool IsEncrypted { get; private set; }

    /// <summary>
    /// A fresh GUID in N format makes each path unique, e.g. prefix "img" and ".jpg" give Root/img
    /// plus 32 hex digits plus .jpg. Only the path is built; no file is created.
    /// </summary>
    public static string NewFilePath(string prefix, string extension = "") =>
        Path.Combine(Root, $"{prefix}{Guid.NewGuid():N}{extension}");

    public static string NewDirectory(string prefix)
    {
        var p = NewFilePath(prefix, "");
        Directory.CreateDirectory(p);
        return p;
    }

    private static string Create()
    {
        // N-format GUIDs contain no dashes, so the first dash always ends the pid that PurgeStale
        // parses.
        var dir = Path.Combine(BaseDirectory, $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(BaseDirectory);

        if (OperatingSystem.IsWindows())
        {
            var acl = new DirectorySecurity();
            // Blocks inherited rules and keeps no copies of them, so the single rule added below
            // is the only access rule.
            acl.SetAccessRuleProtection(true, false);
            using var identity = WindowsIdentity.GetCurrent();
            acl.AddAccessRule(new FileSystemAccessRule(
                identity.User!, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(dir).Create(acl);
            try
            {
                File.Encrypt(dir);
                IsEncrypted = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or PlatformNotSupportedException or NotSupportedException) { IsEncrypted = false; }
        }
        else { Directory.CreateDirectory(dir); }
        return dir;
    }

    public static void DeleteSession()
    {
        // Avoids creating a directory just to delete it when Root was never used.
        if (!RootLazy.IsValueCreated) return;
        TryDelete(RootLazy.Value);
    }

    public static int PurgeStale()
    {
        if (!Directory.Exists(BaseDirectory)) return 0;
        var removed = 0;
        foreach (var dir in Directory.EnumerateDirectories(BaseDirectory))
        {
            var name = Path.GetFileName(dir);
            var dash = name.IndexOf('-', StringComparison.Ordinal);
            // A name with no leading digits before a dash, or whose pid no longer runs, is
            // deleted. Folders of live processes, including this one, are kept.
            if (dash <= 0 || !int.TryParse(name.AsSpan(0, dash), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var pid) || !IsAlive(pid))
                if (TryDelete(dir)) removed++;
        }
        return removed;
    }

    private static bool IsAlive(int pid)
    {
        // No running process with that id throws ArgumentException; both exceptions count as not
        // alive.
        try { using var p = System.Diagnostics.Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private static bool TryDelete(string dir)
    {
        try { Directory.Delete(dir, true); return true; }
        // Locked → stays in place and is purged next start.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
