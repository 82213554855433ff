using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// An open connection to one device. Files are only pulled out, never pushed back in.
/// </summary>
public interface IDeviceSession : IAsyncDisposable
{
    MobileDevice Device { get; }

    /// <summary>
    /// Creation and initialization each return their own Result, so a created session can still
    /// fail here.
    /// </summary>
    Task<Result> InitializeAsync(CancellationToken ct = default);

    Task<Result<IReadOnlyList<FileSystemNode>>> ListDirectoryAsync(
        string path, CancellationToken ct = default);

    /// <summary>
    /// bytes reports progress as a long and may be left null.
    /// </summary>
    Task<Result> PullFileAsync(string devicePath, string localPath, IProgress<long>? bytes = null,
        CancellationToken ct = default);

    Task<Result<Stream>> OpenReadAsync(string devicePath, CancellationToken ct = default);
}

public interface IDeviceSessionFactory
{
    /// <summary>
    /// The session comes wrapped in a Result; check it before calling InitializeAsync.
    /// </summary>
    Task<Result<IDeviceSession>> CreateAsync(MobileDevice device, CancellationToken ct = default);
}
