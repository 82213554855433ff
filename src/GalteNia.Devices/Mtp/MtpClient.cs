using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Devices.Mtp;

/// <summary>
/// Enumerates MTP-mode Android devices and copies files out of them.
///
/// Windows exposes an MTP device not through a drive letter but through the Shell
/// Namespace API: "This PC" holds one folder per device, and inside it the device's
/// storages (and their DCIM folders) can be enumerated and copied from like any other
/// folder. That makes it the only practical way to reach a device that implements MTP
/// but not USB mass storage.
///
/// Two constraints shape every member below:
///
///  - The Shell runs single-threaded-apartment COM objects. Touching it from an MTA
///    thread fails in ways that look like the device is gone (see Sta below).
///    Every public method therefore hops onto a dedicated STA thread via Sta(...)
///    rather than requiring STA from its caller.
///
///  - A Shell copy is asynchronous, and CopyHere() returns the instant the request is
///    queued. Checking for the file immediately afterwards therefore reports "did not
///    complete" even when the copy finishes a second later. CopyAsync polls for the
///    file's appearance and sizes its patience by the expected length; see CopyDone.
/// </summary>
public sealed partial class MtpClient
{
    /// <summary>"This PC", the root the device folders hang off. Fixed shell constant.</summary>
    private const int ThisPc = 17;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, int flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, char[] buffer, int bufferLen, int flags);

    /// <summary>
    /// Enumerates MTP devices: every item under "This PC" whose shell path names a USB
    /// device node.
    /// </summary>
    public Task<IReadOnlyList<MtpDevice>> ListDevicesAsync(CancellationToken ct = default) =>
        Sta(() =>
        {
            var devices = new List<MtpDevice>();
            dynamic shell = NewShell();
            dynamic items = shell.NameSpace(ThisPc).Items();

            for (var i = 0; i < (int)items.Count; i++)
            {
                dynamic item = items.Item(i);
                var path = (string)item.Path;

                // Path is the root device node, e.g.
                //   ::{20d04fe0-3aea-1069-a2d8-08002b30309d}\\?\usb#vid_2a70&pid_4ee7&mi_02#7&1cb59efc&0&0002#...
                //
                // A composite phone carries its interface suffix (such as &mi_02)
                // after the PID, and the instance that follows is then not the
                // device's serial; ResolveSerial sorts that out.
                var m = UsbPathRegex().Match(path);
                // Items whose path names no USB node are skipped, so only USB-attached devices are
                // listed.
                if (m.Success)
                {
                    // VID and PID are upper-cased, so the device ID built in ResolveSerial and the
                    // values in MtpDevice use one case.
                    var vid = m.Groups[1].Value.ToUpperInvariant();
                    var pid = m.Groups[2].Value.ToUpperInvariant();
                    devices.Add(new MtpDevice(
                        Name: (string)item.Name,
                        ShellPath: path,
                        VendorId: vid,
                        ProductId: pid,
                        // Group 3 is the interface suffix, e.g. `&mi_02`.
                        Serial: ResolveSerial(vid, pid, m.Groups[3].Value, m.Groups[4].Value.ToUpperInvariant())));
                }
            }
            return (IReadOnlyList<MtpDevice>)devices;
        }, ct);

    /// <summary>
    /// Lists a folder on the device.
    ///
    /// <paramref name="shellPath"/> selects which device; <paramref name="segments"/> the
    /// folder under it (empty means the device's storage). Returns a failure when the
    /// folder cannot be found.
    /// </summary>
    public Task<Result<IReadOnlyList<FileSystemNode>>> ListAsync(string shellPath, IReadOnlyList<string> segments, string virtualPath, CancellationToken ct) =>
        Sta(() =>
        {
            dynamic folder = Navigate(NewShell(), shellPath, segments);
            if (folder == null)
                return Result.Fail<IReadOnlyList<FileSystemNode>>($"'{virtualPath}' not found on the device");

            var list = new List<FileSystemNode>();
            var items = folder.Items();
            for (var i = 0; i < items.Count; i++)
            {
                dynamic item = items.Item(i);
                bool dir = item.IsFolder;
                long size = 0;
                DateTimeOffset? modified = null;

                // Read from the shell item directly, not through FileInfo: a file on an
                // MTP device has no local path. Folders keep size 0.
                if (!dir)
                {
                    try
                    {
                        var v = item.ExtendedProperty("System.Size");
                        size = v != null ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0L;
                    }
                    catch (Exception ex) when (ex is FormatException or InvalidCastException or System.Runtime.InteropServices.COMException)
                    {
                        // ExtendedProperty is unsupported on some backends; size stays 0.
                    }
                }

                // The year test drops the placeholder date a device returns when it has
                // no modified time.
                try
                {
                    var raw = item.ModifyDate;
                    // The value is converted to UTC before building the DateTimeOffset, so the
                    // offset is zero.
                    if (raw is DateTime d && d.Year > 1980)
                        modified = new DateTimeOffset(d.ToUniversalTime());
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Property unavailable; modified stays null.
                }

                // The name used here is the same one Find matches on, so a listed FullPath can be
                // resolved again by CopyAsync.
                var name = (string)RealName(item);
                list.Add(new FileSystemNode
                {
                    Name         = name,
                    FullPath     = virtualPath.TrimEnd('/') + "/" + name,
                    IsDirectory  = dir,
                    SizeBytes    = size,
                    ModifiedUtc  = modified,
                });
            }
            return Result.Ok<IReadOnlyList<FileSystemNode>>(list);
        }, ct);

    /// <summary>
    /// Copies one file off the device to a local path, waiting for the asynchronous
    /// copy to actually finish before declaring the result (see the class comment).
    /// The destination's directories are created as needed.
    /// </summary>
    public Task<Result> CopyAsync(string shellPath, IReadOnlyList<string> segments, string localPath, CancellationToken ct) =>
        Sta(() =>
        {
            // With no segments there is no file name to take from segments[^1].
            if (segments.Count == 0) return Result.Fail("no file given");
            dynamic shell = NewShell();

            // Resolve the parent folder, then the file in it by name. A folder is not
            // something this method copies.
            dynamic parent = Navigate(shell, shellPath, segments.Take(segments.Count - 1).ToList());
            dynamic item   = parent != null ? Find(parent, segments[^1]) : null;
            // A missing parent, a missing name, or a folder all give the same not-found failure.
            if (item == null || (bool)item.IsFolder)
                return Result.Fail($"'{segments[^1]}' not found on the device");

            // Copying into a fresh empty directory means the only file that can appear there is
            // this copy. It also keeps a half-written file out of localPath.
            var tmp = SecureTemp.NewDirectory("mtp_");
            try
            {
                // The device's own size, queried BEFORE the copy, and what completion
                // is judged against (see CopyDone).
                long? expected = null;
                try
                {
                    object? sz = item.ExtendedProperty("System.Size");
                    if (sz != null) expected = Convert.ToInt64(sz, CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or System.Runtime.InteropServices.COMException)
                {
                    // Unavailable on some backends; size gates skip when null.
                }

                // FOF_SILENT | FOF_NOCONFIRMATION | FOF_NOCONFIRMMKDIR | FOF_NOERRORUI
                shell.NameSpace(tmp).CopyHere(item, 1556);

                var result = Path.Combine(tmp, segments[^1]);

                // Thirty seconds, plus one second for every 2 MiB the device reports.
                var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30 + (expected ?? 0) / (2L << 20));
                long last = -1;
                var stable = 0;

                while (DateTime.UtcNow < deadline)
                {
                    // Cancellation is checked on every poll. The OperationCanceledException it
                    // throws is turned into a cancelled task by Sta.
                    ct.ThrowIfCancellationRequested();
                    Thread.Sleep(200);

                    // Take whichever file shows up in the private temp directory rather than the
                    // expected name. The Shell may give the copy a name that differs from the
                    // segment, and the directory holds only this copy.
                    var p = Directory.EnumerateFiles(tmp).FirstOrDefault();
                    if (p == null) continue;

                    // Remember the file that actually arrived so the final checks and the move use
                    // it and not the name guessed above.
                    result = p;
                    var len = new FileInfo(p).Length;

                    if (CopyDone(expected, len, last, ref stable))
                        break;
                    // Only readings taken after the file appears update last. The no-size fallback
                    // therefore needs two polls with an unchanged, non-empty length.
                    last = len;
                }

                // A file that never appeared, or that is still shorter than the device's size,
                // counts as failed even when the stable-length fallback ended the loop. Without a
                // known size, any file present passes.
                if (!File.Exists(result)
                    || !((expected ?? 0) <= 0 || new FileInfo(result).Length >= expected))
                    return Result.Fail($"copy of '{segments[^1]}' did not complete");

                // GetFullPath gives a relative localPath a parent directory, so GetDirectoryName
                // does not return null or empty.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath))!);
                // The move overwrites an existing local file of the same name.
                File.Move(result, localPath, overwrite: true);
                return Result.Ok();
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot hide the copy's own result or
                // exception. The finally also runs on the early returns and on cancellation.
                try { Directory.Delete(tmp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }, ct);

    // --- pure, directly testable without a device -------------------------

    /// <summary>
    /// Decides whether an in-flight Shell copy has finished.
    ///
    /// With a positive expected size the copy is complete once the local file has
    /// reached it; with an expected size of zero once the file is empty; without one it
    /// falls back to a non-empty length that has not changed since the previous poll.
    /// Two successive complete readings are required before it reports done.
    /// </summary>
    /// <param name="expected">
    ///   The device's System.Size, read BEFORE CopyHere. Null or negative means none is
    ///   available; zero means an empty file.
    /// </param>
    /// <param name="len">Current length of the copied file.</param>
    /// <param name="last">Length observed on the previous poll.</param>
    /// <param name="stable">Consecutive polls that reported a complete length.</param>
    internal static bool CopyDone(long? expected, long len, long last, ref int stable)
    {
        var complete = expected switch
        {
            // The copy is finished only when there is at least the expected number of bytes.
            > 0     => len >= expected.Value,
            // An empty file on the device.
            0       => len == 0,
            // Nothing to compare against: it has stopped growing, and is not empty.
            _       => len == last && len > 0,
        };

        // Any incomplete reading resets the count to zero, so the two complete readings have to
        // come from consecutive polls.
        stable = complete ? stable + 1 : 0;

        // One complete reading is not finished; two in a row are.
        return stable >= 2;
    }

    /// <summary>Creates the Shell namespace COM object.</summary>
    private static dynamic NewShell() =>
        Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")
            ?? throw new PlatformNotSupportedException("Windows Shell not available"))!;

    /// <summary>
    /// Binds "This PC" → device → each path segment, returning the folder at the end,
    /// or null when any step is missing or not a folder.
    /// </summary>
    private static dynamic? Navigate(dynamic shell, string shellPath, IReadOnlyList<string> segments)
    {
        dynamic? device = null;
        dynamic items = shell.NameSpace(ThisPc).Items();
        for (int i = 0; i < (int)items.Count; i++)
        {
            dynamic item = items.Item(i);
            // Device paths match regardless of case. Segment names in Find match exactly.
            if (string.Equals((string)item.Path, shellPath, StringComparison.OrdinalIgnoreCase))
            {
                device = item;
                break;
            }
        }
        if (device == null) return null;

        dynamic folder = device.GetFolder;

        foreach (var seg in segments)
        {
            dynamic? child = Find(folder, seg);

            // A missing segment, or one that names a file, stops navigation and returns null.
            if (child == null || !(bool)child.IsFolder) return null;
            folder = child.GetFolder;
        }
        return folder;
    }

    /// <summary>
    /// The first item in a folder whose real name (see RealName) equals
    /// <paramref name="name"/> exactly, or null.
    /// </summary>
    private static dynamic? Find(dynamic folder, string name)
    {
        var items = folder.Items();
        for (var i = 0; i < (int)items.Count; i++)
        {
            dynamic it = items.Item(i);
            if (string.Equals(RealName(it), name, StringComparison.Ordinal))
                return it;
        }
        return null;
    }

    /// <summary>
    /// The item's file name (System.FileName) where the backend reports one, otherwise
    /// its display name (FolderItem.Name).
    /// </summary>
    private static string RealName(dynamic item)
    {
        try
        {
            if (item.ExtendedProperty("System.FileName") is string s && s.Length > 0)
                return s;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }
        return (string)item.Name;
    }

    /// <summary>Runs work on a dedicated STA thread and returns its result.</summary>
    /// <remarks>
    /// The Shell hosts COM objects in a single-threaded apartment (STA), where a call must
    /// arrive on the thread that created the object. A thread-pool thread is MTA, so
    /// anything touching `Shell.Application` from one fails in ways that look like the
    /// device is gone.
    /// </remarks>
    private static Task<T> Sta<T>(Func<T> work, CancellationToken ct)
    {
        // Continuations run asynchronously so that awaiting code does not resume on the STA thread
        // and hold it up.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // Each call gets a new thread. Shell objects are created and used inside work, so they
            // never cross threads.
            try { tcs.SetResult(work()); }
            // Cancellation requested through ct surfaces as a cancelled task.
            catch (OperationCanceledException) { tcs.SetCanceled(ct); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        { IsBackground = true, Name = "mtp-sta" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// The device's serial for a shell path's instance token.
    /// </summary>
    /// <remarks>
    /// An instance without '&amp;' is already the serial. One with '&amp;' (such as
    /// `7&amp;1cb59efc&amp;0&amp;0002`) is the address of one interface of a composite
    /// device, so the serial is read from the parent device node instead. Whenever that
    /// lookup fails or does not yield a plain serial under the same vendor, the instance
    /// is returned unchanged.
    /// </remarks>
    internal static string ResolveSerial(string vid, string pid, string interfaceSuffix, string instance)
    {
        // Example: "R58M123ABC" is returned as is. "7&1cb59efc&0&0002" goes on to the
        // Configuration Manager lookup.
        if (!instance.Contains('&', StringComparison.Ordinal))
            return instance;

        // This rebuilds the device instance ID from the shell path parts, e.g.
        // USB\VID_2A70&PID_4EE7&MI_02\7&1CB59EFC&0&0002. Group 3 is kept so the interface node is
        // located and not its parent.
        var deviceId = $"USB\\VID_{vid}&PID_{pid}{interfaceSuffix.ToUpperInvariant()}\\{instance}";
        // Any nonzero CONFIGRET is a failure. The instance then stands as the serial instead of
        // raising an error.
        if (CM_Locate_DevNodeW(out var devInst, deviceId, 0) != 0
            || CM_Get_Parent(out var parentInst, devInst, 0) != 0)
            return instance;

        var buffer = new char[400];
        if (CM_Get_Device_IDW(parentInst, buffer, buffer.Length, 0) != 0)
            return instance;

        // The buffer is filled from the front and padded with NULs. Trimming them leaves the
        // device ID, and the text after the last backslash is the parent's instance.
        var parentId = new string(buffer).TrimEnd('\0');
        var parentSerial = parentId.Substring(parentId.LastIndexOf('\\') + 1);
        // The parent has to be a USB node under the same vendor, and its instance has to look like
        // a plain serial, with no '&'. Otherwise it is another composite address, and the
        // interface instance is kept.
        if (!parentId.StartsWith("USB\\VID_" + vid, StringComparison.OrdinalIgnoreCase)
            || parentSerial.Length <= 0
            || parentSerial.Contains('&', StringComparison.Ordinal))
            return instance;

        return parentSerial.ToUpperInvariant();
    }

    /// <summary>
    /// Groups: 1 is the VID, 2 is the PID, 3 is zero or more "&amp;..." interface suffixes, and 4
    /// is the instance up to the next '#'. IgnoreCase covers both upper and lower case hex.
    /// </summary>
    [GeneratedRegex(@"usb#vid_([0-9a-f]{4})&pid_([0-9a-f]{4})((?:&[^#&]+)*)#([^#]+)#", RegexOptions.IgnoreCase)]
    internal static partial Regex UsbPathRegex();

    /// <summary>An MTP device as the Shell lists it, with its USB identity.</summary>
    public sealed record MtpDevice(string Name, string ShellPath, string VendorId, string ProductId, string Serial);
}
