using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GalteNia.Core.Common;

/// <summary>
/// Per-process scratch area for decrypted database copies, WAL snapshots and parsed-but-sensitive blobs.
/// Every temp file the app writes goes under <see cref="Root"/>; this class makes sure that directory is NOT a
/// predictable, world-readable location and IS removed when we are done.
///
/// Layering of protection (each step adds a different guarantee):
///   1. A fresh per-process GUID directory — no two sessions share a path, so nothing can pre-plant or read
///      another session's recovered data by guessing a name.
///   2. On Windows: an explicit DACL granting access to ONLY the current user, with inheritance of parent ACEs
///      disabled. It does not, of course, stop code running under the same account or with admin/SYSTEM rights.
///   3. On Windows when the volume supports it: NTFS file-level encryption (EFS) into the user's key, so bytes
///      are ciphertext at rest.
///   4. <see cref="DeleteSession"/> removes it all; <see cref="PurgeStale"/> reclaims space left behind by a
///      previous crash or hard kill where no graceful cleanup could run.
///
/// Why this matters at all: the DECRYPTED WORKING COPIES built during a recovery hold plaintext copies of
/// recovered databases, so they must not sit in a shared, predictable location.
/// </summary>
public static class SecureTemp
{
    /// <summary>
    /// Base for every per-process directory, under LocalApplicationData rather than the shared user Temp folder.
    /// </summary>
    public static string BaseDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalteNiaPro", "tmp");

    /// <summary>
    /// The thread-safe Lazy runs Create at most once, even when several threads touch Root first at
    /// the same moment. If Create throws, that exception is cached and rethrown on every later Root
    /// access.
    /// </summary>
    static readonly Lazy<string> RootLazy = new(Create, isThreadSafe: true);

    /// <summary>This process's secure scratch directory, created on first use.</summary>
    public static string Root => RootLazy.Value;

    /// <summary>
    /// Whether EFS encryption was applied to <see cref="Root"/>. False on non-Windows systems and on volumes
    /// without EFS — the ACL alone still applies there on Windows.
    /// </summary>
    public static bool IsEncrypted { get; private set; }

    /// <summary>
    /// A path for a scratch file under <see cref="Root"/>. The name carries a GUID so two codepaths in the same
    /// session never collide and no caller can predict a colliding name either.
    /// </summary>
    public static string NewFilePath(string prefix, string extension = "")
        => Path.Combine(Root, $"{prefix}{Guid.NewGuid():N}{extension}");

    /// <summary>A fresh sub-directory under <see cref="Root"/>, created and (on Windows) ACL-protected.</summary>
    public static string NewDirectory(string prefix)
    {
        // Reading Root here creates the session directory first. On Windows the new folder picks
        // up the owner-only rule through its container/object inheritance flags.
        string dir = NewFilePath(prefix, "");
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string Create()
    {
        // Pid + Guid: the Pid makes the orphan-purge sweep able to tell a live session's directory from one left
        // by a dead process without having to open any file inside it; the Guid makes the name unguessable.
        string dir = Path.Combine(BaseDirectory, $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        // Only the parent is made up front. The session directory itself is created below with its
        // security descriptor, so on Windows it never exists with the parent's inherited ACL.
        Directory.CreateDirectory(BaseDirectory);

        if (OperatingSystem.IsWindows())
        {
            // DACL first (the common case and the backstop for everything below).
            var security = new DirectorySecurity();
            // With inheritance cut and no inherited copies kept, the rule added next is the only
            // entry in the DACL.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);  // DO NOT inherit the parent ACL
            using var identity = WindowsIdentity.GetCurrent();
            // ContainerInherit and ObjectInherit carry this rule onto every file and sub-directory
            // later written inside.
            security.AddAccessRule(new FileSystemAccessRule(
                identity.User!, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(dir).Create(security);

            // Then the at-rest layer — best-effort. EFS is a per-volume NTFS feature; other volumes give
            // IOException / NotSupported, which the caller sees via IsEncrypted. Never loosen the DACL in response to that.
            try { File.Encrypt(dir); IsEncrypted = true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or NotSupportedException)
            { IsEncrypted = false; }
        }
        else
        {
            // Outside Windows the directory gets the process's default permissions, and
            // IsEncrypted stays false.
            Directory.CreateDirectory(dir);
        }
        return dir;
    }

    /// <summary>
    /// Removes this process's secure directory. Safe to call when nothing was ever created, and safe to call more
    /// than once. Best-effort: if the directory cannot be deleted it is left for <see cref="PurgeStale"/>.
    /// </summary>
    public static void DeleteSession()
    {
        if (!RootLazy.IsValueCreated) return;   // nothing was ever scratch-written, nothing to remove
        TryDelete(RootLazy.Value);
    }

    /// <summary>
    /// Deletes per-process directories left behind by a PREVIOUS crash / hard kill. The directory name carries the
    /// owning PID, so "is that process still alive" is an ownership test without opening anything: alive → it is
    /// another running instance of the app and its scratch is in use, so it is left alone; dead → reclaim it.
    /// Best-effort: a pass that can't delete something simply tries again next run. Returns how many directories
    /// were removed.
    /// </summary>
    public static int PurgeStale()
    {
        if (!Directory.Exists(BaseDirectory)) return 0;
        int purged = 0;
        foreach (var dir in Directory.EnumerateDirectories(BaseDirectory))
        {
            // Names are minted as "<pid>-<guid N>". Anything that isn't that shape is removed as well.
            var name = Path.GetFileName(dir);
            var dash = name.IndexOf('-', StringComparison.Ordinal);
            int pid;
            // NumberStyles.None accepts digits only. A name like "4312-…" yields pid 4312. A
            // leading dash (dash 0), a non-numeric prefix or a pid beyond int range all lead to
            // deletion. A pid reused by an unrelated live process keeps the directory.
            if (dash <= 0 || !int.TryParse(name.AsSpan(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out pid)
                || !IsAlive(pid))
            {
                if (TryDelete(dir)) purged++;
            }
        }
        return purged;
    }

    /// <summary>Whether a process with the given id is currently running. No such process → false.</summary>
    static bool IsAlive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }          // no such process
        catch (InvalidOperationException) { return false; }  // exited between lookup and inspection
    }

    static bool TryDelete(string dir)
    {
        // An already-removed directory raises DirectoryNotFoundException, which is an IOException,
        // so this returns false instead of throwing. That is what makes DeleteSession repeatable.
        // Other exception types propagate.
        try { Directory.Delete(dir, recursive: true); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
