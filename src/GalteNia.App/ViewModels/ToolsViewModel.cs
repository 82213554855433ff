/*
 * Runs the device tools page: companion agent export, backups, archives, and app and media
 * transfer between phones. The constructor subscribes to AppState and DeviceStore events, so the
 * current Device follows the app-wide selection, and a tool requested elsewhere opens here.
 * Commands that do device work first pass the license and case checks they need, then run their
 * body through RunAsync. RunAsync owns IsBusy and the shared cancellation source. IsBusy, Device,
 * Source and Destination re-query each command's CanExecute whenever they change. Each result
 * lands in observable properties and in Log, which shows the newest entry first.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Abstractions;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Ios;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// The device tools: backup, archive, phone and app transfer, and the device companion agent.
/// Each tool runs with a visible log.
/// </summary>
public sealed partial class ToolsViewModel : ObservableObject, IPageBack
{
    /// <summary>
    /// Optional. RetryAgentPrepAsync does nothing when no service was supplied.
    /// </summary>
    public AgentPrepService? AgentPrep { get; }
    /// <summary>
    /// Optional. RunPhoneTransferAsync returns silently when this is null.
    /// </summary>
    private readonly ITransferService? _transfer;
    private readonly ICompanionService companion;
    private readonly IAppCloneService clone;
    private readonly ICaseRepository cases;
    private readonly AdbClient adb;
    private readonly AppleDeviceClient apple;
    private readonly IDeviceArchiver _archiver;
    private readonly AppState state;
    private readonly AppSettings settings;
    private readonly DialogService dialogs;
    private readonly LicenseManager license;
    /// <summary>
    /// Replaced at the start of every RunAsync, so Cancel only reaches the most recent run. It
    /// stays null until the first run, and Cancel does nothing before then.
    /// </summary>
    private CancellationTokenSource? cts;

    /// <summary>
    /// The last two services are optional. Every other dependency is stored as given, and the
    /// constructor ends with SyncDevice so Device is set before any event fires.
    /// </summary>
    public ToolsViewModel(
        ICompanionService companion,
        IAppCloneService clone,
        ICaseRepository cases,
        AdbClient adb,
        AppleDeviceClient apple,
        AppState state,
        AppSettings settings,
        DialogService dialogs,
        DeviceStore store,
        LiveTreeViewModel liveTree,
        IDeviceArchiver archiver,
        LicenseManager license,
        ITransferService? transfer = null,
        AgentPrepService? agentPrep = null)
    {
        AgentPrep = agentPrep;
        _transfer = transfer;
        this.companion = companion;
        this.clone = clone;
        this.cases = cases;
        this.adb = adb;
        this.apple = apple;
        _archiver = archiver;
        this.state = state;
        this.settings = settings;
        this.dialogs = dialogs;
        this.license = license;
        Store = store;
        LiveTree = liveTree;
        // Writes the backing field directly, so no change notification is raised while the object
        // is still being built.
        apkPath = settings.EffectiveCompanionApk;

        // Another page can ask for a tool, and this opens it exactly as the hub would, which also
        // clears the log.
        state.ToolRequested += (_, t) => Open(t);
        state.PropertyChanged += (_, e) =>
        {
            // Only the selected-device change matters here. All other AppState property changes
            // are ignored.
            if (e.PropertyName == nameof(AppState.SelectedDevice)) SyncDevice();
        };
        // AndroidDevices is computed on every read and raises nothing by itself, so a store change
        // must announce it here.
        store.Changed += (_, _) =>
        {
            SyncDevice();
            OnPropertyChanged(nameof(AndroidDevices));
        };
        SyncDevice();
    }

    /// <summary>The data categories the export agent asks for on the phone.</summary>
    public IReadOnlyList<AgentTile> AgentTiles { get; } = new[]
    {
        new AgentTile { Key = "contacts", Title = Loc.Label("Contacts"), Status = Loc.Label("Asked On Phone") },
        new AgentTile { Key = "calls", Title = Loc.Label("Call History"), Status = Loc.Label("Asked On Phone") },
        new AgentTile { Key = "sms", Title = Loc.Label("SMS And MMS"), Status = Loc.Label("Asked On Phone") },
        new AgentTile { Key = "calendar", Title = Loc.Label("Calendar"), Status = Loc.Label("Asked On Phone") }
    };

    /// <summary>Folders the transfer can copy to the new phone.</summary>
    public IReadOnlyList<TransferFolder> TransferFolders { get; } =
    [
        new("camera", Loc.Label("Camera"), Loc.Label("Camera photos and videos")),
        new("pictures", Loc.Label("Pictures"), Loc.Label("Saved pictures")),
        new("movies", Loc.Label("Movies"), Loc.Label("Saved videos"))
    ];

    /// <summary>
    /// Progress counters for the phone-to-phone copy. RunPhoneTransferAsync resets all of them
    /// before each run.
    /// </summary>
    [ObservableProperty] private bool agentExported;
    [ObservableProperty] private int transferItems;
    [ObservableProperty] private long transferBytes;
    [ObservableProperty] private string? transferCurrent;
    [ObservableProperty] private bool transferFinished;
    [ObservableProperty] private int transferSkipped;

    /// <summary>
    /// Maps the agent flags to a step from 1 to 5. With nothing installed and no bundle the step is
    /// 1. Installed but not yet exported gives 2, and exported with no bundle gives 3. A bundle
    /// while the agent is installed gives 4. A bundle after the agent was removed gives 5, which
    /// marks all four step indicators Done.
    /// </summary>
    public int AgentStep => CompanionInstalled == true || LastBundlePath is not null ? AgentExported || LastBundlePath is not null ? LastBundlePath is not null ? CompanionInstalled == true ? 4 : 5 : 3 : 2 : 1;
    private string StepState(int n) => n < AgentStep ? "Done" : n == AgentStep ? "Current" : "Todo";
    public string AgentS1 => StepState(1);
    public string AgentS2 => StepState(2);
    public string AgentS3 => StepState(3);
    public string AgentS4 => StepState(4);
    /// <summary>
    /// AgentStep and AgentS1–S4 are computed properties and raise nothing on their own. Each of
    /// their inputs calls this through the change hooks below.
    /// </summary>
    private void NotifyAgentStep()
    {
        OnPropertyChanged(nameof(AgentStep));
        OnPropertyChanged(nameof(AgentS1));
        OnPropertyChanged(nameof(AgentS2));
        OnPropertyChanged(nameof(AgentS3));
        OnPropertyChanged(nameof(AgentS4));
    }

    partial void OnAgentExportedChanged(bool value) => NotifyAgentStep();
    partial void OnCompanionInstalledChanged(bool? value) => NotifyAgentStep();
    partial void OnLastBundlePathChanged(string? value) => NotifyAgentStep();

    /// <summary>
    /// Folds the phone's per-category progress into the four tiles. The first matching rule wins:
    /// no entries, any running, any done, all skipped, any failed.
    /// </summary>
    private void UpdateAgentTiles(AgentStatus st)
    {
        foreach (var t in AgentTiles)
        {
            // The SMS tile also collects the "mms" category. SMS skipped with MMS done therefore
            // still shows the tile as Done.
            var cats = st.Categories.Where(c => c.Key == t.Key || (t.Key == "sms" && c.Key == "mms")).Select(c => c.Value).ToList();
            // A category the phone has not reported yet shows "Next" while the export runs, and a
            // dash once it has finished.
            if (cats.Count == 0) { t.State = "Idle"; t.Status = st.IsFinished ? "—" : Loc.Label("Next"); continue; }
            if (cats.Any(p => p.Status == "running")) { t.State = "Running"; t.Status = Loc.Label("Waiting On Phone"); continue; }
            // Only done entries are summed, and a missing Count counts as 0. SMS done with 12 plus
            // MMS failed reads "Allowed · 12 Found".
            if (cats.Any(p => p.Status == "done")) { t.State = "Done"; t.Status = Loc.F("Allowed · {0:N0} Found", cats.Where(p => p.Status == "done").Sum(p => p.Count ?? 0)); continue; }
            // Needs every matched entry skipped. SMS skipped with MMS failed falls through to
            // Failed.
            if (cats.All(p => p.Status == "skipped")) { t.State = "Skipped"; t.Status = Loc.Label("Not Allowed"); continue; }
            if (cats.Any(p => p.Status == "failed")) { t.State = "Failed"; t.Status = Loc.Label("Could Not Read"); continue; }
            t.State = "Idle"; t.Status = Loc.Label("Next");
        }
    }

    /// <summary>Always pull to the user's Downloads on the new phone.</summary>
    public string TransferTarget => Loc.Label("Downloads On The New Phone");

    /// <summary>
    /// Keeps only the last path segment, accepting both slash styles. "DCIM/Camera/img.jpg" gives
    /// "img.jpg". Null or blank input comes back unchanged.
    /// </summary>
    private static string FileNameOnly(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        var trimmed = path.TrimEnd('/', '\\');
        var i = trimmed.LastIndexOfAny(['/', '\\']);
        return i >= 0 ? path[(i + 1)..] : path;
    }

    [RelayCommand]
    private async Task RetryAgentPrepAsync()
    {
        // Needs both the optional prep service and a current device.
        if (AgentPrep is null || Device is null) return;
        await AgentPrep.EnsureAsync(Device.DeviceId);
    }

    [RelayCommand]
    private void SwapDevices()
    {
        // Swaps through temporaries. Each assignment notifies and re-evaluates both transfer
        // commands.
        var d = Destination; var s = Source; Source = d; Destination = s;
    }

    [RelayCommand(CanExecute = nameof(CanTransfer))]
    private async Task RunPhoneTransferAsync()
    {
        // No license check is made here, unlike the app transfer.
        if (Source is null || Destination is null || _transfer is null) return;
        // Only the first call can create a case, because the second finds CurrentCaseId already
        // set. A new case is therefore named after the source phone.
        if (!await EnsureCaseAsync(Source) || !await EnsureCaseAsync(Destination)) return;
        // Captured so the log text and the final message keep these devices even if the pickers
        // change during the run.
        var src = Source; var dst = Destination;
        TransferItems = 0; TransferBytes = 0; TransferSkipped = 0; TransferCurrent = null; TransferFinished = false;
        // The Progress instance is created when the work starts, so its callback posts to the
        // context current at that point.
        await RunAsync($"Copying photos and videos {src.DisplayName} → {dst.DisplayName}…", async ct =>
        {
            var result = await _transfer.TransferAsync(new TransferRequest
            {
                SourceDeviceId = src.DeviceId,
                DestinationDeviceId = dst.DeviceId,
                CaseId = state.CurrentCaseId,
            }, new Progress<Core.Recovery.ScanProgress>(p =>
            {
                TransferItems = p.ArtifactsFound;
                TransferCurrent = FileNameOnly(p.CurrentItem);
            }), ct);
            if (result.IsFailure) { AddLog("Transfer failed", LogKind.Error, result.Error); return; }
            // The final result overwrites the progress-based counts, which may lag behind.
            TransferItems = result.Value.ItemsTransferred; TransferBytes = result.Value.BytesTransferred; TransferSkipped = result.Value.Skipped.Count; TransferCurrent = null; TransferFinished = true;
            AddLog(Loc.F("{0:N0} files copied ({1})", TransferItems, BytesToTextConverter.Format(TransferBytes)), LogKind.Success, Loc.F("On {0}: {1}", dst.DisplayName, TransferTarget));
            // At most 20 skipped entries are logged, while TransferSkipped holds the full count.
            foreach (var s in result.Value.Skipped.Take(20)) AddLog("Skipped", LogKind.Warning, s);
        });
    }

    // ---------------------------------------------------------------- state

    public DeviceStore Store { get; }
    public LiveTreeViewModel LiveTree { get; }

    /// <summary>
    /// Ready Android devices with no MTP shell path. A new list is built on every read.
    /// </summary>
    public IReadOnlyList<DeviceItem> AndroidDevices =>
        Store.Devices.Where(d => d.IsAndroid && d.IsReady && d.Model.MtpShellPath == null).ToList();

    /// <summary>The folder this device's backups go to.</summary>
    public string BackupFolder => Device is not null
        ? Path.Combine(settings.OutputDirectory, ScanViewModel.SafeName(Device.DeviceId), "backups")
        : "";

    /// <summary>
    /// BackupFolder depends on Device but is computed, so its change is raised here by hand.
    /// </summary>
    private void SyncDevice()
    {
        // Falls back to the first ready device when the selection does not resolve, and Device
        // becomes null if none is ready.
        Device = Store.Find(state.SelectedDevice) ?? Store.Devices.FirstOrDefault(d => d.IsReady);
        OnPropertyChanged(nameof(BackupFolder));
    }

    /// <summary>Which tool's detail panel is open.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStepBack))]
    private ToolKind active = ToolKind.Hub;

    /// <summary>
    /// Entering the storage browser opens the live tree automatically. That happens only when the
    /// tree is neither open nor busy, a device is selected, and the command allows it.
    /// </summary>
    partial void OnActiveChanged(ToolKind value)
    {
        if (value == ToolKind.StorageBrowser && !LiveTree.IsOpen && !LiveTree.IsBusy && state.SelectedDevice is not null
            && LiveTree.OpenCommand.CanExecute(null))
            LiveTree.OpenCommand.Execute(null);
    }

    /// <summary>
    /// Each change re-queries CanExecute for the six device-bound commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(DeployCompanionCommand), nameof(InstallAgentCommand), nameof(CollectBundleCommand),
        nameof(RemoveAgentCommand), nameof(CreateBackupCommand), nameof(CreateArchiveCommand))]
    private DeviceItem? device;

    /// <summary>
    /// A run blocks every device and transfer command until RunAsync's finally clears it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(DeployCompanionCommand), nameof(InstallAgentCommand), nameof(CollectBundleCommand),
        nameof(RemoveAgentCommand), nameof(CreateBackupCommand), nameof(CreateArchiveCommand),
        nameof(RunTransferCommand), nameof(RunPhoneTransferCommand))]
    private bool isBusy;

    // ---------------------------------------------------------------- agent (MRP-Agent)

    /// <summary>The companion APK to install.</summary>
    [ObservableProperty] private string apkPath;

    /// <summary>
    /// Null means not checked yet. AgentStep compares with true, so null counts as not installed.
    /// </summary>
    [ObservableProperty] private bool? companionInstalled;
    /// <summary>
    /// Set from the path the collect call returns. Once set, AgentStep is 4 or 5.
    /// </summary>
    [ObservableProperty] private string? lastBundlePath;
    [ObservableProperty] private string? lastBackupPath;

    // ---------------------------------------------------------------- phone transfer

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunTransferCommand), nameof(RunPhoneTransferCommand))]
    private DeviceItem? source;
    /// <summary>
    /// Together with source, this drives CanTransfer, so both commands re-query CanExecute on
    /// change.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunTransferCommand), nameof(RunPhoneTransferCommand))]
    private DeviceItem? destination;

    /// <summary>
    /// RunTransferAsync splits this on commas, semicolons, spaces and newlines. An empty result is
    /// passed as null rather than as an empty array.
    /// </summary>
    [ObservableProperty] private string packageFilter = "";

    /// <summary>
    /// Filled from the clone result after each app transfer and cleared before the next.
    /// </summary>
    public ObservableCollection<string> Installed { get; } = [];
    public ObservableCollection<string> Skipped { get; } = [];

    // ---------------------------------------------------------------- logs

    public ObservableCollection<LogEntry> Log { get; } = [];


    // ---------------------------------------------------------------- status

    [ObservableProperty] private string? agentStatusText;
    /// <summary>
    /// Percentage from 0 to 100, set by the archive progress callback and forced to 100 on success.
    /// </summary>
    [ObservableProperty] private double archivePercent;
    [ObservableProperty] private string? archiveStatus;
    [ObservableProperty] private string? lastArchivePath;

    // ---------------------------------------------------------------- commands

    [RelayCommand]
    public void Open(ToolKind tool)
    {
        Active = tool;
        Log.Clear();
        if (tool == ToolKind.Companion && Device is { IsAndroid: true, IsReady: true })
            _ = CheckCompanionAsync();
        // Pickers are only filled while empty. Destination takes the first Android device that is
        // not the same object as Source. With one device, Destination stays null and the transfer
        // stays disabled.
        if (tool is ToolKind.AppTransfer or ToolKind.PhoneTransfer)
        {
            Source ??= AndroidDevices.FirstOrDefault();
            Destination ??= AndroidDevices.FirstOrDefault(d => !ReferenceEquals(d, Source));
        }
    }

    /// <summary>
    /// Returning to the hub does not cancel a running task.
    /// </summary>
    [RelayCommand]
    private void Back() => Active = ToolKind.Hub;

    /// <inheritdoc />
    public bool CanStepBack => Active != ToolKind.Hub;

    /// <inheritdoc />
    public void StepBack() => Back();

    /// <summary>
    /// Cancels only the token of the latest RunAsync call. The work must observe the token for this
    /// to take effect.
    /// </summary>
    [RelayCommand]
    private void Cancel() => cts?.Cancel();

    [RelayCommand]
    private void OpenDevices() => state.Navigate(Page.Devices);

    /// <summary>
    /// Gate for the agent commands: a ready Android device and no run in progress.
    /// </summary>
    private bool CanUseAndroid => Device is { IsAndroid: true, IsReady: true } && !IsBusy;

    // ------------------------------------------------------------- agent

    /// <summary>Pick the agent APK file and remember it in the settings.</summary>
    [RelayCommand]
    private void BrowseApk()
    {
        // Starts the picker at the current APK path. Null means the user cancelled, and nothing
        // changes.
        var path = Shell.PickFile("Choose the signed MRP-Agent APK", Loc.Label("Android package|*.apk"), ApkPath);
        if (path is null) return;
        ApkPath = path;
        settings.CompanionApkPath = path;
        settings.Save();
    }

    /// <summary>
    /// Queries whichever Device is current when called. It uses no token, so Cancel cannot stop it.
    /// </summary>
    private async Task CheckCompanionAsync()
    {
        if (Device is null) return;
        CompanionInstalled = await companion.IsInstalledAsync(Device.DeviceId, CancellationToken.None);
    }

    /// <summary>Install (or update) MRP-Agent, open it and wait for the export.</summary>
    [RelayCommand(CanExecute = nameof(CanUseAndroid))]
    private async Task DeployCompanionAsync()
    {
        // Checks run in order: APK on disk, then a case. The agent is only opened after both pass.
        if (Device is null) return;
        if (!File.Exists(ApkPath)) { AddLog("Choose the MRP-Agent APK first.", LogKind.Error); return; }
        if (!await EnsureCaseAsync(Device)) return;
        // Captured so the whole run targets one phone even if the selection changes.
        var device = Device;
        await RunAsync($"Opening MRP-Agent on {device.DisplayName}…",
            async ct =>
            {
                // The value returned by a successful open is passed to WaitForExportAsync below.
                var opened = await companion.DeployAsync(device.DeviceId, ApkPath, ct);
                if (opened.IsFailure) { AddLog("Could not open the agent", LogKind.Error, opened.Error); return; }
                await CheckCompanionAsync();
                AgentStatusText = Loc.T("Tap Allow on the phone. This closes by itself.");
                AddLog("MRP-Agent is open on the phone", LogKind.Running,
                    Loc.T("On the phone: tap Export My Data, then Allow."));

                // Live status updates refresh both the summary text and the tiles.
                var polled = await companion.WaitForExportAsync(
                    device.DeviceId, opened.Value!, new Progress<AgentStatus>(st =>
                    {
                        AgentStatusText = ScanViewModel.AgentSummary(st, false);
                        UpdateAgentTiles(st);
                    }), ct);
                if (polled.IsFailure)
                {
                    AddLog("Export unavailable", LogKind.Error, polled.Error);
                    AgentStatusText = UserText.Plain(polled.Error);
                    return;
                }
                var finalStatus = polled.Value;
                AgentStatusText = Loc.F("Export {0}: {1}", finalStatus.State, ScanViewModel.AgentSummary(finalStatus, true));
                UpdateAgentTiles(finalStatus);
                // Marks the export done, which moves AgentStep forward. The bundle is then pulled
                // within the same run and under the same cancellation token.
                AgentExported = true;
                await CollectIntoCaseAsync(device, ct);
            });
    }

    /// <summary>Pull the agent's export into this device's case folder.</summary>
    [RelayCommand(CanExecute = nameof(CanUseAndroid))]
    private async Task CollectBundleAsync()
    {
        // Collecting requires a case, but no APK.
        if (Device is null) return;
        if (!await EnsureCaseAsync(Device)) return;
        var device = Device;
        await RunAsync("Collecting the MRP-Agent export…", async ct =>
        {
            var status = await companion.GetStatusAsync(device.DeviceId, ct);
            if (status.IsFailure) { AddLog("Nothing to collect", LogKind.Error, status.Error); return; }
            // A status that is not finished is refused, so a partial export is never pulled.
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
    /// Pull the agent's export into the device's output folder, then, if the settings
    /// ask for it, remove the agent from the phone.
    /// </summary>
    private async Task CollectIntoCaseAsync(DeviceItem device, CancellationToken ct)
    {
        // The bundle goes to the output folder, then the safe device-id folder, then
        // "companion-bundle".
        var dest = Path.Combine(settings.OutputDirectory, ScanViewModel.SafeName(device.DeviceId), "companion-bundle");
        var pulled = await companion.CollectBundleAsync(device.DeviceId, dest, ct);
        if (pulled.IsFailure) { AddLog("Collection failed", LogKind.Error, pulled.Error); return; }
        LastBundlePath = pulled.Value;
        AddLog("Export collected", LogKind.Success, Loc.F("{0} collected.", pulled.Value!));

        // Removal is optional and depends on the settings. A failed removal is only a warning,
        // since the bundle is already saved.
        if (settings.RemoveAgentAfterCollect)
        {
            var removed = await companion.RemoveAsync(device.DeviceId, ct);
            AddLog(removed.IsSuccess ? Loc.F("{0} removed from the phone", "MRP-Agent") : Loc.F("{0} could not be removed", "MRP-Agent"),
                removed.IsSuccess ? LogKind.Info : LogKind.Warning, removed.Error);
            // Re-checks the install so that a removed agent moves AgentStep from 4 to 5.
            await CheckCompanionAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanUseAndroid))]
    private async Task InstallAgentAsync()
    {
        // Installing needs no case, because nothing is collected.
        if (Device is null) return;
        if (!File.Exists(ApkPath)) { AddLog("Choose the MRP-Agent APK first.", LogKind.Error); return; }
        var device = Device;
        await RunAsync($"Adding MRP-Agent to {device.DisplayName}…", async ct =>
        {
            var result = await companion.InstallAsync(device.DeviceId, ApkPath, ct);
            AddLog(result.IsSuccess ? Loc.F("{0} added to the phone", "MRP-Agent") : Loc.Label("Could not add the agent"),
                result.IsSuccess ? LogKind.Success : LogKind.Error, result.Error);
            if (result.IsSuccess) AgentStatusText = Loc.T("Added. Use Open & Export to recover, or Remove to uninstall.");
            await CheckCompanionAsync();
        });
    }

    /// <summary>Remove the agent and its export from the phone.</summary>
    [RelayCommand(CanExecute = nameof(CanUseAndroid))]
    private async Task RemoveAgentAsync()
    {
        if (Device is null) return;
        var device = Device;
        await RunAsync($"Removing MRP-Agent from {device.DisplayName}…", async ct =>
        {
            var result = await companion.RemoveAsync(device.DeviceId, ct);
            AddLog(result.IsSuccess ? Loc.F("{0} removed (its export on the phone is deleted with it)", "MRP-Agent") : Loc.Label("Could not remove the agent"),
                result.IsSuccess ? LogKind.Success : LogKind.Error, result.Error);
            // Cleared whether or not the removal succeeded.
            AgentStatusText = null;
            await CheckCompanionAsync();
        });
    }

    /// <summary>Back up is possible for Android and iPhone/iPad.</summary>
    private bool CanBackup => Device is { IsReady: true } && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanBackup))]
    private async Task CreateBackupAsync()
    {
        if (Device is null) return;
        // The license is checked before a case is created, so declining activation leaves no new
        // case behind.
        if (!await EnsureCanSaveAsync()) return;
        if (!await EnsureCaseAsync(Device)) return;
        // Read before the run so the folder matches the device chosen at start.
        var dir = BackupFolder;
        await RunAsync(
            Device.IsApple ? Loc.T("Backing up the iPhone… Keep it unlocked.") : Loc.T("Confirm the backup on the phone…"),
            async ct =>
            {
                // Apple backups go into the folder itself. Android writes one .ab file named with
                // a timestamp to the second, without APKs but with shared storage.
                var result = Device.IsApple
                    ? await apple.BackupAsync(Device.DeviceId, dir, ct: ct)
                    : await adb.BackupAsync(Device.DeviceId, Path.Combine(dir, $"backup-{DateTime.Now:yyyyMMdd-HHmmss}.ab"),
                        includeApks: false, includeShared: true, ct);
                if (result.IsFailure) { AddLog("Backup failed", LogKind.Error, result.Error); return; }
                // Stores the folder, not the Android .ab file path.
                LastBackupPath = dir;
                AddLog("Backup created", LogKind.Success, Loc.F("{0} — scans of this device include it automatically.", dir));
                Serilog.Log.Information("device backup made: {Dir}", dir);
            });
    }

    /// <summary>
    /// Falls back to the computed folder, which is an empty string when no device is current.
    /// </summary>
    [RelayCommand]
    private void OpenBackupFolder() => Shell.OpenFolder(LastBackupPath ?? BackupFolder);

    /// <summary>Open the folder that holds the last agent export bundle.</summary>
    [RelayCommand]
    private void OpenBundleFolder() => Shell.OpenFolder(LastBundlePath);

    /// <summary>Archive is Android only — it dumps apps through run-as and root.</summary>
    private bool CanArchive => Device is { IsReady: true, IsApple: false } && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanArchive))]
    private async Task CreateArchiveAsync()
    {
        if (Device is null) return;
        if (!await EnsureCanSaveAsync()) return;
        if (!await EnsureCaseAsync(Device)) return;
        // The folder is created before the run, so the archiver receives a zip path whose parent
        // exists.
        var dir = Path.Combine(settings.OutputDirectory, ScanViewModel.SafeName(Device.DeviceId), "archives");
        Directory.CreateDirectory(dir);
        var zip = Path.Combine(dir, $"{ScanViewModel.SafeName(Device.DisplayName)}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        // Clears the previous run's progress before the new one starts.
        ArchivePercent = 0;
        ArchiveStatus = null;

        await RunAsync(Loc.T("Building the device archive…"), async ct =>
        {
            var progress = new Progress<ArchiveProgress>(p =>
            {
                // Byte progress is preferred, then file progress, and 0 when neither total is
                // known. 512 of 2048 bytes gives 25. The result is clamped to 0–100.
                ArchivePercent = p.BytesTotal > 0 ? Math.Clamp(p.BytesDone * 100.0 / p.BytesTotal, 0, 100)
                    : p.FilesTotal > 0 ? Math.Clamp(p.FilesDone * 100.0 / p.FilesTotal, 0, 100) : 0;
                ArchiveStatus = p.CurrentApp is null
                    ? p.Stage
                    : Loc.F("{0} — {1} ({2:N0} of {3:N0} files)", p.Stage, p.CurrentApp, p.FilesDone, p.FilesTotal);
            });
            var result = await _archiver.CreateAsync(
                new ArchiveRequest(Device.DeviceId, zip, IncludeDataPartition: true), progress, ct);
            if (result.IsFailure) { AddLog("Archive failed", LogKind.Error, result.Error); return; }

            LastArchivePath = result.Value.ZipPath;
            ArchivePercent = 100;
            // Only the first six app names appear in the log message.
            var apps = string.Join(", ", result.Value.Apps.Take(6).Select(a => a.App));
            AddLog("Archive created", LogKind.Success,
                Loc.F("{0:N0} files ({1:N0} MB) in {2}. Apps: {3}. Open it in Devices › Open Backup File to scan it.",
                    result.Value.FilesWritten, result.Value.BytesWritten / (1024 * 1024), result.Value.ZipPath, apps));
            // Unrooted devices get an extra warning after the success entry.
            if (!result.Value.Rooted)
                AddLog("Note", LogKind.Warning,
                    Loc.T("This phone is not rooted, so each app's private chats and call logs stay in the Android sandbox. Their folder in the archive explains how to recover them (the owner's 64-digit WhatsApp key, a backup, or root)."));
        });
    }

    /// <summary>
    /// Opens the directory of the last zip, or the output root when there is none. Path.Combine
    /// with one argument returns it unchanged.
    /// </summary>
    [RelayCommand]
    private void OpenArchiveFolder() =>
        Shell.OpenFolder(LastArchivePath != null ? Path.GetDirectoryName(LastArchivePath)! : Path.Combine(settings.OutputDirectory));

    // ---------------------------------------------------------------- app transfer

    private bool CanTransfer => Source is not null && Destination is not null && Source != Destination && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanTransfer))]
    private async Task RunTransferAsync()
    {
        if (Source is null || Destination is null) return;
        if (!await EnsureCanSaveAsync()) return;
        // As with the media transfer, only the first call can create the case.
        if (!await EnsureCaseAsync(Source) || !await EnsureCaseAsync(Destination)) return;

        Installed.Clear();
        Skipped.Clear();
        // "com.a, com.b;com.c" becomes three package names, with blanks dropped and whitespace
        // trimmed.
        var filter = PackageFilter.Split([',', ';', ' ', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        await RunAsync($"Transferring apps {Source.DisplayName} → {Destination.DisplayName}…", async ct =>
        {
            // Each progress string from the clone service becomes a Running entry in the log.
            var result = await clone.CloneAppsAsync(Source.DeviceId, Destination.DeviceId,
                filter.Length > 0 ? filter : null,
                new Progress<string>(s => AddLog(s, LogKind.Running)), ct);
            if (result.IsFailure) { AddLog("Transfer failed", LogKind.Error, result.Error); return; }

            foreach (var package in result.Value.AppsInstalled) Installed.Add(package);
            foreach (var entry in result.Value.Skipped) Skipped.Add(entry);
            AddLog($"Transfer finished: {Installed.Count} installed, {Skipped.Count} skipped", LogKind.Success,
                Loc.T("Apps only, not their data."));
        });
    }

    /// <summary>
    /// Saving, backing up or transferring needs a license; without one the user
    /// is offered activation.
    /// </summary>
    private async Task<bool> EnsureCanSaveAsync()
    {
        // Returns false even after the user accepts activation. Accepting only navigates, so the
        // caller always stops here without a license.
        if (license.CanSave) return true;
        if (await dialogs.ConfirmAsync(Loc.Label("Activate to save"),
                Loc.T("The free trial scans and previews everything, but saving, backing up or transferring data needs an active license. Activate GalteNia Pro to continue."),
                Loc.Label("Activate"), Loc.Label("Not Now")))
            state.Navigate(Page.License);
        return false;
    }

    /// <summary>A backup, archive or transfer must land in a case.</summary>
    private async Task<bool> EnsureCaseAsync(DeviceItem device)
    {
        // An existing case is reused, so only the first tool run creates one.
        if (state.CurrentCaseId is not null) return true;
        try
        {
            // The case title is the device name plus the local time to the minute. The owner is
            // the logged-in OS user name.
            state.CurrentCaseId = await cases.CreateCaseAsync(
                $"{device.DisplayName} · {DateTime.Now:yyyy-MM-dd HH:mm}", Environment.UserName);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            AddLog("Could not open the case record", LogKind.Error, ex.Message);
            return false;
        }
    }

    private async Task RunAsync(string start, Func<CancellationToken, Task> work)
    {
        // Setting this disables the gated commands until finally clears it.
        IsBusy = true;
        // A fresh source for each run, which Cancel targets.
        cts = new CancellationTokenSource();
        AddLog(start, LogKind.Running);
        // Cancellation becomes a warning and the listed I/O and state errors become error entries.
        // Any other exception type propagates after IsBusy is reset.
        try { await work(cts.Token); }
        catch (OperationCanceledException) { AddLog("Cancelled", LogKind.Warning); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        { AddLog("Failed", LogKind.Error, ex.Message); }
        finally { IsBusy = false; }
    }

    private void AddLog(string text, LogKind kind, string? detail = null)
    {
        // Inserting at index 0 keeps the newest entry on top. Text and detail are passed through
        // UserText before display.
        Log.Insert(0, new LogEntry(DateTime.Now, UserText.Plain(text), kind, UserText.Detail(detail)));
        // Errors are also written to Serilog at warning level with the raw text and detail.
        if (kind == LogKind.Error) Serilog.Log.Warning("tools: {Text}: {Detail}", text, detail);
    }
}
