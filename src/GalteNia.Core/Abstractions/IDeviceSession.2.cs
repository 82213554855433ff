/*
 * Declares a session over one MobileDevice, with an InitializeAsync step, directory listing, file
 * pulls that report byte counts, and read streams. It exposes no write method and is disposed
 * asynchronously.
 */
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Core.Abstractions;

public interface IDeviceSession : IAsyncDisposable
{
    MobileDevice Device { get; }
    Task<Result> InitializeAsync(CancellationToken ct = default);
    Task<Result<IReadOnlyList<FileSystemNode>>> ListDirectoryAsync(string path, CancellationToken ct = default);
    Task<Result> PullFileAsync(string devicePath, string localPath, IProgress<long>? bytes = null, CancellationToken ct = default);

    /// <summary>Opens a read stream over a file on the device.</summary>
    Task<Result<Stream>> OpenReadAsync(string devicePath, CancellationToken ct = default);
}
