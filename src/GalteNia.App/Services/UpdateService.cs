using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.Core.Common;
using GalteNia.Licensing;
using Serilog;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace GalteNia.App.Services;

/// <summary>
/// Checks for a newer signed release and, with the user's permission, downloads
/// it and hands it to the installer.
/// </summary>
/// <remarks>
/// <para><b>Nothing happens uninvited.</b> The offer appears first; choosing
/// Update is the only thing that downloads, and installing takes one more tap.
/// Users can postpone, or switch automatic checks off.</para>
///
/// <para><b>The installer is handed off after this process exits.</b> The setup
/// replaces the files this program is running from, so a detached PowerShell
/// helper waits for this process to exit, runs the installer with
/// <c>/SILENT</c> and then starts the app again.</para>
///
/// <para><b>No network, no problem.</b> A failed check is reported and the rest of
/// the app is untouched; the installed version keeps working.</para>
/// </remarks>
public sealed partial class UpdateService : ObservableObject
{
    /// <summary>The running build.</summary>
    public static Version CurrentVersion { get; } = UpdateClient.ProductVersion(
        typeof(UpdateService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
        typeof(UpdateService).Assembly.GetName().Version);

    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan WaitStep = TimeSpan.FromSeconds(5);

    private readonly AppSettings _settings;
    private readonly DialogService _dialogs;
    private readonly GalteNia.App.ViewModels.ScanViewModel _scan;
    private readonly GalteNia.App.ViewModels.RecoverViewModel _recover;
    private readonly GalteNia.App.ViewModels.LiveTreeViewModel _tree;
    private readonly GalteNia.App.ViewModels.ToolsViewModel _tools;
    private readonly UpdateClient _client;
    private Version? _offeredVersion;
    private Version? _shownVersion;  // the offer the user was shown; silent checks show it once only

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand))]
    private bool _isChecking;

    [ObservableProperty] private string? _statusText;
    [ObservableProperty] private bool _statusFailed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToastVisible), nameof(ToastOffer), nameof(ToastDownloading),
        nameof(ToastReady), nameof(ToastProblem))]
    private UpdateToastState _toastState = UpdateToastState.Hidden;

    [ObservableProperty] private string? _toastText;
    [ObservableProperty] private double _toastProgress;

    private UpdateOffer? _pending;
    private string? _setupPath;
    private CancellationTokenSource? _downloadCts;

    public UpdateService(AppSettings settings, DialogService dialogs,
        GalteNia.App.ViewModels.ScanViewModel scan,
        GalteNia.App.ViewModels.RecoverViewModel recover,
        GalteNia.App.ViewModels.LiveTreeViewModel tree,
        GalteNia.App.ViewModels.ToolsViewModel tools)
    {
        _settings = settings;
        _dialogs = dialogs;
        _scan = scan;
        _recover = recover;
        _tree = tree;
        _tools = tools;
        // Requests through this client are abandoned after 60 seconds.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // The agent carries three version parts, for example GalteNiaPro/2.4.1.
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"GalteNiaPro/{CurrentVersion.ToString(3)}");
        _client = new UpdateClient(http);
    }

    /// <summary>Downloaded setups land here. Whatever is left over from an earlier
    /// session is removed at startup — see <see cref="CleanUpdatesFolder"/>.</summary>
    public static string UpdatesFolder => Path.Combine(AppSettings.AppDataDirectory, "updates");

    /// <summary>The startup check — unobtrusive, asks nothing it cannot offer, and
    /// re-checks every few hours so a laptop left open still hears about updates.
    /// Every check inside is guarded: it runs detached and a failed check never throws.</summary>
    public async Task CheckOnStartAsync()
    {
        // Leftover setups from an earlier session are removed once, before the first check.
        CleanUpdatesFolder();

        try { await Task.Delay(StartupDelay); } catch (TaskCanceledException) { return; }

        while (true)
        {
            // The setting is read on every round, so switching checks off or on takes effect at
            // the next round without a restart.
            if (_settings.CheckForUpdatesOnStart)
            {
                // A throwing check is logged and the loop goes on to the next interval.
                try { await RunCheckAsync(quiet: true); }
                catch (Exception ex) { Log.Warning(ex, "update check"); }
            }
            // The next check comes six hours after this one finished, not on a fixed clock.
            try { await Task.Delay(RecheckInterval); } catch (TaskCanceledException) { return; }
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private Task CheckAsync() => RunCheckAsync(quiet: false);

    private bool CanCheck => !IsChecking;

    private async Task RunCheckAsync(bool quiet)
    {
        // Both the periodic loop and the About command come here. A second call while one is
        // running returns at once.
        if (IsChecking) return;
        IsChecking = true;
        StatusFailed = false;
        StatusText = Loc.T("Checking for updates…");
        try
        {
            var result = await _client.CheckAsync(CurrentVersion);
            if (result.IsFailure)
            {
                Log.Information("update check: {Error}", result.Error);
                StatusFailed = true;
                StatusText = Describe(result.Error);
                return;
            }
            var offer = result.Value;
            if (offer is null)
            {
                StatusText = Loc.F("GalteNia Pro {0} is the latest version.", CurrentVersion.ToString(3));
                return;
            }
            StatusText = Loc.F("Version {0} is available.", offer.Version.ToString(3));
            // A silent re-check offers a version once. Re-checking while that same
            // version is still on offer — or downloading — changes nothing.
            if (quiet && _offeredVersion is { } offered && offer.Version <= offered) return;
            // A download in progress keeps the card; the offer is made again by a later check.
            if (ToastState == UpdateToastState.Downloading) return;
            // A manual check may re-offer a version the user postponed.
            if (!quiet) _shownVersion = null;
            _offeredVersion = offer.Version;
            await OfferAsync(offer, quiet);
        }
        finally { IsChecking = false; }
    }

    /// <summary>The one place the result is presented: the update card. A newer
    /// offer re-opens the card once.</summary>
    public bool ToastVisible => ToastState != UpdateToastState.Hidden;
    public bool ToastOffer => ToastState == UpdateToastState.Offer;
    public bool ToastDownloading => ToastState == UpdateToastState.Downloading;
    public bool ToastReady => ToastState == UpdateToastState.Ready;
    public bool ToastProblem => ToastState == UpdateToastState.Problem;

    private Task OfferAsync(UpdateOffer offer, bool quiet)
    {
        // An offer no newer than the one already on the card leaves the open card alone. A hidden
        // card, or a newer version, is shown again.
        if (_shownVersion is { } shown && offer.Version <= shown && ToastState != UpdateToastState.Hidden)
            return Task.CompletedTask;
        _shownVersion = offer.Version;
        _pending = offer;
        // The new offer clears any earlier download, so Install cannot run a setup for a different
        // version.
        _setupPath = null;
        ToastProgress = 0;
        ToastText = Loc.F("Version {0} is available.", offer.Version.ToString(3));
        ToastState = UpdateToastState.Offer;
        Log.Information("update {Version} offered ({How})", offer.Version, quiet ? "automatic" : "asked");
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ToastUpdateAsync()
    {
        var offer = _pending;
        // A second tap during a download is ignored.
        if (offer is null || ToastState == UpdateToastState.Downloading) return;
        // A running scan or save is not interrupted; the user is asked to finish it first.
        if (BusyReason() is not null)
        {
            ToastText = Loc.T("Finish the scan or saving first.");
            return;
        }
        Log.Information("update {Version} accepted", offer.Version);
        ToastState = UpdateToastState.Downloading;
        ToastProgress = 0;
        ToastText = Loc.F("{0} of {1}", FormatBytes(0), FormatBytes(offer.SizeBytes));
        var progress = new Progress<long>(b =>
        {
            // Progress is a percentage capped at 100. For example, 30 MB of 120 MB gives 25. An
            // unknown size of 0 shows 0 instead of dividing by zero.
            ToastProgress = offer.SizeBytes > 0
                ? Math.Min(100.0, b * 100.0 / offer.SizeBytes) : 0;
            ToastText = Loc.F("{0} of {1}", FormatBytes(b), FormatBytes(offer.SizeBytes));
        });
        // Kept in a field so closing the card can cancel the download.
        _downloadCts = new CancellationTokenSource();
        Result<string> downloaded;
        try
        {
            downloaded = await _client.DownloadAsync(offer, UpdatesFolder, progress, _downloadCts.Token);
        }
        catch (OperationCanceledException)
        {
            StatusText = Loc.T("The update download was cancelled.");
            // After the card was closed, the cancellation leaves it hidden. It returns to Offer
            // only if it was still showing the download.
            if (ToastState == UpdateToastState.Downloading)
            {
                ToastText = Loc.F("Version {0} is available.", offer.Version.ToString(3));
                ToastState = UpdateToastState.Offer;
            }
            return;
        }
        finally { _downloadCts?.Dispose(); _downloadCts = null; }
        if (downloaded.IsFailure)
        {
            Log.Warning("update download: {Error}", downloaded.Error);
            StatusFailed = true;
            StatusText = Describe(downloaded.Error);
            ToastText = Loc.T("Download failed. Try again later.");
            ToastState = UpdateToastState.Problem;
            return;
        }
        Log.Information("update {Version} downloaded and verified: {Path}", offer.Version, downloaded.Value);
        // The install step runs this verified file and nothing else.
        _setupPath = downloaded.Value;
        // Only a real installation can be updated this way: Setup replaces the
        // installed app. A portable copy keeps the verified file and says where it
        // is, so the download is never wasted and never mistaken for a failure.
        if (!IsInstalledCopy)
        {
            StatusText = Loc.T("The update was downloaded and checked. This copy of the app was not installed by Setup, so run the setup yourself.");
            Shell.RevealFile(_setupPath);
            // A portable copy has no install step, so the card goes away once the file is
            // revealed.
            ToastState = UpdateToastState.Hidden;
            return;
        }
        ToastText = Loc.T("Ready to install.");
        ToastState = UpdateToastState.Ready;
    }

    [RelayCommand]
    private async Task ToastInstallAsync()
    {
        var setup = _setupPath;
        if (setup is null) return;
        // Checked again because a scan or save may have started while the setup was downloading or
        // waiting.
        if (BusyReason() is not null)
        {
            ToastText = Loc.T("Finish the scan or saving first.");
            return;
        }
        if (!StartInstaller(setup))
        {
            await _dialogs.AlertAsync(Loc.Label("Update Not Installed"),
                Loc.T("The setup could not be started. It is saved in the folder that opens now; run it after closing the app."), true);
            Shell.RevealFile(setup);
            return;
        }
        // The helper waits for this process to exit before it installs, so
        // closing now is what lets the setup start after the app is gone.
        System.Windows.Application.Current.Shutdown();
    }

    [RelayCommand]
    private void ToastClose()
    {
        ToastState = UpdateToastState.Hidden;
        // Closing the card also stops a download in progress, which is how the user postpones.
        try { _downloadCts?.Cancel(); } catch (ObjectDisposedException) { }
        if (_pending is not null) Log.Information("update {Version} postponed", _pending.Version);
    }

    /// <summary>A running scan or a save in flight (recovery, tree or Tools) cannot be
    /// interrupted, so updating is refused while either is busy and the user is
    /// asked to finish first.</summary>
    private string? BusyReason()
    {
        if (_scan.IsBusy)
            return Loc.T("A scan is running or paused. Finish or stop it first, then check for updates again from About.");
        // Saving is busy in any of three places: the recovery step, the tree, or Tools.
        if (_recover.Step == GalteNia.App.ViewModels.RecoverStep.Recovering
            || _tree.IsSaving || _tools.IsBusy)
            return Loc.T("Files are being saved. Wait until saving has finished, then check for updates again from About.");
        return null;
    }

    /// <summary>An installation made by Setup has its uninstaller beside the app.</summary>
    private static bool IsInstalledCopy =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"));

    /// <summary>True when the app runs from a Program Files folder, i.e. it was
    /// installed for all users.</summary>
    private static bool InProgramFiles
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            // A trailing backslash is required after the folder, so a folder such as "C:\Program
            // FilesX" does not count as Program Files. An undefined special folder comes back
            // empty and is skipped.
            return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath)
                .Any(pf => pf.Length > 0
                    && dir.StartsWith(pf.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The setup's uninstall entry; its <c>InstallLocation</c> tells the
    /// helper where the updated app now lives.</summary>
    private const string InstalledKey =
        @"HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{2D65F1FF-8A28-4B32-89BB-6B28693E8BD7}_is1";

    // ---- the hand-off -------------------------------------------------------

    // The helper waits for this process to exit, runs the setup silently for the
    // same scope the app was installed for, and relaunches the app from wherever
    // the setup installed it — falling back to the copy that was running.
    private static bool StartInstaller(string setup)
    {
        // Wraps a path as a PowerShell single-quoted literal, where a quote is escaped by doubling
        // it, so a name like it's.exe becomes 'it''s.exe' and nothing inside is expanded.
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        var appExe = Environment.ProcessPath;
        if (appExe is null) return false;
        // The scope follows where the running copy lives, so the setup updates the same
        // installation rather than adding a second one.
        var scope = InProgramFiles ? "/ALLUSERS" : "/CURRENTUSER";
        // With ErrorActionPreference set to Stop, failures throw into the surrounding catch
        // blocks, so each step fails on its own and the app is still relaunched. Wait-Process
        // gives up after 120 seconds, and its error when the process is already gone is ignored.
        // The relaunch starts only after the setup's -Wait returns.
        var script =
            "$ErrorActionPreference = 'Stop'\r\n" +
            $"try {{ Wait-Process -Id {Environment.ProcessId} -Timeout 120 }} catch {{ }}\r\n" +
            "try {\r\n" +
            $"    Start-Process -FilePath {Q(setup)} -ArgumentList '/SILENT','/SUPPRESSMSGBOXES','/NORESTART','{scope}' -Wait -PassThru\r\n" +
            "} catch { }\r\n" +
            $"$exe = {Q(appExe)}\r\n" +
            "try {\r\n" +
            $"    $new = Join-Path (Get-ItemProperty -LiteralPath {Q(InstalledKey)}).InstallLocation {Q(Path.GetFileName(appExe))}\r\n" +
            "    if (Test-Path -LiteralPath $new) { $exe = $new }\r\n" +
            "} catch { }\r\n" +
            "if (Test-Path -LiteralPath $exe) { Start-Process -FilePath $exe }";
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces. The script therefore reaches PowerShell without any command-line quoting
            // of its paths.
            foreach (var arg in new[]
                     {
                         "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
                         "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                     })
                psi.ArgumentList.Add(arg);
            // Disposing releases only this process's handle. The helper keeps running after the
            // app exits.
            using var helper = Process.Start(psi);
            Log.Information("update: installer handed to helper ({Scope}) {Setup}", scope, setup);
            // True means only that the helper started. Whether the setup later succeeds is not
            // known here.
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            Log.Warning(ex, "update: could not start the installer helper");
            return false;
        }
    }

    /// <summary>Removes every file left in <see cref="UpdatesFolder"/>; files still
    /// in use are skipped.</summary>
    private static void CleanUpdatesFolder()
    {
        try
        {
            if (!Directory.Exists(UpdatesFolder)) return;
            // Only files directly in the folder are removed. A file that is locked or denied is
            // skipped, so the rest are still deleted.
            foreach (var file in Directory.EnumerateFiles(UpdatesFolder))
            {
                try { File.Delete(file); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "update folder cleanup");
        }
    }

    private static string Describe(string error)
    {
        // Errors are classed by their prefix. Any other text gets the generic message.
        if (error.StartsWith("offline:", StringComparison.Ordinal))
            return Loc.T("Could not reach the update service. Check the internet connection and try again later.");
        if (error.StartsWith("untrusted:", StringComparison.Ordinal))
            return Loc.T("The update information or download did not pass the security check, so nothing was installed. Please try again later or contact support.");
        return Loc.T("The update service is not available right now. Please try again later.");
    }

    private static string FormatBytes(long b)
    {
        // Units are binary, 1 KB being 1024 bytes. For example, 1,572,864 bytes shows as "1.5 MB",
        // KB values have no decimals, and 1023 shows as "1,023 bytes".
        if (b >= 1024L * 1024 * 1024) return Loc.F("{0:N1} GB", b / (1024.0 * 1024 * 1024));
        if (b >= 1024L * 1024) return Loc.F("{0:N1} MB", b / (1024.0 * 1024));
        if (b >= 1024L) return Loc.F("{0:N0} KB", b / 1024.0);
        return Loc.F("{0:N0} bytes", b);
    }
}
