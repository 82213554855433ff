/*
 * Runs the Tools section's phone operations: deploying, watching, collecting and removing the
 * MRP-Agent, device backups, photo and video transfer between phones, and app cloning. The
 * selected Device follows AppState and the DeviceStore, and Device, Source, Destination and IsBusy
 * drive which commands can execute. Every long operation goes through RunAsync, which sets IsBusy,
 * makes a fresh cancellation source and logs cancellation or known failures. All operations except
 * agent removal first call EnsureCaseAsync, which creates a case when none is current. The agent
 * progress strip is worked out from CompanionInstalled, AgentExported and LastBundlePath, and
 * those three properties re-raise it whenever they change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Abstractions;
using Serilog;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Ios;

namespace GalteNia.App.ViewModels;

/// <summary>The Tools section: turnkey operations over an attached phone.</summary>
public sealed partial class ToolsViewModel : ObservableObject
{
    /// <summary>Set once the phone's export has finished.</summary>
    [ObservableProperty] private bool _agentExported;

    /// <summary>Optional service that prepares the MRP-Agent on the connected phone.</summary>
    public AgentPrepService? AgentPrep { get; }

    /// <summary>
    /// Counters for the photo and video copy. RunPhoneTransferAsync resets them before it starts,
    /// progress reports update them while it runs, and the final result overwrites them.
    /// </summary>
    [ObservableProperty] private int _transferItems;
    [ObservableProperty] private long _transferBytes;
    [ObservableProperty] private string? _transferCurrent;
    [ObservableProperty] private bool _transferFinished;

    /// <summary>Runs the agent preparation again for the current device.</summary>
    [RelayCommand]
    private async Task RetryAgentPrepAsync()
    {
        // Does nothing when no preparation service was supplied or no device is selected.
        if (AgentPrep is null || Device is null) return;
        await AgentPrep.EnsureAsync(Device.DeviceId);
    }

    /// <summary>Swaps the source and the target.</summary>
    [RelayCommand]
    private void SwapDevices() => (Source, Destination) = (Destination, Source);

    /// <summary>Files the last copy skipped.</summary>
    [ObservableProperty] private int _transferSkipped;

    /// <summary>The four categories the MRP-Agent exports, each with its state on the phone.</summary>
    public IReadOnlyList<AgentTile> AgentTiles { get; } =
    [
        new() { Key = "contacts", Title = Loc.Label("Contacts"), Status = Loc.Label("Asked On Phone") },
        new() { Key = "calls", Title = Loc.Label("Call History"), Status = Loc.Label("Asked On Phone") },
        new() { Key = "sms", Title = Loc.Label("SMS And MMS"), Status = Loc.Label("Asked On Phone") },
        new() { Key = "calendar", Title = Loc.Label("Calendar"), Status = Loc.Label("Asked On Phone") }
    ];

    /// <summary>
    /// Three folder entries, each with a key, a localized title and a localized description.
    /// </summary>
    public IReadOnlyList<TransferFolder> TransferFolders { get; } =
    [
        new("camera", Loc.Label("Camera"), Loc.Label("Camera photos and videos")),
        new("pictures", Loc.Label("Pictures"), Loc.Label("Saved pictures")),
        new("movies", Loc.Label("Movies"), Loc.Label("Saved videos"))
    ];

    /// <summary>
    /// Null when no transfer service was injected; RunPhoneTransferAsync then returns without doing
    /// anything.
    /// </summary>
    private readonly ITransferService? _transfer;
    private readonly ICompanionService _companion;
    private readonly IAppCloneService _clone;
    private readonly ICaseRepository _cases;
    private readonly AdbClient _adb;
    private readonly AppleDeviceClient _apple;
    private readonly AppState _state;
    private readonly AppSettings _settings;
    private readonly DialogService _dialogs;
    /// <summary>
    /// Replaced by each RunAsync call, so Cancel only reaches the most recently started operation.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// The two trailing parameters are optional, so this view model can be built without the
    /// transfer and agent-preparation services.
    /// </summary>
    public ToolsViewModel(ICompanionService companion, IAppCloneService clone, ICaseRepository cases,
        AdbClient adb, AppleDeviceClient apple, AppState state, AppSettings settings, DialogService dialogs,
        DeviceStore store, LiveTreeViewModel liveTree,
        GalteNia.Core.Abstractions.ITransferService? transfer = null,
        AgentPrepService? agentPrep = null)
    {
        // Stores the services and views first, because SyncDevice at the end reads Store and
        // _state.
        AgentPrep = agentPrep;
        _transfer = transfer;
        _companion = companion;
        _clone = clone;
        _cases = cases;
        _adb = adb;
        _apple = apple;
        _state = state;
        _settings = settings;
        _dialogs = dialogs;
        Store = store;
        LiveTree = liveTree;
        // The APK path starts from the settings' effective value; BrowseApk later replaces it and
        // saves it.
        _apkPath = settings.EffectiveCompanionApk;

        // A tool request raised anywhere in the app switches this view model to that tool.
        state.ToolRequested += (_, t) => Open(t);
        state.PropertyChanged += (_, e) =>
        {
            // Only a change of the selected device triggers a resync; other AppState property
            // changes are ignored.
            if (e.PropertyName == nameof(AppState.SelectedDevice)) SyncDevice();
        };
        // AndroidDevices is computed on each read, so a store change must raise it explicitly for
        // the pickers to refresh.
        store.Changed += (_, _) => { SyncDevice(); OnPropertyChanged(nameof(AndroidDevices)); };
        // Picks an initial device so the commands' CanExecute is correct from the start.
        SyncDevice();
    }

    public DeviceStore Store { get; }
    public LiveTreeViewModel LiveTree { get; }

    /// <summary>Android devices with the file protocol, for source/destination pickers.</summary>
    public IReadOnlyList<DeviceItem> AndroidDevices =>
        Store.Devices.Where(d => d.IsAndroid && d.IsReady && d.Model.MtpShellPath is null).ToList();

    /// <summary>
    /// Empty when no device is selected; otherwise the path is
    /// OutputDirectory/SafeName(DeviceId)/backups.
    /// </summary>
    public string BackupFolder => Device is null
        ? ""
        : Path.Combine(_settings.OutputDirectory, ScanViewModel.SafeName(Device.DeviceId), "backups");

    private void SyncDevice()
    {
        // Falls back to the first ready device when the selected one is missing from the store or
        // nothing is selected. It can still end up null when no device is ready.
        Device = Store.Find(_state.SelectedDevice) ?? Store.Devices.FirstOrDefault(d => d.IsReady);
        // BackupFolder depends on Device, so its change has to be raised by hand.
        OnPropertyChanged(nameof(BackupFolder));
    }

    // ───── state ─────

    [ObservableProperty] private ToolKind _active;
    /// <summary>
    /// Changing the device re-evaluates the four device-bound commands.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeployCompanionCommand), nameof(CollectBundleCommand),
        nameof(RemoveAgentCommand), nameof(CreateBackupCommand))] private DeviceItem? _device;
    /// <summary>
    /// The busy flag also disables both transfer commands, so only one RunAsync operation is
    /// enabled at a time.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeployCompanionCommand), nameof(CollectBundleCommand),
        nameof(RemoveAgentCommand), nameof(CreateBackupCommand), nameof(RunTransferCommand),
        nameof(RunPhoneTransferCommand))] private bool _isBusy;
    [ObservableProperty] private string _apkPath;
    /// <summary>
    /// Null means not yet checked or no device; true or false comes from the companion service.
    /// </summary>
    [ObservableProperty] private bool? _companionInstalled;
    [ObservableProperty] private string? _lastBundlePath;
    [ObservableProperty] private string? _lastBackupPath;
    /// <summary>
    /// Source and Destination feed CanTransfer, so either one changing re-checks both transfer
    /// commands.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunTransferCommand), nameof(RunPhoneTransferCommand))]
    private DeviceItem? _source;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunTransferCommand), nameof(RunPhoneTransferCommand))]
    private DeviceItem? _destination;
    /// <summary>
    /// Free text split by RunTransferAsync into package names.
    /// </summary>
    [ObservableProperty] private string _packageFilter = "";

    public ObservableCollection<string> Installed { get; } = [];
    public ObservableCollection<string> Skipped { get; } = [];
    public ObservableCollection<LogEntry> Log { get; } = [];

    /// <summary>The phone's own status text under the tiles.</summary>
    [ObservableProperty] private string? _agentStatusText;

    /// <summary>Current step, 1–5, for the progress strip above the agent tiles; 5 once the agent is gone after collecting.</summary>
    public int AgentStep => CompanionInstalled == true || LastBundlePath is not null
        ? (AgentExported || LastBundlePath is not null
            ? (LastBundlePath is not null ? (CompanionInstalled == true ? 4 : 5) : 3)
            : 2)
        : 1;

    private string StepState(int n) => n < AgentStep ? "Done" : n == AgentStep ? "Current" : "Todo";

    public string AgentS1 => StepState(1);
    public string AgentS2 => StepState(2);
    public string AgentS3 => StepState(3);
    public string AgentS4 => StepState(4);

    /// <summary>
    /// AgentStep and AgentS1–AgentS4 are computed properties, so each one must be raised whenever
    /// one of its inputs changes.
    /// </summary>
    private void NotifyAgentStep()
    {
        OnPropertyChanged(nameof(AgentStep));
        OnPropertyChanged(nameof(AgentS1));
        OnPropertyChanged(nameof(AgentS2));
        OnPropertyChanged(nameof(AgentS3));
        OnPropertyChanged(nameof(AgentS4));
    }

    /// <summary>
    /// Generated change hooks for the three inputs of AgentStep.
    /// </summary>
    partial void OnAgentExportedChanged(bool value) => NotifyAgentStep();

    partial void OnCompanionInstalledChanged(bool? value) => NotifyAgentStep();

    partial void OnLastBundlePathChanged(string? value) => NotifyAgentStep();

    /// <summary>Fills the four agent tiles from one status report.</summary>
    private void UpdateAgentTiles(AgentStatus st)
    {
        // Each tile keeps its own state and text, and each status report rewrites them.
        foreach (var t in AgentTiles)
        {
            // The SMS tile gathers both the "sms" and "mms" categories. For example, sms done with
            // 120 and mms done with 30 gives "Allowed · 150 Found".
            var follows = st.Categories.Where(c => c.Key == t.Key || t.Key == "sms" && c.Key == "mms")
                .Select(c => c.Value).ToList();
            // When the phone reports no matching category, the tile reads "—" if the export has
            // finished and "Next" if it has not.
            if (follows.Count == 0)
            {
                t.State = "Idle";
                t.Status = st.IsFinished ? "—" : Loc.Label("Next");
                continue;
            }
            // The checks run in order of priority: any running, then any done, then all skipped,
            // then any failed. A mix of skipped and failed with nothing done therefore shows
            // Failed.
            if (follows.Any(p => p.Status == "running"))
            {
                t.State = "Running";
                t.Status = Loc.Label("Waiting On Phone");
            }
            else if (follows.Any(p => p.Status == "done"))
            {
                t.State = "Done";
                // Only the done entries are summed, and a missing count adds 0.
                t.Status = Loc.F("Allowed · {0:N0} Found", follows.Where(p => p.Status == "done").Sum(p => p.Count ?? 0));
            }
            else if (follows.All(p => p.Status == "skipped"))
            {
                t.State = "Skipped";
                t.Status = Loc.Label("Not Allowed");
            }
            else if (follows.Any(p => p.Status == "failed"))
            {
                t.State = "Failed";
                t.Status = Loc.Label("Could Not Read");
            }
            else
            {
                t.State = "Idle";
                t.Status = Loc.Label("Next");
            }
        }
    }

    /// <summary>
    /// Also used in the success log of the photo and video transfer.
    /// </summary>
    public string TransferTarget =>
        Loc.Label("Downloads On The New Phone");

    // ───── navigation ─────

    [RelayCommand]
    public void Open(ToolKind tool)
    {
        // Switching tools clears the log, so each tool shows only its own entries.
        Active = tool;
        Log.Clear();
        // The companion check is not awaited, so CompanionInstalled updates after the tool is
        // already shown.
        if (tool == ToolKind.Companion && Device is { IsAndroid: true, IsReady: true })
            _ = CheckCompanionAsync();
        // ??= keeps any choice the user already made. With only one Android device, Destination
        // stays null and CanTransfer stays false.
        if (tool is ToolKind.AppTransfer or ToolKind.PhoneTransfer)
        {
            // Pre-pick source/target: the first Android device as source, then a different one as target.
            Source ??= AndroidDevices.FirstOrDefault();
            Destination ??= AndroidDevices.FirstOrDefault(d => d != Source);
        }
    }

    [RelayCommand]
    private void Back() => Active = ToolKind.Hub;

    /// <summary>
    /// Does nothing if no operation has started yet.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void OpenDevices() => _state.Navigate(Page.Devices);

    // ───── MRP-Agent ─────

    private bool CanUseAndroid => Device is { IsAndroid: true, IsReady: true } && !IsBusy;

    /// <summary>
    /// A cancelled picker returns null and leaves the path and the settings unchanged.
    /// </summary>
    [RelayCommand]
    private void BrowseApk()
    {
        var path = Shell.PickFile("Choose the signed MRP-Agent APK", Loc.Label("Android package|*.apk"), ApkPath);
        if (path is null) return;
        ApkPath = path;
        // The chosen path is saved to settings straight away, so it is kept beyond this view
        // model.
        _settings.CompanionApkPath = path;
        _settings.Save();
    }

    /// <summary>
    /// Resets the export flag and the phone status text when the agent is absent, which brings
    /// AgentStep back to 1 or 5.
    /// </summary>
    private async Task CheckCompanionAsync()
    {
        if (Device is null) { CompanionInstalled = null; return; }
        CompanionInstalled = await _companion.IsInstalledAsync(Device.DeviceId);
        if (CompanionInstalled != true) { AgentExported = false; AgentStatusText = null; }
    }

    [RelayCommand(CanExecute = nameof(CanUseAndroid))]
    private async Task DeployCompanionAsync()
    {
        // Checks the APK, then the case, before any busy state or log entry of the operation
        // itself.
        if (Device is null) return;
        if (!File.Exists(ApkPath))
        {
            AddLog("Choose the MRP-Agent APK first.", LogKind.Error);
            return;
        }

        if (!await EnsureCaseAsync(Device)) return;
        // Keeps the device that was current at start, so a change of selection during the run does
        // not redirect the deploy, wait and collect steps.
        var device = Device;
        await RunAsync($"Opening MRP-Agent on {device.DisplayName}…", async ct =>
        {
            // The deploy result's value is passed on to WaitForExportAsync below.
            var r = await _companion.DeployAsync(device.DeviceId, ApkPath, ct);
            if (r.IsFailure) { AddLog("Could not open the agent", LogKind.Error, r.Error); return; }

            await CheckCompanionAsync();
            AgentStatusText = Loc.T("Open on the phone: tap Export my data, then Allow each category.");
            AddLog("MRP-Agent is open on the phone", LogKind.Running,
                Loc.T("On the phone: tap Export My Data, then Allow."));

            // Progress<T> runs its callback on the context where it was created, so tile and text
            // updates from the wait reach the UI thread.
            var status = new Progress<AgentStatus>(st =>
            {
                AgentStatusText = ScanViewModel.AgentSummary(st, false);
                UpdateAgentTiles(st);
            });
            var exported = await _companion.WaitForExportAsync(device.DeviceId, r.Value, status, ct);
            if (exported.IsFailure)
            {
                AddLog("Export unavailable", LogKind.Error, exported.Error);
                AgentStatusText = exported.Error;
                return;
            }

            // After a successful wait, the final report fills the tiles one last time before the
            // bundle is collected automatically.
            AgentStatusText = Loc.F("Export {0}: {1}", exported.Value.State, ScanViewModel.AgentSummary(exported.Value, true));
            UpdateAgentTiles(exported.Value);
            AgentExported = true;
            await CollectIntoCaseAsync(device, ct);
        });
    }

    /// <summary>
    /// Collects by hand an export that was made earlier or outside the deploy flow.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseAndroid))]
    private async Task CollectBundleAsync()
    {
        if (Device is null) return;
        if (!await EnsureCaseAsync(Device)) return;
        var device = Device;
        await RunAsync("Collecting the MRP-Agent export…", async ct =>
        {
            // An export still running leaves a partial file — say so instead of collecting streams the user would discard.
            var status = await _companion.GetStatusAsync(device.DeviceId, ct);
            if (status.IsFailure) { AddLog("Nothing to collect", LogKind.Error, status.Error); return; }
            // A report that is not finished stops the collection with a warning; nothing is
            // pulled.
            if (!status.Value.IsFinished)
            {
                AddLog("The export is still running on the phone", LogKind.Warning,
                    Loc.T("Wait until the phone shows Export complete."));
                return;
            }
            await CollectIntoCaseAsync(device, ct);
        });
    }

    /// <summary>
    /// Shared by the deploy flow and the manual collect; it logs its own failures and returns
    /// without throwing.
    /// </summary>
    private async Task CollectIntoCaseAsync(DeviceItem device, CancellationToken ct)
    {
        // A stable per-device folder rather than dated ones.
        var dir = Path.Combine(_settings.OutputDirectory, ScanViewModel.SafeName(device.DeviceId), "companion-bundle");
        var r = await _companion.CollectBundleAsync(device.DeviceId, dir, ct);
        if (r.IsFailure) { AddLog("Collection failed", LogKind.Error, r.Error); return; }
        // Setting the bundle path moves AgentStep to 4, or to 5 once the agent is gone.
        LastBundlePath = r.Value;
        AddLog("Export collected", LogKind.Success, Loc.F("{0} collected.", r.Value));

        // Removal is optional, and its failure is logged only as a warning, because the bundle is
        // already collected.
        if (_settings.RemoveAgentAfterCollect)
        {
            var removed = await _companion.RemoveAsync(device.DeviceId, ct);
            AddLog(removed.IsSuccess ? Loc.F("{0} removed from the phone", "MRP-Agent") : Loc.F("{0} could not be removed", "MRP-Agent"),
                removed.IsSuccess ? LogKind.Info : LogKind.Warning, removed.Error);
            // Rechecks the install so CompanionInstalled becomes false and the strip reaches step
            // 5.
            await CheckCompanionAsync();
        }
    }

    /// <summary>
    /// Unlike the other operations, removal does not create or require a case.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseAndroid))]
    private async Task RemoveAgentAsync()
    {
        if (Device is null) return;
        var device = Device;
        await RunAsync($"Removing MRP-Agent from {device.DisplayName}…", async ct =>
        {
            var r = await _companion.RemoveAsync(device.DeviceId, ct);
            AddLog(r.IsSuccess ? Loc.F("{0} removed (its export on the phone is deleted with it)", "MRP-Agent") : Loc.Label("Could not remove the agent"),
                r.IsSuccess ? LogKind.Success : LogKind.Error, r.Error);
            // Clears the phone status text whatever the removal result was.
            AgentStatusText = null;
            await CheckCompanionAsync();
        });
    }

    // ───── backup ─────

    private bool CanBackup => Device is { IsReady: true } && !IsBusy;

    /// <summary>
    /// Backup accepts any ready device, Apple or Android, unlike the Android-only agent commands.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBackup))]
    private async Task CreateBackupAsync()
    {
        if (Device is null) return;
        if (!await EnsureCaseAsync(Device)) return;
        // The folder is read once before the run, and the same path is used for the backup and for
        // LastBackupPath.
        var dir = BackupFolder;
        await RunAsync(Device.IsApple
                ? Loc.T("Backing up the iPhone… Keep it unlocked.")
                : Loc.T("Confirm the backup on the phone…"),
            async ct =>
            {
                // Apple backups write into the folder itself, while Android writes one timestamped
                // backup-yyyyMMdd-HHmmss.ab file inside it.
                var r = Device.IsApple
                    ? await _apple.BackupAsync(Device.DeviceId, dir, ct: ct)
                    : await _adb.BackupAsync(Device.DeviceId, Path.Combine(dir, $"backup-{DateTime.Now:yyyyMMdd-HHmmss}.ab"), false, true, ct);
                if (r.IsFailure) { AddLog("Backup failed", LogKind.Error, r.Error); return; }
                LastBackupPath = dir;
                AddLog("Backup created", LogKind.Success, Loc.F("{0} — scans of this device include it automatically.", dir));
                Serilog.Log.Information("device backup made: {Dir}", dir);
            });
    }

    /// <summary>
    /// Before any backup in this session, it opens the folder where the next backup would go.
    /// </summary>
    [RelayCommand]
    private void OpenBackupFolder() => Shell.OpenFolder(LastBackupPath ?? BackupFolder);

    [RelayCommand]
    private void OpenBundleFolder() => Shell.OpenFolder(LastBundlePath);

    // ───── app transfer ─────

    private bool CanTransfer => Source is not null && Destination is not null && Source != Destination && !IsBusy;

    /// <summary>Copies photos and videos from the source phone to the target in one go.</summary>
    [RelayCommand(CanExecute = nameof(CanTransfer))]
    private async Task RunPhoneTransferAsync()
    {
        // Also stops when no transfer service was injected.
        if (Source is null || Destination is null || _transfer is null) return;
        // Thanks to short-circuiting, the first call creates the case if needed and the second
        // then finds it already set.
        if (!await EnsureCaseAsync(Source) || !await EnsureCaseAsync(Destination)) return;

        // Captures both devices so a swap or a new pick during the copy changes neither the
        // request nor the log text.
        var (src, dst) = (Source, Destination);
        TransferItems = 0; TransferBytes = 0; TransferSkipped = 0; TransferCurrent = null; TransferFinished = false;
        await RunAsync($"Copying photos and videos {src.DisplayName} → {dst.DisplayName}…", async ct =>
        {
            var progress = new Progress<GalteNia.Core.Recovery.ScanProgress>(p =>
            {
                // During the copy the item count is the scan's artifacts found; the final result
                // replaces it with the true transferred count.
                TransferItems = p.ArtifactsFound;
                TransferCurrent = FileNameOnly(p.CurrentItem);
            });
            var result = await _transfer.TransferAsync(new TransferRequest
            {
                SourceDeviceId = src.DeviceId,
                DestinationDeviceId = dst.DeviceId,
                CaseId = _state.CurrentCaseId
            }, progress, ct);
            if (result.IsFailure) { AddLog("Transfer failed", LogKind.Error, result.Error); return; }

            TransferItems = result.Value.ItemsTransferred;
            TransferBytes = result.Value.BytesTransferred;
            TransferSkipped = result.Value.Skipped.Count;
            TransferCurrent = null;
            TransferFinished = true;
            AddLog(Loc.F("{0:N0} files copied ({1})", TransferItems, BytesToTextConverter.Format(TransferBytes)),
                LogKind.Success, Loc.F("On {0}: {1}", dst.DisplayName, TransferTarget));
            // Only the first 20 skipped entries are logged, though TransferSkipped counts all of
            // them.
            foreach (var s in result.Value.Skipped.Take(20)) AddLog("Skipped", LogKind.Warning, s);
        });
    }

    /// <summary>
    /// Returns the last path segment after trailing separators are trimmed: "DCIM/Camera/IMG_1.jpg"
    /// gives "IMG_1.jpg" and "DCIM/Camera/" gives "Camera". Null or whitespace comes back
    /// unchanged, and so does a path with no separator.
    /// </summary>
    private static string FileNameOnly(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path!;
        var trimmed = path.TrimEnd('/', '\\');
        var slash = trimmed.LastIndexOfAny(['/', '\\']);
        return slash >= 0 ? trimmed[(slash + 1)..] : path;
    }

    [RelayCommand(CanExecute = nameof(CanTransfer))]
    private async Task RunTransferAsync()
    {
        if (Source is null || Destination is null) return;
        if (!await EnsureCaseAsync(Source) || !await EnsureCaseAsync(Destination)) return;

        Installed.Clear();
        Skipped.Clear();
        // "com.a, com.b;com.c" splits into three names, and blank entries are dropped.
        var filter = PackageFilter.Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        await RunAsync($"Transferring apps {Source.DisplayName} → {Destination.DisplayName}…", async ct =>
        {
            var progress = new Progress<string>(s => AddLog(s, LogKind.Running));
            var r = await _clone.CloneAppsAsync(Source.DeviceId, Destination.DeviceId,
                filter.Length == 0 ? null : filter, progress, ct);
            if (r.IsFailure) { AddLog("Transfer failed", LogKind.Error, r.Error); return; }
            // The lists are cleared before the run and filled only on success, so a failed run
            // leaves them empty.
            foreach (var p in r.Value.AppsInstalled) Installed.Add(p);
            foreach (var s in r.Value.Skipped) Skipped.Add(s);
            AddLog($"Transfer finished: {Installed.Count} installed, {Skipped.Count} skipped", LogKind.Success,
                Loc.T("Apps only, not their data."));
        });
    }

    /// <summary>
    /// Creates a case only when none is current. It is named from the device and the local time,
    /// and its owner is the OS user name.
    /// </summary>
    private async Task<bool> EnsureCaseAsync(DeviceItem device)
    {
        if (_state.CurrentCaseId is not null) return true;
        try
        {
            _state.CurrentCaseId = await _cases.CreateCaseAsync(
                $"{device.DisplayName} · {DateTime.Now:yyyy-MM-dd HH:mm}", Environment.UserName);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            AddLog("Could not open the case record", LogKind.Error, ex.Message);
            return false;
        }
    }

    // ───── plumbing ─────

    private async Task RunAsync(string start, Func<CancellationToken, Task> work)
    {
        // Busy is set before the work starts, which disables the bound commands until the finally
        // block runs.
        IsBusy = true;
        // A new source for each run; Cancel signals whichever one was created last.
        _cts = new CancellationTokenSource();
        AddLog(start, LogKind.Running);
        try
        {
            await work(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged as a warning, not as an error.
            AddLog("Cancelled", LogKind.Warning);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Other exception types are not caught here; they propagate after the finally block
            // has cleared the busy flag.
            AddLog("Failed", LogKind.Error, ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void AddLog(string text, LogKind kind, string? detail = null)
    {
        // Inserted at index 0, so the newest entry is shown first.
        Log.Insert(0, new LogEntry(DateTime.Now, text, kind, detail));
        // Only errors also go to the Serilog log, at warning level, with their detail.
        if (kind == LogKind.Error) Serilog.Log.Warning("tools: {Text}: {Detail}", text, detail);
    }
}
