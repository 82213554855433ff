/*
 * Starts the WPF application in one of several modes. A few argument forms run a single elevated
 * helper and exit with its result. A normal start keeps one primary instance through a named
 * mutex, lets --new-window launches claim numbered window slots, shows a splash, configures
 * rolling file logging and builds the dependency-injection host. StartHostAndShowAsync resolves
 * services, wires shared hooks such as the device-busy check and the report trial flag, and keeps
 * the main window off-screen until the splash closes, when BringOnScreen places it. OnExit stops
 * host services before flushing the log and releasing the mutexes, and Restart releases them early
 * for the relaunched process.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.App.ViewModels;
using GalteNia.App.Views;
using GalteNia.Core.Abstractions;
using GalteNia.Devices;
using GalteNia.Data;
using GalteNia.Engine;
using GalteNia.Engine.Reporting;
using GalteNia.Extraction;
using GalteNia.Licensing;
using GalteNia.Transfer;
using Serilog;

using CompanionProbe = GalteNia.Devices.CompanionService;

namespace GalteNia.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The process that creates this mutex is the primary instance; a later process that opens the
    /// existing mutex either becomes a numbered extra window or is turned away.
    /// </summary>
    internal const string InstanceMutexName = @"GalteNiaPro.SingleInstance";
    private IHost? _host;
    private Mutex? _instanceMutex;
    /// <summary>
    /// True only when this process created the instance mutex, because ReleaseMutex throws for a
    /// thread that does not own it; Restart checks this before releasing.
    /// </summary>
    private bool _ownsInstanceMutex;
    /// <summary>
    /// Holds the claimed numbered slot; it stays null for the primary window and for overflow
    /// window 17.
    /// </summary>
    private Mutex? _windowSlot;

    /// <summary>The 1-based number of this window (window 1 is the first).</summary>
    public static int WindowNumber { get; private set; } = 1;

    /// <summary>
    /// Lets a second process live beside the primary instance instead of exiting; OpenNewWindow and
    /// Restart both pass it.
    /// </summary>
    internal const string NewWindowSwitch = "--new-window";

    /// <summary>Windows 2–16 are mutex slots; 17+ are a single shared overflow slot.</summary>
    private void ClaimWindowNumber()
    {
        // Keeps the first slot whose named mutex this process newly created; with windows 2 and 3
        // already open, those names exist, so this window takes 4.
        for (var i = 2; i <= 16; i++)
        {
            // When the name already exists, won is false and the handle does not own the mutex; it
            // is disposed below so the other window keeps sole hold of that slot.
            var slot = new Mutex(true, $@"Local\GalteNiaPro.Window.{i}", out var won);
            if (won)
            {
                _windowSlot = slot;
                WindowNumber = i;
                return;
            }
            slot.Dispose();
        }

        // All fifteen slots are taken, so the window shares number 17 and holds no slot mutex;
        // every overflow window shows the same number.
        WindowNumber = 17;
    }

    /// <summary>
    /// Spawns a second GalteNia window. False when the process path can't be
    /// resolved or the launch is refused.
    /// </summary>
    public static bool OpenNewWindow()
    {
        // Only the listed launch exceptions turn into false; any other exception type propagates
        // to the caller.
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is null)
            {
                return false;
            }

            // The child gets --new-window, so its OnStartup claims a numbered slot instead of
            // showing the already-running message.
            Process.Start(new ProcessStartInfo(exe, NewWindowSwitch)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            });
            Log.Information("New window opened from window {Number}", WindowNumber);
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            Log.Warning(ex, "new window could not be opened");
            return false;
        }
    }

    /// <summary>
    /// Null when no splash is showing or it failed to start; CloseSplash clears it, so a second
    /// close does nothing.
    /// </summary>
    private SplashWindow.Handle? _splash;

    private void CloseSplash(bool now = false, Action? then = null)
    {
        _splash?.Close(now, then);
        _splash = null;
    }

    /// <summary>
    /// Reaches the host through the current Application, so it throws if called before
    /// StartHostAndShowAsync has built the host.
    /// </summary>
    public static IServiceProvider Services =>
        ((App)System.Windows.Application.Current)._host?.Services
        ?? throw new InvalidOperationException("host not started");

    /// <summary>
    /// Restarts the app: releases the instance mutex and the window slot,
    /// launches a new process, then shuts this one down.
    /// </summary>
    public static void Restart()
    {
        var app = (App)System.Windows.Application.Current;
        var exe = Environment.ProcessPath;
        // Without a known executable path nothing is released and the app keeps running.
        if (exe is null)
        {
            return;
        }

        // The owner releases the mutex first; either way the handle is disposed, so this process
        // no longer keeps the name alive for the relaunched one.
        if (app._ownsInstanceMutex)
        {
            app._instanceMutex?.ReleaseMutex();
        }
        app._instanceMutex?.Dispose();
        app._instanceMutex = null;
        // Disposing the slot mutex frees this window's number for the new process.
        app._windowSlot?.Dispose();
        // The new-window switch is passed, so the restarted process comes up as a normal first
        // window when no other window is open, or claims a numbered window otherwise.
        Process.Start(new ProcessStartInfo(exe, NewWindowSwitch) { UseShellExecute = false });
        // Shutdown still raises Exit, so OnExit stops the host and cleans up after the new process
        // has been started.
        app.Shutdown();
    }

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        Localization.LocalizationWalker.Register();

        // Elevated image-drive relauncher: shares NO mutex, starts NO host.
        if (e.Args.Length == 3 && e.Args[0] == "--image-volume")
        {
            // Each helper mode matches the first argument and an exact argument count, runs before
            // any mutex, splash or logger setup, and returns its int result as the process exit
            // code.
            Shutdown(VolumeImager.RunElevated(e.Args[1], e.Args[2]));
            return;
        }

        // Elevated block-device relauncher.
        if (e.Args.Length == 3 && e.Args[0] == "--image-drive")
        {
            Shutdown(VolumeImager.RunElevatedDrive(e.Args[1], e.Args[2]));
            return;
        }

        // Elevated USB-driver repair; exits with its result.
        if (e.Args.Length == 2 && e.Args[0] == "--fix-usb-driver")
        {
            Shutdown(UsbDriverFix.RunElevated(e.Args[1]));
            return;
        }

        // Elevated installer verification; exits with its result.
        if (e.Args.Length == 2 && e.Args[0] == "--verify-install")
        {
            Shutdown(InstallVerifier.Run(e.Args[1]));
            return;
        }

        // Snapshot mode skips the instance check, the splash and maximizing, and later turns off
        // page skeletons.
        var snapshotOnly = e.Args.Contains("--snapshot");

        // Second instances are blocked, except under --snapshot.
        // `--new-window` is the explicit exception: it claims one of
        // windows 2–16 instead of reporting that the app is already running.
        if (!snapshotOnly)
        {
            // Requests initial ownership; createdNew true marks the primary instance, which then
            // owns the mutex until exit or Restart.
            _instanceMutex = new Mutex(true, InstanceMutexName, out var createdNew);
            _ownsInstanceMutex = createdNew;
            // A --new-window launch keeps its non-owning handle to the shared mutex and looks for
            // a free window slot.
            if (!createdNew && e.Args.Contains(NewWindowSwitch))
            {
                ClaimWindowNumber();
            }
            else if (!createdNew)
            {
                // The non-owning handle is closed before the user is told, and the process exits
                // with code 0.
                _instanceMutex.Dispose();
                _instanceMutex = null;
                System.Windows.MessageBox.Show(
                    "GalteNia Pro is already running.",
                    "GalteNia Pro",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                Shutdown(0);
                return;
            }
        }

        if (!snapshotOnly)
        {
            try
            {
                // Anything after a '+' in the informational version is cut off, so 2.4.1+abc123 is
                // shown as v2.4.1; an empty version shows no label.
                var ver = typeof(App).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion ?? "";
                var at = ver.IndexOf('+');
                if (at > 0) { ver = ver.Substring(0, at); }
                // Any failure to create the splash leaves _splash null, which later also means the
                // window is not held off-screen.
                _splash = SplashWindow.Start(
                    "Starting",
                    string.IsNullOrEmpty(ver) ? "" : "v" + ver);
            }
            catch (Exception) { _splash = null; }
        }

        var logDir = Path.Combine(AppSettings.AppDataDirectory, "logs");
        Directory.CreateDirectory(logDir);

        // The rolling sink adds the date to galtenia-.log and keeps at most 31 files; shared: true
        // lets several window processes write the same file.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(formatProvider: CultureInfo.InvariantCulture)
            .WriteTo.File(
                Path.Combine(logDir, "galtenia-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 1024L * 1024 * 1024,   // 1 GB per file
                shared: true,
                formatProvider: CultureInfo.InvariantCulture,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // Private temp folders left by earlier runs.
        var purged = GalteNia.Core.Common.SecureTemp.PurgeStale();
        if (purged > 0)
        {
            Log.Information("removed {Count} stale private temp folder(s)", purged);
        }

        // UI-thread exceptions are handled and shown to the user, exceptions on other threads can
        // only be logged, and unobserved task exceptions are marked observed after logging.
        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Fatal(args.ExceptionObject as Exception, "unhandled exception (terminating: {Terminating})", args.IsTerminating);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "unobserved task exception");
            args.SetObserved();
        };

        try
        {
            await StartHostAndShowAsync(e);
        }
        catch (Exception ex)
        {
            // Any exception from host start or window creation ends here: the splash closes at
            // once, the log is flushed before the blocking message box, and the process exits with
            // code 1.
            Log.Fatal(ex, "startup failed");
            CloseSplash(now: true);
            await Log.CloseAndFlushAsync();
            System.Windows.MessageBox.Show("GalteNia Pro could not start. Please restart the PC and open it again.", "GalteNia Pro",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private async Task StartHostAndShowAsync(System.Windows.StartupEventArgs e)
    {
        // Settings are loaded before the host is built because the devices registration needs
        // their third-party tools folder.
        var appSettings = AppSettings.Load();

        _host = Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices((_, services) =>
            {
                services.AddGalteNiaData();
                services.AddGalteNiaDevices(appSettings.ThirdPartyToolsDir);
                services.AddGalteNiaEngine();
                services.AddGalteNiaExtractors();
                services.AddGalteNiaTransfer();
                services.AddGalteNiaLicensing();

                services.AddSingleton(appSettings);
                services.AddSingleton<ThemeService>();
                services.AddSingleton<LicenseManager>();
                services.AddSingleton<DialogService>();
                services.AddSingleton<UpdateService>();
                services.AddSingleton<AgentPrepService>();
                services.AddSingleton<CompanionProbe>();
                // The AgentPrepService is passed as a factory, so it is resolved only when the
                // wrapper calls it, not when the wrapper is built.
                services.AddSingleton<ICompanionService>(sp => new TrackedCompanionService(
                    sp.GetRequiredService<CompanionProbe>(), () => sp.GetRequiredService<AgentPrepService>()));
                services.AddSingleton<AppState>();
                services.AddSingleton<DeviceStore>();
                services.AddSingleton<HomeViewModel>();
                services.AddSingleton<DevicesViewModel>();
                services.AddSingleton<ScanViewModel>();
                services.AddSingleton<RecoverViewModel>();
                services.AddSingleton<LiveTreeViewModel>();
                services.AddSingleton<ToolsViewModel>();
                services.AddSingleton<ForensicsViewModel>();
                services.AddSingleton<DiagnosticsViewModel>();
                services.AddSingleton<AppDetector>();
                services.AddSingleton<ReportsViewModel>();
                services.AddSingleton<SettingsViewModel>();
                services.AddSingleton<LicenseViewModel>();
                services.AddSingleton<HelpViewModel>();
                services.AddSingleton<SetupGuideViewModel>();
                services.AddSingleton<MainViewModel>();
                services.AddSingleton<MainWindow>();
            })
            .Build();

        await _host.StartAsync();

        var settings = Services.GetRequiredService<AppSettings>();
        // persist: false applies the saved theme without writing settings back.
        Services.GetRequiredService<ThemeService>().Apply(settings.Theme, persist: false);

        var cases = Services.GetRequiredService<ICaseRepository>();
        // The case store is initialised before any view can query it.
        await cases.InitializeAsync();

        try
        {
            // A monitor that fails to start with one of the listed exceptions is logged and
            // startup goes on; other exception types abort startup.
            await Services.GetRequiredService<IDeviceMonitor>().StartAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Log.Warning(ex, "device monitor failed to start; devices can still be refreshed manually");
        }

        // Resolved on the UI thread, like the monitor above.
        _ = Services.GetRequiredService<AgentPrepService>();

        // A scan already running claims its device.
        var scanning = Services.GetRequiredService<ScanViewModel>();
        // During a multi-device scan every device counts as busy, otherwise only the scanned one;
        // scanning device A alone, the check for device B returns false.
        Services.GetRequiredService<DeviceStore>().IsDeviceBusy =
            id => scanning.IsBusy && (scanning.IsMulti || scanning.Device?.DeviceId == id);

        var window = Services.GetRequiredService<MainWindow>();
        LocalizationWalker.Apply(window);
        MainWindow = window;

        // While the splash shows, the window is held off-screen and only
        // brought on screen once the splash has closed.
        var holdOffScreen = !e.Args.Contains("--snapshot") && _splash != null;
        if (holdOffScreen)
        {
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            // At -32000 the window can render its first frame unseen, and ShowActivated false
            // keeps it from taking focus meanwhile.
            window.Left = -32000;
            window.Top = -32000;
            window.ShowActivated = false;
        }

        // Close the splash right behind the main window's first frame.
        window.ContentRendered += (_, _) => CloseSplash(then: () =>
        {
            if (holdOffScreen)
            {
                BringOnScreen(window);
            }
            if (window.IsVisible)
            {
                window.Activate();
            }
        });

        if (e.Args.Contains("--snapshot"))
        {
            // Snapshot mode turns off the page skeletons in the main window.
            GalteNia.App.MainWindow.PageSkeletons = false;
        }

        // Reports are marked as trial unless the app is licensed.
        var licensing = Services.GetRequiredService<LicenseManager>();
        // Evaluated at each export, so a licence activated later stops the trial marking without a
        // restart.
        HtmlReportExporter.IsTrial = () => licensing.State != LicenseState.Licensed;

        // The report header logo comes from the app's own PNG asset.
        try
        {
            // The PNG is embedded as a base64 data URI so HTML reports carry their own logo; a
            // missing resource leaves the logo unset and I/O errors are ignored.
            if (System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/GalteNia.App;component/Assets/report-logo.png"))?.Stream is { } logoStream)
            {
                using (logoStream)
                using (var ms = new MemoryStream())
                {
                    logoStream.CopyTo(ms);
                    HtmlReportExporter.LogoDataUri =
                        "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
        }
        catch (IOException) { }
        // A held window is sized later by BringOnScreen, and snapshot mode keeps the window's own
        // size.
        if (!e.Args.Contains("--snapshot") && !holdOffScreen)
        {
            window.WindowState = System.Windows.WindowState.Maximized;
        }

        // Showing the window leads to its first ContentRendered, which closes the splash and
        // brings a held window on screen.
        window.Show();

        var vm = Services.GetRequiredService<MainViewModel>();
        await vm.ShowOnboardingIfNeededAsync();

        // First-run tour, shown once.
        var tourSettings = Services.GetRequiredService<AppSettings>();
        // Closing the tour by any path saves TourDone, which suppresses it on later starts.
        window.Tour.Closed += () =>
        {
            tourSettings.TourDone = true;
            tourSettings.Save();
        };
        // Started only after onboarding has finished.
        if (!tourSettings.TourDone)
        {
            window.StartTour();
        }

        // Not awaited, so startup finishes without waiting for the update check.
        _ = Services.GetRequiredService<UpdateService>().CheckOnStartAsync();
    }

    /// <summary>
    /// Brings the window onto its screen's working area: extra windows are restored,
    /// sized to fit and cascaded down-right by number; the first window is maximized.
    /// </summary>
    private static void BringOnScreen(System.Windows.Window window)
    {
        // SystemParameters.WorkArea is the primary display's area minus the taskbar.
        var area = System.Windows.SystemParameters.WorkArea;

        if (WindowNumber > 1)
        {
            window.Title += $" (Window {WindowNumber})";

            // Restore before positioning so the requested width/height survive, and cascade by number.
            window.WindowState = System.Windows.WindowState.Normal;
            // Extra windows are capped at 86% of the work area in each dimension.
            window.Width = Math.Min(window.Width, area.Width * 0.86);
            window.Height = Math.Min(window.Height, area.Height * 0.86);

            // Each extra window moves 36 units further right and down, clamped to stay inside the
            // area; window 16 with a 1400-wide window on a 1920-wide area gets min(540, 520) =
            // 520.
            var cascade = 36 * (WindowNumber - 1);
            window.Left = area.Left + Math.Min(cascade, Math.Max(0, area.Width - window.Width));
            window.Top = area.Top + Math.Min(cascade, Math.Max(0, area.Height - window.Height));
        }
        else
        {
            window.WindowState = System.Windows.WindowState.Maximized;
            // A window wider than the area is placed at its left edge, because Math.Max keeps the
            // offset at zero or more.
            window.Left = area.Left + Math.Max(0, (area.Width - window.Width) / 2);
            window.Top = area.Top + Math.Max(0, (area.Height - window.Height) / 2);
        }
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "unhandled UI exception");
        // Marking the exception handled keeps the dispatcher running instead of ending the
        // process.
        e.Handled = true;
        // Before the host exists there is no DialogService, so the error is only logged.
        if (_host == null)
        {
            return;
        }

        _ = Services.GetRequiredService<DialogService>().AlertAsync(
            "Something went wrong",
            e.Exception.Message + "\n\nThe error was written to the log. Your scan data has not been modified.",
            true);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Runs only when the host was built, so the helper modes and the already-running exit skip
        // service clean-up.
        if (_host != null)
        {
            try
            {
                Services.GetRequiredService<AgentPrepService>().CleanupOnExit(TimeSpan.FromSeconds(8));
            }
            catch (InvalidOperationException ex)
            {
                Log.Warning(ex, "agent clean-up");
            }

            try
            {
                // The async stop runs on a pool thread and is waited on, so its continuations do
                // not need the UI thread blocked here.
                Task.Run(() => Services.GetRequiredService<IDeviceMonitor>().StopAsync()).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                Log.Warning(ex, "device monitor stop");
            }

            Task.Run(() => _host.StopAsync()).GetAwaiter().GetResult();
            _host.Dispose();
        }

        // Temp data is removed and the log flushed after the host has stopped, so messages from
        // service shutdown are still written.
        Core.Common.SecureTemp.DeleteSession();
        Log.CloseAndFlush();
        // Mutex handles are closed last, freeing the instance name and the window slot for later
        // launches.
        _instanceMutex?.Dispose();
        _windowSlot?.Dispose();

        base.OnExit(e);
    }
}
