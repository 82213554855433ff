using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Devices;

/// <summary>
/// The session of a backup, export or image opened from this PC: there is no phone to talk to, so
/// the extractors read the source itself from <see cref="MobileDevice.ImportedPath"/>.
/// </summary>
public sealed class ImportedSourceSession(MobileDevice device) : IDeviceSession
{
    private const string NoPhone = "An opened file or folder has no phone behind it to read from.";

    public MobileDevice Device { get; } = device;

    public Task<Result> InitializeAsync(CancellationToken ct = default) =>
        Task.FromResult(File.Exists(Device.ImportedPath) || Directory.Exists(Device.ImportedPath)
            ? Result.Ok()
            : Result.Fail("'" + Device.ImportedPath + "' is no longer there."));

    public Task<Result<IReadOnlyList<FileSystemNode>>> ListDirectoryAsync(string path, CancellationToken ct = default) =>
        Task.FromResult(Result.Fail<IReadOnlyList<FileSystemNode>>(NoPhone));

    public Task<Result> PullFileAsync(string devicePath, string localPath, IProgress<long>? bytes = null,
        CancellationToken ct = default) => Task.FromResult(Result.Fail(NoPhone));

    public Task<Result<Stream>> OpenReadAsync(string devicePath, CancellationToken ct = default) =>
        Task.FromResult(Result.Fail<Stream>(NoPhone));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
