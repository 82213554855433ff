using System.Diagnostics;
using System.Security.Cryptography;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.Reporting;

/// <summary>
/// PDF report builder that renders the HTML report and has headless Microsoft Edge print it as a PDF.
/// No browser automation library and no external package: Edge ships on every Windows 10/11 PC and is driven
/// with a command line alone.
///
/// <para>Pagination is Edge's native PDF printer: the report's own print CSS does the layout.</para>
///
/// <para>Edge runs headless as `msedge --headless --no-pdf-header-footer
/// --print-to-pdf=&lt;output&gt; &lt;html&gt;` and writes the PDF to a partial file beside the final one, which
/// is then moved into place.</para>
/// </summary>
public sealed class PdfReportExporter(
    HtmlReportExporter html,
    string? browserPath = null,
    TimeSpan? timeout = null,
    TimeSpan? startupGrace = null) : IReportExporter
{
    private readonly HtmlReportExporter _html = html;
    private readonly string? _browserPath = browserPath;
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromMinutes(10);

    // Edge normally creates its profile lock almost immediately, so a lock that has not appeared this long after
    // launch is not coming: there is nothing for the watcher to wait for. Without this grace the watcher would
    // spin against an absent lock until the whole browser timeout ran out.
    private readonly TimeSpan _startupGrace = startupGrace ?? TimeSpan.FromSeconds(10);

    public string Format => "PDF";

    /// <summary>The installed Microsoft Edge executable, or null when none was found.</summary>
    public static string? FindEdge()
    {
        // The first existing msedge.exe in this order wins.
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.LocalApplicationData })
        {
            var root = Environment.GetFolderPath(folder);
            // GetFolderPath returns an empty string for a folder that does not exist on this
            // system.
            if (root.Length == 0) continue;
            var path = Path.Combine([root, "Microsoft", "Edge", "Application", "msedge.exe"]);
            if (File.Exists(path)) return path;
        }

        return null;
    }

    public Task<Result<string>> ExportAsync(RecoveryResult result, string outputPath, CancellationToken ct = default)
        => ExportAsync(result, outputPath, false, ct);

    public async Task<Result<string>> ExportAsync(
        RecoveryResult result,
        string outputPath,
        bool summaryOnly,
        CancellationToken ct = default)
    {
        var pdf = Path.GetFullPath(outputPath);
        // This render file sits beside the PDF, and the finally block deletes it whether the
        // export succeeds or fails.
        var renderHtml = pdf + ".render.html";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pdf)!);
            var rendered = await _html.ExportAsync(result, renderHtml, summaryOnly, ct).ConfigureAwait(false);
            if (rendered.IsFailure) return Result.Fail<string>($"PDF export: HTML render failed: {rendered.Error}");
            return await PrintFileAsync(renderHtml, pdf, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Fail<string>($"PDF export failed: {ex.Message}");
        }
        finally { TryDeleteFile(renderHtml); }
    }

    public async Task<Result<string>> PrintFileAsync(string htmlPath, string outputPath, CancellationToken ct = default)
    {
        var browser = _browserPath ?? FindEdge();
        // A path supplied to the constructor is still checked, so a stale setting fails with the
        // same message.
        if (browser is null || !File.Exists(browser))
        {
            return Result.Fail<string>("PDF export needs Microsoft Edge, which was not found on this PC. Export the HTML report and print it to PDF instead.");
        }
        var pdf = Path.GetFullPath(outputPath);
        var partial = pdf + ".partial.pdf";
        // The browser gets its own disposable profile: without one it would write into the user's real Edge
        // profile and collide with an Edge window they have open. Created per print.
        var profile = SecureTemp.NewFilePath("edge-", "");

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pdf)!);

            var startInfo = new ProcessStartInfo(browser)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // ArgumentList quotes each argument separately, so paths containing spaces reach Edge
            // intact.
            foreach (var argument in new[]
            {
                "--headless", "--disable-gpu", "--no-first-run", "--no-default-browser-check",
                "--disable-extensions", "--disable-sync",
                // No background traffic at all.
                "--disable-background-networking", "--disable-component-update",
                $"--user-data-dir={profile}", "--no-pdf-header-footer", $"--print-to-pdf={partial}",
                new Uri(Path.GetFullPath(htmlPath)).AbsoluteUri,
            }) startInfo.ArgumentList.Add(argument);

            using var process = Process.Start(startInfo);
            if (process is null) return Result.Fail<string>("PDF export: Edge could not be started.");

            // Drain the pipes as the print runs so a chatty Edge cannot fill its pipe buffer and stall.
            var stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);

            using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
            watchdog.CancelAfter(_timeout);
            try
            {
                // Wait for the process to exit, then for Edge to release the lock it holds in its profile while
                // it is still writing.
                await process.WaitForExitAsync(watchdog.Token).ConfigureAwait(false);
                // The launched process can exit while a browser it spawned is still writing, so
                // its exit alone does not mean the PDF is complete.
                await WaitForBrowserAsync(profile, partial, watchdog.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Headless Edge can outlive its parent: kill the process tree, then any browser still using the
                // print's profile.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                KillBrowsersUsing(profile);
                // The watchdog is linked to ct, so either one can end the wait. Only the caller's
                // token tells a user cancel apart from the timeout.
                var cause = ct.IsCancellationRequested ? "PDF export cancelled." : $"PDF export: Edge did not finish within {_timeout.TotalMinutes:0} minute(s).";
                return Result.Fail<string>(cause);
            }
            await stdout.ConfigureAwait(false);
            var stderrText = await stderr.ConfigureAwait(false);

            // Checks the "%PDF-" header rather than only existence, so an empty or truncated
            // partial file counts as no PDF.
            if (!IsPdf(partial))
            {
                return Result.Fail<string>($"PDF export: Edge did not produce a PDF. A Group Policy may disable headless Edge on this PC.{Tail(stderrText)}");
            }

            // The final path is replaced only after a valid PDF exists. A failed print leaves any
            // earlier file at that path untouched.
            File.Move(partial, pdf, overwrite: true);
            return Result.Ok(pdf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return Result.Fail<string>($"PDF export failed: {ex.Message}");
        }
        finally
        {
            // After a successful move the partial file no longer exists. File.Delete does not
            // throw for a missing file, so this is harmless.
            TryDeleteFile(partial);
            await TryDeleteDirAsync(profile).ConfigureAwait(false);
        }
    }

    /// <summary>Waits until Edge has written the PDF and released its profile.</summary>
    private async Task WaitForBrowserAsync(string profile, string pdf, CancellationToken ct)
    {
        var lockFile = Path.Combine(profile, "lockfile");
        var sinceLaunch = Stopwatch.StartNew();
        var sawLock = false;
        while (true)
        {
            if (File.Exists(lockFile)) sawLock = true;
            else if (sawLock || IsPdf(pdf) || sinceLaunch.Elapsed > _startupGrace) break;
            // A cancelled delay throws OperationCanceledException into the caller's catch, which
            // kills the browser. A timeout and a user cancel therefore take the same path.
            await Task.Delay(150, ct).ConfigureAwait(false);
        }
    }

    /// <summary>The kill fallback for a browser left writing into this print's profile.</summary>
    private static void KillBrowsersUsing(string profile)
    {
        // WMI rather than Process.GetProcessesByName: Process does not expose command lines, and the command line
        // is what ties a browser to this print's profile.
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe'");
            foreach (var o in searcher.Get().Cast<System.Management.ManagementObject>())
            {
                using var entry = o;
                // Windows paths are case-insensitive, hence the case-insensitive match. A null
                // CommandLine, such as one that cannot be read, skips that entry.
                if (entry["CommandLine"] is not string commandLine || !commandLine.Contains(profile, StringComparison.OrdinalIgnoreCase)) continue;
                // A process that exited between the query and the kill throws here. That is
                // ignored, because it is already gone.
                try { Process.GetProcessById(Convert.ToInt32(entry["ProcessId"])).Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or PlatformNotSupportedException or UnauthorizedAccessException) { }
    }

    private static bool IsPdf(string path)
    {
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        Span<byte> magic = stackalloc byte[5];
        return stream.Read(magic) == 5 && magic.SequenceEqual("%PDF-"u8);
    }

    private static string Tail(string s)
    {
        s = s.Trim();
        // Keeps only the end of Edge's output. For example, 1000 characters become "…" plus the
        // last 300.
        return s.Length == 0 ? "" : $" Edge said: {(s.Length > 300 ? "…" + s[^300..] : s)}";
    }

    // A leftover companion file is a tolerated nuisance: a locked file is ignored rather than failing the export.
    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // After Edge exits its process host can still hold the profile for a moment, so the delete is retried a few
    // times; one stuck browser must not hang the export.
    private static async Task TryDeleteDirAsync(string dir)
    {
        // At most 5 tries with 200 ms between failures, which bounds the wait at about one second.
        // A directory that is already gone skips the loop.
        for (var attempt = 0; attempt < 5 && Directory.Exists(dir); attempt++)
        {
            try
            {
                Directory.Delete(dir, recursive: true);
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(200).ConfigureAwait(false); // Edge may still hold the profile; retry briefly.
            }
        }
    }
}
