using System.Text.RegularExpressions;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Devices.Adb;

/// <summary>Device session for Android over ADB.</summary>
public sealed partial class AndroidDeviceSession : IDeviceSession, IWritableDeviceSession, IBulkFileListing, IFileHeaderProbe, IRawBlockSource, ISystemRecordSource
{
    private readonly AdbClient _adb;
    private readonly ProcessRunner _runner;
    private readonly string _adbPath;

    /// <inheritdoc />
    public MobileDevice Device { get; }

    /// <param name="device">The detected device.</param>
    /// <param name="adb">The ADB client.</param>
    /// <param name="runner">Process runner (used for binary pulls).</param>
    /// <param name="adbPath">The ADB executable path.</param>
    public AndroidDeviceSession(MobileDevice device, AdbClient adb, ProcessRunner runner, string adbPath)
    {
        Device = device;
        _adb = adb;
        _runner = runner;
        _adbPath = adbPath;
    }

    /// <inheritdoc />
    public async Task<Result> InitializeAsync(CancellationToken ct = default)
    {
        await _adb.StartServerAsync(ct).ConfigureAwait(false);
        return await _adb.PopulateIdentityAsync(Device, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<FileSystemNode>>> ListDirectoryAsync(string path, CancellationToken ct = default)
    {
        // ls: -l long listing, -a includes dotfiles. The trailing slash makes
        // a symlinked directory list its contents.
        string query = path.EndsWith('/') ? path : path + "/";
        Result<string> raw = await _adb
            .ShellAsync(Device.SerialNumber, ["ls", "-la", query], ct)
            .ConfigureAwait(false);

        if (raw.IsFailure)
        {
            return Result.Fail<IReadOnlyList<FileSystemNode>>(raw.Error);
        }

        var nodes = new List<FileSystemNode>();
        foreach (string rawLine in raw.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string line = rawLine.Trim();
            // The "total" line is ls's block-count summary, not an entry.
            if (line.Length == 0 || line.StartsWith("total "))
            {
                continue;
            }

            // Permission-denied lines mean the directory exists but cannot be read.
            if (line.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
            {
                nodes.Add(new FileSystemNode
                {
                    Name = "(permission denied)",
                    FullPath = path,
                    IsDirectory = true,
                    IsReadable = false,
                });
                continue;
            }

            Match match = LsLineRegex().Match(line);
            if (!match.Success)
            {
                continue;
            }

            string perms = match.Groups["perms"].Value;
            string name = match.Groups["name"].Value;
            if (name == "." || name == "..")
            {
                continue;
            }

            bool isDirectory = perms.StartsWith('d');
            if (perms.StartsWith('l'))
            {
                // Symlink lines end in "name -> target", and only the link name is kept.
                int arrow = name.IndexOf(" -> ", StringComparison.Ordinal);
                if (arrow > 0)
                {
                    name = name[..arrow];
                }

                // The symlink is listed as a directory, and the trailing slash on the query lets
                // it be expanded later.
                isDirectory = true; // symlink; treat as expandable
            }

            // Device nodes show major/minor numbers instead of a size, so the size group may be
            // empty. In that case the size stays 0.
            _ = long.TryParse(match.Groups["size"].Value, out long size);
            nodes.Add(new FileSystemNode
            {
                Name = name,
                FullPath = path.TrimEnd('/') + "/" + name,
                IsDirectory = isDirectory,
                SizeBytes = size,
                Permissions = perms,
            });
        }

        return Result.Ok<IReadOnlyList<FileSystemNode>>(nodes);
    }

    /// <inheritdoc />
    public async Task<Result> PullFileAsync(string devicePath, string localPath, IProgress<long>? bytes = null, CancellationToken ct = default)
    {
        // Everyone's own media is readable with the normal shell. Files that are
        // neither MediaStore media nor world-readable (other apps' private data)
        // need root to rescue — a plain shell read would just say Permission denied.
        Result first = await _adb.PullAsync(Device.SerialNumber, devicePath, localPath, bytes, ct)
            .ConfigureAwait(false);
        // Escalation is tried only on a rooted phone and only after the normal pull fails.
        if (first.IsSuccess || !Device.Capabilities.IsRooted)
        {
            return first;
        }

        Result escalated = await SuCatAsync(devicePath, localPath, bytes, TimeSpan.FromMinutes(30), ct)
            .ConfigureAwait(false);
        // If the root read also fails, the caller gets the first error, which comes from the
        // ordinary pull.
        return escalated.IsSuccess ? escalated : first;
    }

    /// <summary>
    /// Streams a file or block device off a rooted phone through su and cat
    /// over exec-out.
    /// </summary>
    private async Task<Result> SuCatAsync(
        string devicePath,
        string localPath,
        IProgress<long>? bytes,
        TimeSpan timeout,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

        // The path is quoted once for the su shell, and then the whole command is quoted again as
        // the single argument to su -c.
        string remote = "cat " + AdbClient.ShellQuote(devicePath);
        ProcessResult r = await _runner.RunToFileAsync(
            _adbPath,
            ["-s", Device.SerialNumber, "exec-out", "su", "-c",
             AdbClient.ShellQuote(remote)],
            localPath,
            bytes,
            timeout: timeout,
            cancellationToken: ct).ConfigureAwait(false);

        // An empty file counts as failure, because a denied su can exit cleanly while writing
        // nothing.
        bool gotData = File.Exists(localPath) && new FileInfo(localPath).Length > 0;
        if (r.Success && gotData)
        {
            return Result.Ok();
        }

        try
        {
            // A partial or empty output file is removed so it is never taken for a recovered file.
            // Delete errors are ignored so the real failure is still reported.
            File.Delete(localPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return Result.Fail($"root read of '{devicePath}' failed: " +
                           (r.StdErr.Trim() is { Length: > 0 } e ? e : "no data (su denied?)"));
    }

    /// <summary>Runs an Android introspection query over the shell and
    /// returns its raw text.</summary>
    public async Task<Result<string>> QueryAsync(SystemQuery query, CancellationToken ct = default)
    {
        string[]? args = query switch
        {
            SystemQuery.WifiNetworks => ["cmd", "wifi", "list-networks"],
            SystemQuery.SimCards => ["getprop"],
            SystemQuery.Accounts => ["dumpsys", "account"],
            SystemQuery.InstalledPackages => ["dumpsys", "package", "packages"],
            SystemQuery.UsageStats => ["dumpsys", "usagestats"],
            SystemQuery.CrashLog => ["logcat", "-d", "-b", "crash"],
            SystemQuery.SystemLog => ["logcat", "-d", "-b", "main,system", "-t", "3000"],
            SystemQuery.UtcOffset => ["date", "+%z"],
            SystemQuery.MediaPhotoIds => ["content", "query", "--uri",
                "content://media/external/images/media", "--projection", "_id"],
            SystemQuery.MediaVideoIds => ["content", "query", "--uri",
                "content://media/external/video/media", "--projection", "_id"],
            SystemQuery.MediaPhotoThumbnails => ["content", "query", "--uri",
                "content://media/external/images/thumbnails", "--projection",
                "_data:image_id"],
            SystemQuery.MediaVideoThumbnails => ["content", "query", "--uri",
                "content://media/external/video/thumbnails", "--projection",
                "_data:video_id"],
            _ => null,
        };

        // Queries with no Android command fall through to null and fail here, rather than running
        // an empty shell command.
        if (args == null)
        {
            return Result.Fail<string>($"{query} is not available on Android.");
        }

        return await _adb
            .ShellAsync(Device.SerialNumber, args, ct, TimeSpan.FromMinutes(2))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The real "external storage" roots: /sdcard plus every concrete
    /// /storage/* volume (microSD, OTG). Names with spaces or colons are
    /// skipped — USB volume labels can carry personal data.
    /// </summary>
    public async Task<IReadOnlyList<string>> StorageRootsAsync(CancellationToken ct = default)
    {
        // /sdcard is always the first root, even if listing /storage fails.
        var roots = new List<string> { "/sdcard" };
        Result<string> list = await _adb.ShellAsync(
            Device.SerialNumber,
            ["sh", "-c",
             "for d in /storage/*; do [ -d \"$d\" ] && [ ! -L \"$d\" ] && "
             + "echo \"${d##*/}\"; done; exit 0"],
            ct).ConfigureAwait(false);

        if (list.IsSuccess)
        {
            foreach (string? name in list.Value.Split(
                         '\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // "emulated"/"self" are pseudo-volumes; odd names are stray
                // files or labels that are better left off the file system.
                if (name is "emulated" or "self"
                    || name.Contains(' ', StringComparison.Ordinal)
                    || name.Contains(':', StringComparison.Ordinal))
                {
                    continue;
                }

                roots.Add("/storage/" + name);
            }
        }

        return roots;
    }

    /// <summary>
    /// Runs find from start with the given selection and hands the matches to
    /// command in batches: through xargs (at most 64 KiB of arguments per
    /// call) when the device has it, otherwise through find -exec ... {} +.
    /// start is shell-quoted; selection and command are inserted as given.
    /// Error output is discarded.
    /// </summary>
    internal static string FindBatchScript(string start, string selection, string command)
    {
        string match = "find " + AdbClient.ShellQuote(start)
                       + (selection.Length > 0 ? " " + selection : "");
        // The doubled braces produce a literal {} in the script. The 2>/dev/null covers the whole
        // if/else, so permission errors never mix into the parsed output.
        return $"if command -v xargs >/dev/null 2>&1; then {match} -print0 | xargs -0 -s 65536 {command}; "
               + $"else {match} -exec {command} {{}} +; fi 2>/dev/null";
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<FileSystemNode>>> ListTreeAsync(string root, CancellationToken ct = default)
    {
        string start = root.TrimEnd('/') + "/";

        // One round trip for any volume size: the device walks the tree and
        // prints type/size/mtime. Works over plain shell for /sdcard, /storage
        // and the app sandbox; root extends it to anything su can traverse under /data.
        string script = FindBatchScript(start, "",
            "stat -c '%F|%s|%Y|%n'");

        // su is used only under /data/ on a rooted phone. Everywhere else a plain shell walk is
        // used, so a denied su cannot break ordinary listings.
        string[] args = Device.Capabilities.IsRooted && start.StartsWith("/data/", StringComparison.Ordinal)
            ? ["su", "-c", script]
            : ["sh", "-c", script];

        // A multi-hundred-GB scan can take minutes; the shell timeout would kill
        // it mid-walk and look like an empty device. A 15 min ceiling is past
        // any real phone, and cancellation aborts it explicitly.
        Result<string> raw = await _adb.ShellAsync(
            Device.SerialNumber, args, ct, TimeSpan.FromMinutes(15)).ConfigureAwait(false);
        if (raw.IsFailure)
        {
            return Result.Fail<IReadOnlyList<FileSystemNode>>(raw.Error);
        }

        List<FileSystemNode> nodes = ParseStatTree(raw.Value, start);
        // An empty result is reported as a failure, so a missing find or stat is not mistaken for
        // an empty volume.
        return nodes.Count > 0
            ? Result.Ok<IReadOnlyList<FileSystemNode>>(nodes)
            : Result.Fail<IReadOnlyList<FileSystemNode>>(
                "bulk listing of " + root + " returned nothing (find/stat not available?)");
    }

    /// <summary>
    /// Parses "type|size|mtime|path" lines. The root itself is skipped, only
    /// directories and regular files are kept, and a line without all four
    /// fields is dropped rather than guessed at.
    /// </summary>
    internal static List<FileSystemNode> ParseStatTree(string output, string start)
    {
        var nodes = new List<FileSystemNode>();
        foreach (string line in output.Split('\n', StringSplitOptions.None))
        {
            // The split is limited to 4 parts, so a '|' inside a file name stays in the path
            // field.
            string[] parts = line.TrimEnd('\r').Split('|', 4);
            if (parts.Length < 4 || parts[3].Length == 0)
            {
                continue;
            }

            bool isDir = parts[0] == "directory";
            if (!isDir && !parts[0].StartsWith("regular", StringComparison.Ordinal))
            {
                continue; // symlink/fifo/socket: verify and pull cannot use them
            }

            // A bare "/" is kept as is so it does not become empty.
            string full = parts[3].Length > 1 ? parts[3].TrimEnd('/') : parts[3];
            // find prints the root as start itself. After the trailing slash is trimmed, it is one
            // character shorter than start. For example, "/sdcard/" (8) becomes "/sdcard" (7).
            if (full.Length + 1 == start.Length)
            {
                continue; // the root itself
            }

            _ = long.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long size);
            _ = long.TryParse(parts[2], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long mtime);
            nodes.Add(new FileSystemNode
            {
                Name = full[(full.LastIndexOf('/') + 1)..],
                FullPath = full,
                IsDirectory = isDir,
                SizeBytes = isDir ? 0 : size,
                ModifiedUtc = mtime > 0 ? DateTimeOffset.FromUnixTimeSeconds(mtime) : null,
            });
        }

        return nodes;
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyDictionary<string, byte[]>>> ReadHeadersAsync(
        string root,
        IReadOnlyCollection<string> extensions,
        int count,
        CancellationToken ct = default)
    {
        // The header length is kept between 1 and 16 bytes. This also bounds the 32-byte
        // look-ahead margin used by ParseHeaders.
        int n = Math.Clamp(count, 1, 16);
        // The selection starts with files that have no extension at all, and each accepted
        // extension is ORed in.
        var selection = new System.Text.StringBuilder("! -name '*.*'");
        foreach (string ext in extensions)
        {
            // An extension is spliced into the shell script inside single quotes, so only '.'
            // followed by ASCII letters or digits is accepted. Anything else is skipped, not
            // escaped.
            if (ext.Length > 1 && ext[0] == '.' && ext.Skip(1).All(char.IsAsciiLetterOrDigit))
            {
                selection.Append(" -o -iname '*").Append(ext).Append('\'');
            }
        }

        // No hex encoding on the device: head's raw bytes stream back over the
        // exec-out pipe and are cut per file below. head prints a
        // "==> name <==" title for every file when it reads more than one,
        // which is the delimiter — the extra /dev/null keeps a single-file
        // batch titled, and empty files are skipped by -size +0.
        string start = root.TrimEnd('/') + "/";
        // The extra /dev/null argument goes after -c n, so every head call reads at least two
        // files and always prints titles.
        string script = FindBatchScript(start, $"-type f -size +0 \\( {selection} \\)",
                            $"head -c {n} /dev/null")
                        + "; exit 0";

        string tmp = SecureTemp.NewFilePath("heads-");
        try
        {
            ProcessResult pulled = await _runner.RunToFileAsync(
                _adbPath,
                ["-s", Device.SerialNumber, "exec-out", script],
                tmp, timeout: TimeSpan.FromMinutes(10), cancellationToken: ct).ConfigureAwait(false);
            // The temp file is deleted in the finally block on every path, including parse
            // failures and cancellation.
            if (!pulled.Success || !File.Exists(tmp))
            {
                return Result.Fail<IReadOnlyDictionary<string, byte[]>>(
                    "reading file headers under " + root + " failed: " + pulled.StdErr.Trim());
            }

            byte[] output = await File.ReadAllBytesAsync(tmp, ct).ConfigureAwait(false);
            return Result.Ok<IReadOnlyDictionary<string, byte[]>>(ParseHeaders(output, start, n));
        }
        finally
        {
            try
            {
                File.Delete(tmp);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Parses "==> name &lt;==\n&lt;bytes&gt;" sections in raw bytes.
    ///
    /// A section holds at most max bytes and fewer for a shorter file. A
    /// title of the next file (or the /dev/null title) found within the 32
    /// bytes past where the section would end marks its real end, so bytes of
    /// the next section are not taken for this file's header. Titles outside
    /// start are dropped.
    /// </summary>
    internal static Dictionary<string, byte[]> ParseHeaders(byte[] output, string start, int max)
    {
        var map = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        ReadOnlySpan<byte> data = output;
        ReadOnlySpan<byte> prefix = "==> "u8;
        ReadOnlySpan<byte> marker = " <==\n"u8;
        // This uses the full start prefix rather than just "\n==> ", so a header whose own bytes
        // contain "\n==> " cuts the section only when a real path follows.
        byte[] nextFile = System.Text.Encoding.UTF8.GetBytes("\n==> " + start);

        int pos = 0;
        while (pos < data.Length)
        {
            // head separates sections with a blank line, so the section before this one leaves
            // exactly one '\n' here; the first section has none. Only one newline is skipped, so
            // anything else here ends the parse.
            if (data[pos] == (byte)'\n')
            {
                pos++;
            }

            if (!data[pos..].StartsWith(prefix))
            {
                break; // desynchronized; the headers already parsed are the result
            }

            int titleEnd = data[(pos + prefix.Length)..].IndexOf(marker);
            if (titleEnd < 0)
            {
                break;
            }

            string name = System.Text.Encoding.UTF8.GetString(
                data.Slice(pos + prefix.Length, titleEnd));
            int contentStart = pos + prefix.Length + titleEnd + marker.Length;
            // For a file shorter than max, head writes fewer bytes, so this cap alone would run
            // into the next title. The search below finds the real end.
            int contentMax = Math.Min(max, data.Length - contentStart);

            // The window reaches 32 bytes past max so a title that starts right after a
            // full-length header is still found. The title is the "\n==> " that follows the
            // content. For example, with max 16 and a 10-byte file, "\n==> /sdcard/... <==\n"
            // starts at offset 10, so 10 bytes are kept.
            ReadOnlySpan<byte> ahead = data.Slice(contentStart, Math.Min(data.Length - contentStart, max + 32));
            int boundary = ahead.IndexOf(nextFile);
            // The /dev/null title marks the end of the last real file in a batch. Whichever title
            // comes first wins.
            int discardAt = ahead.IndexOf("==> /dev/null <==\n"u8);
            if (discardAt >= 0 && (boundary < 0 || discardAt < boundary))
            {
                boundary = discardAt;
            }

            // A title found at or past contentMax is ignored, because a file of exactly max bytes
            // ends at contentMax anyway.
            int cut = boundary >= 0 && boundary < contentMax ? boundary : contentMax;
            // Titles outside start include /dev/null itself. With cut 0 nothing is stored, and pos
            // still moves past the title, so the loop always advances.
            if (cut > 0 && name.StartsWith(start, StringComparison.Ordinal))
            {
                map[name] = data.Slice(contentStart, cut).ToArray();
            }

            // This leaves pos on the '\n' that opens the next section's title, which the top of
            // the loop skips.
            pos = contentStart + cut;
        }

        return map;
    }

    /// <inheritdoc />
    public async Task<Result<(string Device, long SizeBytes)>> DataBlockDeviceAsync(CancellationToken ct = default)
    {
        if (!Device.Capabilities.IsRooted)
        {
            return Result.Fail<(string, long)>(
                "The phone is not rooted, so its storage sectors cannot be read. "
                + "This app never roots a phone.");
        }

        Result<string> mounts = await _adb.ShellAsync(
            Device.SerialNumber, ["su", "-c", "cat /proc/mounts"], ct).ConfigureAwait(false);
        // /proc/mounts fields are device, mount point, type, and so on. The first /dev/block
        // device mounted at /data is taken.
        string? dev = mounts.IsSuccess
            ? mounts.Value.Split('\n')
                .Select(l => l.Split(' '))
                .FirstOrDefault(f => f.Length > 2 && f[1] == "/data" && f[0].StartsWith("/dev/block/", StringComparison.Ordinal))?[0]
            : null;

        if (dev == null)
        {
            return Result.Fail<(string, long)>(
                "Could not find the block device behind /data (su denied or unusual mount layout).");
        }

        Result<string> size = await _adb.ShellAsync(
            Device.SerialNumber, ["su", "-c", "blockdev --getsize64 " + AdbClient.ShellQuote(dev)], ct).ConfigureAwait(false);
        // The size must parse and be greater than zero, or the device is reported as unreadable.
        return size.IsSuccess
               && long.TryParse(size.Value.Trim(), System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out long bytes)
               && bytes > 0
            ? Result.Ok((dev, bytes))
            : Result.Fail<(string, long)>("Could not read the size of " + dev + ".");
    }

    /// <inheritdoc />
    public Task<Result> CopyBlockDeviceAsync(
        string device,
        string localPath,
        IProgress<long>? bytes = null,
        CancellationToken ct = default)
    {
        if (!Device.Capabilities.IsRooted)
        {
            return Task.FromResult(Result.Fail("The phone is not rooted."));
        }

        // Copying a whole partition can take hours; the ceiling only needs
        // to beat a hung shell.
        return SuCatAsync(device, localPath, bytes, TimeSpan.FromHours(24), ct);
    }

    /// <inheritdoc />
    public async Task<Result<Stream>> OpenReadAsync(string devicePath, CancellationToken ct = default)
    {
        // Stage into a temp file so callers can seek/parse backups. Acceptable
        // for analysis-sized files; the file is deleted when the stream closes.
        string tmp = SecureTemp.NewFilePath("mrp_");
        ProcessResult r = await _runner.RunToFileAsync(
            _adbPath,
            ["-s", Device.SerialNumber, "exec-out", "cat", AdbClient.ShellQuote(devicePath)],
            tmp,
            timeout: TimeSpan.FromMinutes(30),
            cancellationToken: ct).ConfigureAwait(false);

        // A failed run may leave a partial temp file, which is removed before the error is
        // returned.
        if (!r.Success || !File.Exists(tmp))
        {
            try
            {
                File.Delete(tmp);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return Result.Fail<Stream>("open '" + devicePath + "' failed: " + r.StdErr.Trim());
        }

        // DeleteOnClose ties the staged copy's life to the returned stream. Disposing the stream
        // is the only cleanup.
        return Result.Ok<Stream>(new FileStream(
            tmp,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            options: FileOptions.DeleteOnClose));
    }

    /// <inheritdoc />
    public Task<Result> PushFileAsync(string localPath, string devicePath, CancellationToken ct = default)
        => _adb.PushAsync(Device.SerialNumber, localPath, devicePath, ct);

    /// <inheritdoc />
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// The first character is the file type and the next nine are permission bits. The size group
    /// is optional because device nodes print major and minor numbers instead. The name takes the
    /// rest of the line, so spaces and symlink arrows stay in it.
    /// </summary>
    [GeneratedRegex(@"^(?<perms>[bcdlps\-][rwxsStT\-]{9})\S*\s+\d*\s*\S+\s+\S+\s+(?<size>\d+)?\s+\S+\s+\S+\s+(?<name>.+)$")]
    private static partial Regex LsLineRegex();
}
