/*
 * Copies media files between connected devices by pulling each file into a local staging folder
 * and pushing it to the destination under a fixed root. TransferAsync opens and initializes a
 * session for each device and requires the destination session to be writable. It then walks three
 * fixed source folders, and CopyTreeAsync recurses depth-first, counting items and bytes and
 * recording failures in Skipped.
 */
using Microsoft.Extensions.Logging;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Transfer;

public sealed class TransferService : ITransferService
{
    private readonly IDeviceMonitor _monitor;
    private readonly IDeviceSessionFactory _factory;
    private readonly ILogger<TransferService> _log;
    /// <summary>
    /// Pushed files keep their source layout under this folder, e.g. /sdcard/DCIM/Camera/a.jpg
    /// lands at /sdcard/Download/GalteNiaTransfer/DCIM/Camera/a.jpg.
    /// </summary>
    private const string DestRoot = "/sdcard/Download/GalteNiaTransfer";

    public TransferService(IDeviceMonitor monitor, IDeviceSessionFactory factory,
        ILogger<TransferService> log)
    {
        _monitor = monitor; _factory = factory; _log = log;
    }

    public async Task<Result<TransferResult>> TransferAsync(
        TransferRequest request,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        var src = _monitor.CurrentDevices.FirstOrDefault(d => d.DeviceId == request.SourceDeviceId);
        var dst = _monitor.CurrentDevices.FirstOrDefault(d => d.DeviceId == request.DestinationDeviceId);
        // An ID that is missing from the current device list gives null, so the transfer stops
        // before any session is created.
        if (src is null || dst is null)
            return Result.Fail<TransferResult>("Both devices must be connected.");

        var srcSessionRes = await _factory.CreateAsync(src, ct).ConfigureAwait(false);
        var dstSessionRes = await _factory.CreateAsync(dst, ct).ConfigureAwait(false);
        if (srcSessionRes.IsFailure) return Result.Fail<TransferResult>(srcSessionRes.Error);
        if (dstSessionRes.IsFailure) return Result.Fail<TransferResult>(dstSessionRes.Error);

        // await using disposes both sessions when the method returns, including on the later
        // failure return.
        await using var srcSession = srcSessionRes.Value;
        await using var dstSession = dstSessionRes.Value;
        await srcSession.InitializeAsync(ct).ConfigureAwait(false);
        await dstSession.InitializeAsync(ct).ConfigureAwait(false);

        // Both sessions are already initialized here, so a destination that cannot be written to
        // is only detected after setup.
        if (dstSession is not IWritableDeviceSession writable)
            return Result.Fail<TransferResult>(
                $"Destination platform ({dst.Platform}) does not support direct push transfer. " +
                "Use its own migration tool, or restore via a backup instead.");

        var result = new TransferResult();
        var stageDir = Core.Common.SecureTemp.NewFilePath("transfer_");
        Directory.CreateDirectory(stageDir);

        var roots = new[] { "/sdcard/DCIM", "/sdcard/Pictures", "/sdcard/Movies" };
        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            var listing = await srcSession.ListDirectoryAsync(root, ct).ConfigureAwait(false);
            // A root whose listing fails is noted with its error, and the remaining roots are
            // still processed.
            if (listing.IsFailure) { result.Skipped.Add($"{root}: {listing.Error}"); continue; }
            await CopyTreeAsync(srcSession, writable, root, stageDir, result, progress, request, ct).ConfigureAwait(false);
        }

        try { Directory.Delete(stageDir, recursive: true); } catch { }
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_log,"Transfer complete: {N} items, {B} bytes", result.ItemsTransferred,result.BytesTransferred);
        return Result.Ok(result);
    }

    private static async Task CopyTreeAsync(
        IDeviceSession srcSession,
        IWritableDeviceSession dst,
        string path,
        string stageDir,
        TransferResult result,
        IProgress<ScanProgress>? progress,
        TransferRequest req,
        CancellationToken ct)
    {
        var listing = await srcSession.ListDirectoryAsync(path, ct).ConfigureAwait(false);
        // A failed listing below a root returns without a Skipped entry, so that subtree is left
        // out with nothing recorded.
        if (listing.IsFailure) return;

        foreach (var node in listing.Value)
        {
            if (!node.IsReadable) continue;
            if (node.IsDirectory)
            {
                await CopyTreeAsync(srcSession, dst, node.FullPath, stageDir, result, progress, req, ct).ConfigureAwait(false);
                continue;
            }

            // A fresh GUID plus the original extension keeps files that share a name in different
            // folders from colliding in the shared stage directory.
            var local = Path.Combine(stageDir, Guid.NewGuid().ToString("N") + Path.GetExtension(node.Name));
            var pull = await srcSession.PullFileAsync(node.FullPath, local, ct: ct).ConfigureAwait(false);
            if (pull.IsFailure || !File.Exists(local)) { result.Skipped.Add(node.FullPath); continue; }

            // Every occurrence of "/sdcard" is removed from the source path before it is appended
            // to DestRoot.
            var destPath = DestRoot + node.FullPath.Replace("/sdcard", "");
            var push = await dst.PushFileAsync(local, destPath, ct).ConfigureAwait(false);
            if (push.IsSuccess)
            {
                result.ItemsTransferred++;
                // Bytes are taken from the staged local copy, and only for files the destination
                // accepted.
                result.BytesTransferred += new FileInfo(local).Length;
                progress?.Report(new ScanProgress
                {
                    Stage = "Transferring",
                    CurrentItem = node.Name,
                    ArtifactsFound = result.ItemsTransferred
                });
            }
            else result.Skipped.Add($"{node.FullPath}: {push.Error}");

            // The staged file is removed after its push attempt whatever the result, and delete
            // errors are ignored.
            try { File.Delete(local); } catch { }
        }
    }
}
