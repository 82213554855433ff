using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// On a phone with root, copies the whole internal storage - app data, WhatsApp
/// and so on - to one file, and searches that file for deleted files.
/// </summary>
/// <remarks>
/// The image is made once into the case's output area and reused when its size
/// matches the partition. If a carve stops part way, the next run searches the
/// file that is already there from where the last one stopped.
/// </remarks>
public sealed class DeviceImageCarveExtractor(IFileCarver carver) : IArtifactExtractor
{
    public string Name => "Internal storage image (rooted phone)";

    public IReadOnlyCollection<ArtifactType> Produces { get; } =
    [
        ArtifactType.Photo, ArtifactType.Video, ArtifactType.Audio,
        ArtifactType.Document, ArtifactType.Archive, ArtifactType.ApplicationData,
    ];

    public bool CanResumeMidStage => true;

    public bool CanHandle(ExtractionContext ctx)
        => ctx.Request.Mode == ScanMode.Raw
           && ctx.Request.AcquireDeviceImage
           && ctx.Session is IRawBlockSource
           && ctx.Session.Device.Capabilities.IsRooted;

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // CanHandle has already checked that the session is an IRawBlockSource, so this cast
        // cannot fail here.
        var source = (IRawBlockSource)ctx.Session;

        var device = await source.DataBlockDeviceAsync(ct).ConfigureAwait(false);
        if (device.IsFailure)
        {
            ctx.Warnings.Add("Internal storage image not made: " + device.Error);
            yield break;
        }

        var (partition, expectedBytes) = device.Value;
        var imagePath = Path.Combine(ctx.Request.OutputDirectory, "device-image", "data.img");
        Directory.CreateDirectory(Path.GetDirectoryName(imagePath)!); // always has a directory part - it is under the case root

        // A copy left by an earlier acquisition of the same device is reused; its
        // size is the check that it finished.
        var reuse = File.Exists(imagePath) && new FileInfo(imagePath).Length == expectedBytes;
        if (!reuse)
        {
            var root = Path.GetPathRoot(Path.GetFullPath(imagePath));
            long free = new DriveInfo(root!).AvailableFreeSpace;
            // The copy needs the partition size plus 1 GiB (1L << 30 = 1,073,741,824 bytes) to
            // remain free; for example, a 64 GiB partition needs at least 65 GiB free.
            if (free < expectedBytes + (1L << 30))
            {
                ctx.Warnings.Add(
                    $"Internal storage image not made: it needs {expectedBytes:N0} bytes plus 1 GB headroom, {free:N0} bytes are free on {root}.");
                yield break;
            }
            ctx.CarveOffsets.Remove(imagePath);
            var copy = await source.CopyBlockDeviceAsync(partition, imagePath, null, ct).ConfigureAwait(false);
            // A failed copy can still leave a partial file, so its length decides what gets
            // searched, and a missing file counts as 0 bytes.
            var copied = File.Exists(imagePath) ? new FileInfo(imagePath).Length : 0;
            // Nothing was read if the copy failed or produced an empty file; in that case a
            // missing error message is reported as "nothing was read".
            if (copy.IsFailure || copied == 0)
            {
                ctx.Warnings.Add("Internal storage image not made: " + (copy.Error ?? "nothing was read") + ".");
                yield break;
            }
            // A short but non-empty copy is kept and searched, and it is not reused on the next
            // run because its size does not match the partition.
            if (copied != expectedBytes)
                ctx.Warnings.Add(
                    $"Internal storage image is incomplete: {copied:N0} of {expectedBytes:N0} bytes were read from {partition}; only that part is searched.");
        }

        // No saved offset for this image means a fresh carve; on a resumed run the image is not hashed again,
        // so the hash is reported only once per completed search.
        if (!ctx.CarveOffsets.ContainsKey(imagePath))
        {
            // The hash is for the report; it is made when the carve starts afresh,
            // whether the copy is reused or fresh, and not when a carve resumes.
            await using (var image = File.OpenRead(imagePath))
            {
                var hash = await SHA256.HashDataAsync(image, ct).ConfigureAwait(false);
                ctx.Warnings.Add(
                    $"Internal storage image: {partition}, {new FileInfo(imagePath).Length:N0} bytes, SHA-256 {Convert.ToHexString(hash)}.");
            }
        }

        // From Android 10 on, file contents are held encrypted with the phone's
        // own keys; the carve still runs over what is stored.
        if (int.TryParse(ctx.Session.Device.OsVersion?.Split('.')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var release) && release >= 10)
            ctx.Warnings.Add("This phone uses file-based encryption (Android 10 and later): file contents inside the image remain encrypted, so few files can be found in it.");

        // With no saved offset this is 0 and the whole image is searched; a saved offset is the
        // end of the last file carved, never the middle of one.
        var startOffset = ctx.CarveOffsets.GetValueOrDefault(imagePath);
        var options = new CarveOptions
        {
            ValidateStructure = true,
            ComputeHash = ctx.Request.HashArtifacts,
            // A partial copy of a full partition is the common case, not a
            // corruption - carved files from the end of it are left cut off
            // where they end.
            RepairTruncated = false,
            StartOffset = startOffset,
        };
        await using var stream = File.OpenRead(imagePath);
        var carvedFiles = carver.CarveAsync(stream, Path.Combine(ctx.WorkingDirectory, "carve-image"),
                                     options, null, ct)
                         .ConfigureAwait(false).GetAsyncEnumerator();
        try
        {
            while (await carvedFiles.MoveNextAsync())
            {
                var file = carvedFiles.Current;
                // The cursor goes past this file so that a resumed run does not
                // search it again; the carved copy is deleted, the artifact points
                // into the image instead.
                ctx.CarveOffsets[imagePath] = file.Offset + file.SizeBytes;
                // The carved output is removed right after the cursor moves, so a run that stops
                // part way leaves no copies behind for files it has already passed.
                SdCardCarveExtractor.TryDelete(file.OutputPath);
                var type = SdCardCarveExtractor.MapType(file.Type);
                // Files of unwanted types still move the cursor forward, so a resumed run does not
                // search them again.
                if (!ctx.Request.Wants(type)) continue;
            yield return new RecoveredArtifact
            {
                Type = type,
                Source = ArtifactSource.CarvedFile,
                Method = RecoveryMethod.CarvedContent,
                Title = Path.GetFileName(file.OutputPath),
                SizeBytes = file.SizeBytes,
                Locator = SdCardCarveExtractor.HostRange(imagePath, file),
                Sha256 = file.Sha256,
                Integrity = file.Integrity,
                Metadata = new Dictionary<string, string>
                {
                    ["Found inside"] = partition + " (internal storage image)",
                    ["Offset"] = "0x" + file.Offset.ToString("X", CultureInfo.InvariantCulture),
                },
            };
            }
        }
        finally
        {
            // The enumerator is disposed even when the consumer stops early or the carve is
            // cancelled, which releases the carver's work on the open image stream.
            await carvedFiles.DisposeAsync();
        }
    }
}
