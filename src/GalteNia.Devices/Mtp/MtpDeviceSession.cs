namespace GalteNia.Devices.Mtp;

using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

/// <summary>
/// Phone-safe browse/pull over <see cref="MtpClient"/>, behind the same <see cref="IDeviceSession"/>
/// contract as the ADB path.
/// </summary>
public sealed class MtpDeviceSession : IDeviceSession
{
    /// <summary>
    /// Device ids for this transport carry this prefix so they can be told apart from ADB serials.
    /// </summary>
    public const string IdPrefix = "mtp:";

    private readonly MtpClient _mtp;
    private readonly string _shellPath;

    // Discovered during initialization: Android shares one storage unit; iPhone shares one
    // flat "Internal Storage" whose content is already a camera roll (no DCIM folder).
    private string? _primaryStorage;
    private bool _flatCameraRoll;

    public MtpDeviceSession(MobileDevice device, MtpClient mtp, string shellPath)
    {
        Device = device;
        _mtp = mtp;
        _shellPath = shellPath;
    }

    public MobileDevice Device { get; }

    public async Task<Result> InitializeAsync(CancellationToken ct = default)
    {
        // An empty segment list lists the top level, which holds one entry per shared storage
        // unit.
        var root = await _mtp.ListAsync(_shellPath, Array.Empty<string>(), "", ct).ConfigureAwait(false);
        if (root.IsFailure)
        {
            return Result.Fail("The phone is no longer visible over MTP. Unlock it and choose " +
                               "File transfer (Android) or Allow (iPhone).");
        }

        // Only the first directory is used; later storage units are never browsed through the
        // "sdcard" mapping.
        _primaryStorage = root.Value.FirstOrDefault(n => n.IsDirectory)?.Name;
        if (_primaryStorage is null)
        {
            return Result.Fail("No storage is shared. Unlock the phone and choose File transfer / Allow access to photos.");
        }

        var top = await _mtp.ListAsync(_shellPath, new[] { _primaryStorage }, "/" + _primaryStorage, ct).ConfigureAwait(false);
        // An empty or unreadable storage root is never treated as flat, so DCIM paths stay
        // unchanged in that case.
        _flatCameraRoll = top.IsSuccess && top.Value.Count > 0
                          && !top.Value.Any(n => n.IsDirectory && n.Name == "DCIM");
        return Result.Ok();
    }

    public Task<Result<IReadOnlyList<FileSystemNode>>> ListDirectoryAsync(string path, CancellationToken ct = default)
        => _mtp.ListAsync(_shellPath, Segments(path), path, ct);

    /// <summary>
    /// The byte-progress reporter is not forwarded, so callers get no progress over this transport.
    /// </summary>
    public Task<Result> PullFileAsync(string devicePath, string localPath, IProgress<long>? bytes = null, CancellationToken ct = default)
        => _mtp.CopyAsync(_shellPath, Segments(devicePath), localPath, ct);

    public async Task<Result<Stream>> OpenReadAsync(string devicePath, CancellationToken ct = default)
    {
        // The file is copied into a private temp file and handed back as a self-deleting
        // stream — same final shape as the ADB path.
        var tmp = SecureTemp.NewFilePath("mtp_");
        var pull = await PullFileAsync(devicePath, tmp, null, ct).ConfigureAwait(false);
        if (pull.IsFailure)
        {
            return Result.Fail<Stream>(pull.Error);
        }
        // DeleteOnClose removes the temp copy when the caller disposes the stream; if the pull
        // fails, whatever is at the temp path is left behind.
        Stream stream = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.DeleteOnClose);
        return Result.Ok(stream);
    }

    // There is no session state to release here.
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Maps an app-profile path (DCIM folders) onto the shared-media tree.</summary>
    private List<string> Segments(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Only paths rooted at "sdcard" are rewritten; other paths pass through as raw storage
        // segments. Before initialization no rewrite happens.
        if (segments.Count > 0 && segments[0] == "sdcard" && _primaryStorage is not null)
        {
            segments[0] = _primaryStorage;
            // For example, "/sdcard/DCIM/100APPLE/a.jpg" becomes [storage, "100APPLE", "a.jpg"] on
            // a flat roll.
            if (_flatCameraRoll && segments.Count > 1 && segments[1] == "DCIM")
            {
                segments.RemoveAt(1);   // iPhone's camera roll lives at the storage root
            }
        }
        return segments;
    }
}
