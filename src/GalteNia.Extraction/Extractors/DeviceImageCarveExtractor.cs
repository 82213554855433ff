using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// On a rooted phone, copy the whole userdata partition (/data, which holds WhatsApp,
/// Telegram, Telegram X and Signal among others) to the forensic workstation once,
/// hash the copy, and then carve it into the usual artifacts.
///
/// The partition is usually encrypted (FBE since Android 10, FDE/hw-keymaster on older
/// phones) – the copy is the point, not the readability. Search and carving then run on
/// the local copy instead of over the cable. Skips the copy if it does not fit within
/// the free space with headroom, never writes to the phone's storage, and
/// stops with a warning if the partition cannot be read.
/// </summary>
public sealed class DeviceImageCarveExtractor : IArtifactExtractor
{
    private readonly IFileCarver _carver;

    public string Name => "Internal storage image (rooted phone)";

    public double ProgressWeight => 30;

    public IReadOnlyCollection<ArtifactType> Produces { get; } = FileTyping.All;

    public bool CanResumeMidStage => true;

    public bool CanHandle(ExtractionContext ctx) =>
        ctx.Request.Mode == ScanMode.Deep
        && ctx.Request.AcquireDeviceImage
        && ctx.Session is IRawBlockSource
        && ctx.Session.Device.Capabilities.IsRooted;

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // CanHandle only accepts sessions that are IRawBlockSource.
        var raw = (IRawBlockSource)ctx.Session;

        var device = await raw.DataBlockDeviceAsync(ct).ConfigureAwait(false);
        if (device.IsFailure)
        {
            ctx.Warnings.Add($"Internal storage image not made: {device.Error}");
            yield break;
        }

        var (name, sizeBytes) = device.Value;
        // The path is fixed, so a rerun into the same output directory finds and reuses the image.
        var destination = Path.Combine(ctx.Request.OutputDirectory, "device-image", "data.img");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // An image left by an earlier run whose length equals the partition size counts as
        // finished, so the copy is skipped and its bytes are not planned again.
        var complete = File.Exists(destination) && new FileInfo(destination).Length == sizeBytes;
        ctx.Work.Measure(WorkUnit.Bytes);
        if (!complete) ctx.Work.AddPlannedBytes(sizeBytes);
        // What the search itself will read on top of the copy: only the part the carving
        // pass has not already covered on an earlier run.
        ctx.Work.AddPlannedBytes(Math.Max(
            0, sizeBytes - ctx.CarveOffsets.GetValueOrDefault(destination)));

        if (!complete)
        {
            var root = Path.GetPathRoot(Path.GetFullPath(destination))!;
            var free = new DriveInfo(root).AvailableFreeSpace;
            // The 1L keeps the sum in long arithmetic. A 32 GiB partition needs 35,433,480,192
            // bytes free.
            if (free < sizeBytes + 1L * 1024 * 1024 * 1024)
            {
                // Already 'has enough room' is not the same as 'can copy': want the image
                // plus a gigabyte to spare, or a full-space copy can end in ENOSPC with
                // nothing recovered.
                ctx.Warnings.Add(
                    $"Internal storage image not made: it needs {sizeBytes:N0} bytes plus " +
                    $"1 GB headroom, {free:N0} bytes are free on {root}.");
                yield break;
            }

            ctx.Work.SetActivity("Copying the internal storage image (read-only)");
            ctx.CarveOffsets.Remove(destination);
            var copied = await raw.CopyBlockDeviceAsync(
                name, destination, ctx.Work.BytesFrom(0), ct).ConfigureAwait(false);
            var length = File.Exists(destination) ? new FileInfo(destination).Length : 0;
            // An empty file counts as a failure even when the copy reports success, so Error can
            // be null here, hence the fallback text.
            if (copied.IsFailure || length == 0)
            {
                ctx.Warnings.Add(
                    $"Internal storage image not made: {copied.Error ?? "nothing was read"}.");
                yield break;
            }

            // A short image is still searched. A later run sees the size mismatch and copies it
            // again.
            if (length != sizeBytes)
                ctx.Warnings.Add(
                    $"Internal storage image is incomplete: {length:N0} of {sizeBytes:N0} bytes " +
                    $"were read from {name}; only that part is searched.");
        }

        // The image is hashed once, before any carving has been done on it.
        if (!ctx.CarveOffsets.ContainsKey(destination))
        {
            await using var copy = File.OpenRead(destination);
            var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256
                .HashDataAsync(copy, ct).ConfigureAwait(false));
            ctx.Warnings.Add(
                $"Internal storage image: {name}, {new FileInfo(destination).Length:N0} bytes, SHA-256 {hash}.");
        }

        // "11.0" gives 11. A null or non-numeric version gives no warning, and the search runs
        // either way.
        if (int.TryParse(ctx.Session.Device.OsVersion?.Split('.')[0], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var android) && android >= 10)
            ctx.Warnings.Add(
                "This phone uses file-based encryption (Android 10 and later): file contents inside the " +
                "image remain encrypted, so few files can be found in it.");

        // The search itself runs on the local copy, which is faster than the device path.
        var startOffset = ctx.CarveOffsets.GetValueOrDefault(destination);
        var options = new CarveOptions
        {
            ValidateStructure = true,
            ComputeHash = ctx.Request.HashArtifacts,
            RepairTruncated = true,
            StartOffset = startOffset
        };
        await using var source = File.OpenRead(destination);

        ctx.Work.SetActivity("Searching the internal storage image sector by sector");
        // Progress starts at the resume offset so already searched bytes are not counted twice.
        await foreach (var f in _carver
                           .CarveAsync(source, Path.Combine(ctx.WorkingDirectory, "carve-image"),
                               options, ctx.Work.BytesFrom(startOffset), ct)
                           .ConfigureAwait(false))
        {
            // The resume point is advanced before the type filter, so a resumed run also skips
            // finds of unwanted types; it also makes CarveOffsets non-empty, which stops a second
            // hash.
            ctx.CarveOffsets[destination] = f.Offset + f.SizeBytes;
            // The carved file is removed at once; the locator is built from the image path and the
            // find instead.
            SdCardCarveExtractor.TryDelete(f.OutputPath);

            var (integrity, repairNote) = SdCardCarveExtractor.RepairFacts(f);
            var type = SdCardCarveExtractor.MapType(f.Type);
            if (!ctx.Request.Wants(type)) continue;

            yield return new RecoveredArtifact
            {
                Type = type,
                Source = ArtifactSource.DeviceImageCarve,
                Method = RecoveryMethod.DeviceImageCarve,
                Title = Path.GetFileName(f.OutputPath),
                SizeBytes = f.SizeBytes,
                Locator = SdCardCarveExtractor.HostRange(destination, f),
                Sha256 = f.Sha256,
                Integrity = integrity,
                Metadata = SdCardCarveExtractor.WithRepair(new Dictionary<string, string>
                {
                    ["Found inside"] = $"{name} (internal storage image)",
                    ["Offset"] = "0x" + f.Offset.ToString("X", CultureInfo.InvariantCulture)
                }, repairNote)
            };
        }
    }
}
