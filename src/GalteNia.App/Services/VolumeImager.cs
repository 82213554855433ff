using System.Diagnostics;
using System.IO;

using GalteNia.Core.Common;
using GalteNia.Devices.Storage;

namespace GalteNia.App.Services;

/// <summary>
/// Image device: reads a removable volume or a whole physical drive and writes a raw image plus
/// a <c>.sha256</c> file beside it.
///
/// The read runs in an elevated copy of this process, started in imager mode with
/// <see cref="Switch"/> or <see cref="DriveSwitch"/>. The app process waits for it, reports
/// progress from the growing output file and maps its exit code to a result.
/// </summary>
public static class VolumeImager
{
    public const string Switch = "--image-volume";
    public const string DriveSwitch = "--image-drive";
    private const int Chunk = 4 * 1024 * 1024;
    private const int SectorSize = 512;

    /// <summary>Elevated child — volume mode (<c>--image-volume E "outfile"</c>).</summary>
    public static int RunElevated(string letter, string outPath)
    {
        // Exit code 2 is shared with RunElevatedDrive; RunImagerAsync maps it to "not valid", so
        // any new rejection of the argument should keep that code.
        if (letter.Length != 1 || !char.IsAsciiLetter(letter[0]))
        {
            return 2;
        }

        // Only a removable volume may be imaged by letter; a fixed disk must go through
        // PhysicalDrive mode with its index instead.
        var drive = new DriveInfo(letter + ":");
        if (drive.DriveType != DriveType.Removable)
        {
            return 3;
        }

        return ImageHandle(@"\\.\" + letter + ":", outPath);
    }

    /// <summary>Elevated child — PhysicalDrive mode (<c>--image-drive 3 "outfile"</c>).</summary>
    public static int RunElevatedDrive(string index, string outPath)
    {
        // A negative or non-numeric index is refused before any device is opened, so the child
        // never builds a path like "PhysicalDrive-1".
        if (!int.TryParse(index, out var i) || i < 0)
        {
            return 2;
        }

        return ImageHandle($@"\\.\PhysicalDrive{i}", outPath);
    }

    // Reads the device chunk by chunk from offset 0 until it returns no more data, writing the
    // image and hashing it as it goes.
    private static int ImageHandle(string devicePath, string outPath)
    {
        try
        {
            // FileShare.ReadWrite lets the device stay open to other handles while it is read; the
            // read only takes what the device returns at each offset.
            using var handle = File.OpenHandle(devicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.None, 0);
            // CreateNew fails with IOException when the file already exists, which surfaces as
            // exit code 5 rather than overwriting an earlier image.
            using var dst = new FileStream(outPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, Chunk);
            // The copy reads on past bad sectors (zero-filled and listed beside the image) when the
            // device tells its size; without it, an error after data has been read is taken as
            // the end of the device, and one on the very first read ends as code 5.
            long length;
            try { length = RandomAccess.GetLength(handle); }
            catch (IOException) { length = 0; }
            var r = RawImager.Copy((at, buffer) => RandomAccess.Read(handle, buffer.Span, at), length, SectorSize, dst, () => false);

            // Flushing to disk before writing the checksum means a successful exit code implies
            // the image is on the disk.
            dst.Flush(flushToDisk: true);

            // Hex digest, two spaces and the file name match the sha256sum line format, so the
            // image can be checked with standard tools.
            File.WriteAllText(outPath + ".sha256", r.Sha256Hex + "  " + Path.GetFileName(outPath) + "\n");
            if (r.Unreadable.Count > 0) File.WriteAllText(UnreadableFile(outPath), RawImager.UnreadableNote(r, SectorSize));
            // A device that yields no bytes, or only unreadable ones, still leaves an image and
            // checksum, but reports code 4.
            return r.BytesWritten > r.UnreadableBytes ? 0 : 4;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 5;
        }
    }

    /// <summary>
    /// Relaunches elevated in PhysicalDrive mode (<c>--image-drive</c>) for the drive with the given
    /// index and waits for the image.
    /// </summary>
    public static Task<Result<string>> ImageDriveAsync(int index, string outPath, long expectedBytes, IProgress<ImagingProgress>? progress, CancellationToken ct)
    {
        return RunImagerAsync($"{DriveSwitch} {index} \"{outPath}\"", outPath, expectedBytes, progress, ct);
    }

    /// <summary>Where the list of unreadable ranges of an image is kept: beside the image.</summary>
    public static string UnreadableFile(string imagePath) => imagePath + ".unreadable.txt";

    /// <summary>A one-line count of the unreadable ranges listed beside the image; null when there are none.</summary>
    public static string? UnreadableSummary(string imagePath)
    {
        try
        {
            var path = UnreadableFile(imagePath);
            if (!File.Exists(path)) return null;
            // RawImager.UnreadableNote writes one "offset<TAB>length" line per range under its heading.
            var n = File.ReadLines(path).Count(l => l.Contains('\t'));
            return n == 0 ? null : Localization.Loc.F("{0:N0} unreadable ranges.", n);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Relaunches elevated in volume mode (<c>--image-volume</c>) for the given drive letter and waits for the image.</summary>
    public static Task<Result<string>> ImageAsync(string letter, string outPath, long expectedBytes, IProgress<double>? progress, CancellationToken ct)
    {
        return RunImagerAsync($"{Switch} {letter} \"{outPath}\"", outPath, expectedBytes, progress is null ? null : new FractionOnly(progress), ct);
    }

    private static async Task<Result<string>> RunImagerAsync(string args, string outPath, long expectedBytes, IProgress<ImagingProgress>? progress, CancellationToken ct)
    {
        // The parent creates the output folder, because the elevated child opens the file with
        // CreateNew and never creates directories.
        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        Process? p;
        try
        {
            // Elevation needs UseShellExecute with the "runas" verb; no output can be redirected
            // in that mode, so the exit code is the only result channel.
            p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // the user declined the elevation prompt
        {
            return Result.Fail<string>("Administrator approval was declined, so the image was not created.");
        }

        if (p is null)
        {
            return Result.Fail<string>("Could not start the imaging step.");
        }
        using (p)
        {
            var started = DateTime.UtcNow;
            while (!p.HasExited)
            {
                // Cancelling throws from this delay and stops the waiting only; the elevated child
                // is not killed and keeps writing the image.
                await Task.Delay(500, ct).ConfigureAwait(true);
                if (expectedBytes > 0 && File.Exists(outPath))
                {
                    // Progress comes from the output file's size and is capped at 1.0; for
                    // example, 3 GiB written of an expected 4 GiB reports 0.75.
                    var written = new FileInfo(outPath).Length;
                    var perSecond = written / Math.Max(0.001, (DateTime.UtcNow - started).TotalSeconds);
                    progress?.Report(new ImagingProgress(Math.Min(1.0, written / (double)expectedBytes), perSecond,
                        perSecond > 0 ? TimeSpan.FromSeconds(Math.Max(0, expectedBytes - written) / perSecond) : null));
                }
            }

            // Exit codes: 0 = success; 2–5 mirror RunElevated/RunElevatedDrive.
            return p.ExitCode switch
            {
                0 => Result.Ok(outPath),
                2 => Result.Fail<string>("The drive to image was not valid."),
                3 => Result.Fail<string>("Only removable drives can be imaged by drive letter."),
                4 => Result.Fail<string>("The drive returned no data."),
                5 => Result.Fail<string>("The drive could not be read (it may have been removed or is in use)."),
                _ => Result.Fail<string>($"Imaging failed (code {p.ExitCode})."),
            };
        }
    }

    /// <summary>Passes on only the fraction, for callers that show a percentage.</summary>
    private sealed class FractionOnly(IProgress<double> inner) : IProgress<ImagingProgress>
    {
        public void Report(ImagingProgress value) => inner.Report(value.Fraction);
    }
}

/// <summary>How far an image has got: 0 to 1, the write speed, and the time left when it can be told.</summary>
public readonly record struct ImagingProgress(double Fraction, double BytesPerSecond, TimeSpan? Left);
