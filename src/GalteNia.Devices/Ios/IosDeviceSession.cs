namespace GalteNia.Devices.Ios;

using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

/// <summary>
/// iPhone media session. It pairs with the phone, reads its identity, and uses an optional media
/// <see cref="IDeviceSession"/> (MTP) to browse and pull camera-roll files. Other app data is
/// recovered from a backup created via <see cref="CreateBackupAsync"/>.
/// </summary>
public sealed class IosDeviceSession : IDeviceSession
{
    private readonly AppleDeviceClient _client;
    private readonly IDeviceSession? _media;
    private bool _mediaReady;

    public MobileDevice Device { get; }

    private const string NoMedia = "Unlock the iPhone and tap Allow (photo access) to browse DCIM. " +
        "Other app data is recovered from a backup.";

    public IosDeviceSession(MobileDevice device, AppleDeviceClient client, IDeviceSession? media = null)
    {
        Device = device;
        _client = client;
        _media = media;
    }

    public async Task<Result> InitializeAsync(CancellationToken ct = default)
    {
        // Pairing must succeed before the describe step; a failure here aborts initialization with
        // the pairing message.
        var pair = await _client.PairAsync(Device.DeviceId, ct).ConfigureAwait(false);
        if (pair.IsFailure)
        {
            return pair;
        }

        var described = await _client.DescribeAsync(Device.DeviceId, ct).ConfigureAwait(false);
        if (described.IsFailure)
        {
            return Result.Fail(described.Error);
        }
        var info = described.Value;
        // Model fields already known from discovery are kept; the rest are overwritten with the
        // fresh reading.
        Device.ModelCode ??= info.ModelCode;
        Device.Model ??= info.Model;
        Device.OsVersion = info.OsVersion;
        Device.BuildNumber = info.BuildNumber;
        Device.Manufacturer = info.Manufacturer;
        Device.ConnectionState = info.ConnectionState;
        Device.AccessLevel = info.AccessLevel;
        // The whole capabilities object is replaced, so SupportsMtp must be set after this line or
        // it would be lost.
        Device.Capabilities = info.Capabilities;

        // A missing or failed media session leaves the paired identity usable; only browsing
        // and pulling are disabled.
        var mediaSetup = _media is null
            ? Result.Fail("No media transport")
            : await _media.InitializeAsync(ct).ConfigureAwait(false);
        // Media failure is not propagated: initialization still succeeds and the file operations
        // below return NoMedia instead.
        _mediaReady = mediaSetup.IsSuccess;
        Device.Capabilities.SupportsMtp = _mediaReady;
        return Result.Ok();
    }

    public Task<Result<IReadOnlyList<FileSystemNode>>> ListDirectoryAsync(string path, CancellationToken ct = default)
        => _mediaReady ? _media!.ListDirectoryAsync(path, ct) : Task.FromResult(Result.Fail<IReadOnlyList<FileSystemNode>>(NoMedia));

    public Task<Result> PullFileAsync(string devicePath, string localPath, IProgress<long>? bytes = null, CancellationToken ct = default)
        => _mediaReady ? _media!.PullFileAsync(devicePath, localPath, bytes, ct) : Task.FromResult(Result.Fail(NoMedia));

    public Task<Result<Stream>> OpenReadAsync(string devicePath, CancellationToken ct = default)
        => _mediaReady ? _media!.OpenReadAsync(devicePath, ct) : Task.FromResult(Result.Fail<Stream>(NoMedia));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Create a full backup of the iPhone into <paramref name="backupDir"/>.
    /// </summary>
    public Task<Result> CreateBackupAsync(string backupDir, CancellationToken ct = default)
        => _client.BackupAsync(Device.DeviceId, backupDir, ct: ct);
}
