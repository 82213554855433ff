using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.App.ViewModels;

public sealed partial class ScanViewModel : ObservableObject, IPageBack
{
    /// <summary>The key facts about a device, label by label, with what is known.</summary>
    internal static IReadOnlyList<PhoneFact> KeyFacts(DeviceItem d)
    {
        // Facts are listed in the order they are added here, and the page shows them in that
        // order.
        var m = d.Model; var list = new List<PhoneFact>();
        void Add(string label, string? value, bool sensitive = false)
        {
            // A fact whose value is null, empty or blank is left out, so an unknown fact never
            // shows as an empty row.
            if (!string.IsNullOrWhiteSpace(value))
            {
                list.Add(new PhoneFact(label, value!, sensitive));
            }
        }

        Add("Model", m.Model ?? m.ModelCode);
        Add("System", d.OsText);
        if (m.TotalStorageBytes is { } total && total > 0)
        {
            // Used space is the total minus the free space, and missing free space counts as 0.
            // For example, 64 GB total with 16 GB free reads "48 GB of 64 GB used"; with free
            // unknown it reads "64 GB of 64 GB used".
            Add("Storage", Loc.F("{0} of {1} used", BytesToTextConverter.Format(total - (m.FreeStorageBytes ?? 0)), BytesToTextConverter.Format(total)));
        }

        // A few details speak for the whole line: the IMEI, the battery.
        Add("IMEI", m.Imei ?? m.Details.FirstOrDefault(x => x.Label == "IMEI" && x.Value.Any(char.IsDigit) && !x.Value.Contains(' '))?.Value
            ?? (d.IsAndroid ? Loc.T("Hidden by Android") : null), sensitive: true);
        // The "Hardware serial" detail wins over the model's SerialNumber when both are present.
        Add("Serial number", Val("Hardware serial") ?? m.SerialNumber, sensitive: true);
        Add("Battery", Val("Battery"));
        if (m.Capabilities.IsRooted)
        {
            Add("Access", Loc.T("Owner-rooted: full read"));
        }
        else if (d.IsAndroid)
        {
            Add("Access", Loc.T("USB debugging, not rooted"));
        }

        return list;

        // Labels match without regard to case, and the first matching detail wins. The result is
        // null when no detail has that label, so Add skips the fact.
        string? Val(string key) => m.Details.FirstOrDefault(y => string.Equals(y.Label, key, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    /// <summary>
    /// A missing device or an unknown total compares as null, which makes this false.
    /// </summary>
    public bool HasStorage => Device?.Model.TotalStorageBytes > 0;

    /// <summary>Less than a twentieth of the storage, or less than 1 GB, is free.</summary>
    public bool StorageAlmostFull => Device?.Model is { TotalStorageBytes: { } total, FreeStorageBytes: { } free } && total > 0
        && (free < total / 20 || free < 1024L * 1024 * 1024);

    /// <summary>
    /// Free space missing counts as 0, giving 100. Clamping keeps a free value above the total, or
    /// below zero, inside 0 to 100. For example, 128 GB total with 32 GB free gives 75.
    /// </summary>
    public double StorageUsed => Device?.Model is { TotalStorageBytes: { } total } m && total > 0
        ? Math.Clamp(100d * (total - (m.FreeStorageBytes ?? 0)) / total, 0d, 100d)
        : 0d;

    /// <summary>
    /// Empty when the total is unknown or 0, matching HasStorage being false.
    /// </summary>
    public string StorageText => Device?.Model is { TotalStorageBytes: { } total } m && total > 0
        ? Loc.F("{0} used of {1} · {2} free", BytesToTextConverter.Format(total - (m.FreeStorageBytes ?? 0)), BytesToTextConverter.Format(total), BytesToTextConverter.Format(m.FreeStorageBytes ?? 0))
        : "";

    /// <summary>An Android device, and the companion app's package is there to install.</summary>
    public bool CanUseCompanion => Device is { IsAndroid: true } && File.Exists(_settings.EffectiveCompanionApk);

    /// <summary>A connected Android phone whose records can be read directly, without the companion app.</summary>
    public bool DirectRecords => Device is { IsAndroid: true, IsImported: false } d && d.Model.AccessLevel >= AccessLevel.Adb && d.Model.MtpShellPath == null;

    /// <summary>Categories only the companion app can read are ticked, and it is not in use.</summary>
    public bool ShowAgentHint => CanUseCompanion && !UseCompanionApp && !DirectRecords && Device?.Model.Capabilities.IsRooted != true
        && Categories.Any(c => c.IsSelected && AgentCategories.Contains(c.Type));

    /// <summary>
    /// The note appears only with the hint, and only when the agent is not prepared automatically.
    /// </summary>
    public bool ShowAgentHintNote => ShowAgentHint && !_settings.AutoPrepareAgent;

    /// <summary>Takes this scan from the route: the phone, the companion app choice and the
    /// categories the agent can read (so nothing it cannot provide is already ticked).</summary>
    private void OnScanLaunch(ScanLaunch req)
    {
        // The page can be launched before a device was picked. This tries the selected device from
        // the shared state first.
        if (Device is null)
        {
            OnSelectedDeviceChanged();
        }

        // With still no device there is nothing to scan, so the launch request is dropped.
        if (Device is null)
        {
            return;
        }

        // The mode must be set before BuildCategories, because which categories are offered
        // depends on SelectedMode.
        SelectedMode = ScanMode.Deep;
        BuildCategories();
        // A set, so duplicate categories in the request do no harm.
        var wanted = req.Categories.ToHashSet();
        foreach (var c in Categories)
        {
            // A requested category that the device cannot provide is never ticked.
            c.IsSelected = wanted.Contains(c.Type) && !c.Support.IsUnavailable;
        }

        // When nothing requested survived, every available category is ticked instead, so
        // GoPrepare and StartFromChoose stay usable.
        if (!Categories.Any(c => c.IsSelected))
        {
            foreach (var c in Categories)
            {
                c.IsSelected = !c.Support.IsUnavailable;
            }
        }

        // A request for the agent is honoured only when the companion package can be installed.
        if (req.UseAgent && CanUseCompanion)
        {
            UseCompanionApp = true;
        }

        // The category ticks and UseCompanionApp changed above, so the hint and the command state
        // are refreshed explicitly.
        OnPropertyChanged(nameof(ShowAgentHint));
        OnPropertyChanged(nameof(ShowAgentHintNote));
        GoPrepareCommand.NotifyCanExecuteChanged();
        // A password is needed to read these backups: open that part when this is the way it was reached.
        ShowAdvanced = req.FocusWhatsAppKey;
        Step = ScanStep.Mode;
    }

    public bool IsRawMode => SelectedMode == ScanMode.Raw;

    /// <summary>A half-typed password must not outlive the page it was typed on, decrypted recovery
    /// data included: leaving the flow clears it too.</summary>
    public event EventHandler? BackupPasswordCleared;
    /// <summary>
    /// The key is offered for live non-Apple devices (ImportedKind null) and for camera or text
    /// imports only.
    /// </summary>
    public bool ShowWhatsAppKey => Device is { IsApple: false, Model.ImportedKind: null or ImportedSourceKind.Camera or ImportedSourceKind.Texts };

    [RelayCommand]
    private void BrowseWhatsAppKey()
    {
        if (Shell.PickFile("Choose WhatsApp's key file", Loc.Label("WhatsApp key file|key;encrypted_backup.key;*.key|All files|*.*"), WhatsAppKeyFile) is { } path)
        {
            WhatsAppKeyFile = path;
        }
    }

    [RelayCommand]
    private void ClearWhatsAppKeyFile() => WhatsAppKeyFile = null;

    /// <summary>Clears every backup password the window holds. Raises <see cref="BackupPasswordCleared"/>
    /// too, so decrypted recovery data is dropped with the passwords: hiding it would still leave the
    /// messages lying in a hidden page.</summary>
    private void ClearBackupPassword()
    {
        // All values are cleared before the event is raised, so handlers never see a password
        // still set.
        BackupPassword = "";
        WhatsAppKey = "";
        WhatsAppKeyFile = null;
        BackupPasswordCleared?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ToggleAdvanced() => ShowAdvanced = !ShowAdvanced;

    /// <summary>True when every category that can be ticked is ticked; setting it ticks or clears them all.</summary>
    public bool AllSelected
    {
        // False when nothing can be ticked, so an empty or fully unavailable list never reads as
        // "all selected".
        get => Categories.Any(c => c.CanTick) && Categories.Where(c => c.CanTick).All(c => c.IsSelected);
        set
        {
            foreach (var c in Categories)
            {
                // Categories that cannot be ticked always end up cleared, even when selecting all.
                c.IsSelected = value && c.CanTick;
            }

            OnCategoryTicksChanged();
        }
    }

    /// <summary>
    /// Ticked categories counted against offered ones, shown as "3 of 12".
    /// </summary>
    public string GroupsText => Loc.F("{0} of {1}", Categories.Count(c => c.IsSelected), Categories.Count(c => c.IsOffered));

    public string StartButtonText => IsChecking ? Loc.Label("Checking…") : Loc.F("Start {0}", ModeTitle);

    /// <summary>The ticks changed: refresh everything that shows or depends on them.</summary>
    private void OnCategoryTicksChanged()
    {
        OnPropertyChanged(nameof(CategoriesSummary));
        OnPropertyChanged(nameof(ShowAgentHint));
        OnPropertyChanged(nameof(ShowAgentHintNote));
        OnPropertyChanged(nameof(SelectedCountText));
        OnPropertyChanged(nameof(AllSelected));
        OnPropertyChanged(nameof(GroupsText));
        GoPrepareCommand.NotifyCanExecuteChanged();
        StartFromChooseCommand.NotifyCanExecuteChanged();
    }

    public bool CanPause => IsRunning && !IsMulti;

    public int ConnectedCount => Store.Count;

    public bool IsBusy => IsRunning || IsPaused;

    public bool IsResuming => _resumeFrom is not null;
    public string ResumeText => _resumeFrom is { } c
        ? Loc.F("Continuing the {0} saved {1:g} ({2:N0} items so far). Finished stages are not repeated.", ModeName(c.Mode), c.UpdatedUtc.LocalDateTime, c.ArtifactsSoFar)
        : "";

    /// <summary>
    /// Source and Mode share the first indicator, and any other step (no device, failed) also falls
    /// back to 0.
    /// </summary>
    public int StepIndex => Step switch { ScanStep.Source or ScanStep.Mode => 0, ScanStep.Categories => 1, ScanStep.Prepare => 2, ScanStep.Running => 3, ScanStep.Completed => 4, _ => 0 };
    public string ModeTitle => ModeName(SelectedMode);

    public string ModeDescription => SelectedMode switch
    {
        ScanMode.Quick => Loc.T("Every readable file listed as a folder tree, plus existing backups. Files are copied and verified when you save them."),
        ScanMode.Deep => Loc.T("Every readable file listed, and every database (with its write-ahead log and rollback journal), cache, thumbnail store, backup and app export analysed; deleted records are rebuilt. Files are copied and verified when you save them."),
        _ => Loc.T("A search by content inside every readable file, and of whole memory cards and rooted phones, for lost photos, videos, audio and documents. Raw Scan shows only these four categories."),
    };

    public string RawReach
    {
        get
        {
            var d = Device;
            return d is null ? "" : d.Model.Platform switch
            {
                MobilePlatform.StorageCard => Loc.T("To search the whole card, first make a copy of it: use Image this card below."),
                MobilePlatform.ImportedDevice => Loc.T("Opened backups, exports and images are read completely in every scan mode; Deep Scan also rebuilds deleted database records."),
                MobilePlatform.Android when d.Model.Capabilities.IsRooted => Loc.T("This phone is rooted by its owner: Raw Scan can also image and search its internal storage (turn on Image internal storage)."),
                _ => Loc.T("This phone's internal storage is encrypted and cannot be searched directly. Raw Scan searches inside every file it can read instead."),
            };
        }
    }

    /// <summary>A rooted Android phone not reached through MTP: its internal storage can be imaged.</summary>
    public bool CanImageDevice => Device is { IsAndroid: true, Model.Capabilities.IsRooted: true, Model.MtpShellPath: null };

    public static string ModeName(ScanMode m) => m switch { ScanMode.Quick => Loc.Label("Quick Scan"), ScanMode.Deep => Loc.Label("Deep Scan"), _ => Loc.Label("Raw Scan") };

    /// <summary>One line for the confirmation: what will be searched.</summary>
    public string CategoriesSummary
    {
        get
        {
            var picked = Categories.Where(c => c.IsSelected).ToList();
            // Compares counts only: every offered category ticked reads as "All categories".
            if (picked.Count == Categories.Count(c => c.IsOffered))
            {
                return Loc.Label("All categories");
            }

            return picked.Count == 0 ? Loc.Label("None selected") : string.Join(", ", picked.Select(c => c.Title));
        }
    }

    /// <summary>The sources behind this scan, as words: the device itself, plus saved backups
    /// and/or a memory-card image when those are part of it.</summary>
    public string SourcesSummary
    {
        get
        {
            var parts = new List<string> { Device?.IsImported == true ? Device.TypeText
                : Device?.IsApple == true ? Loc.Label("Device backup") : Loc.Label("Device storage") };
            if (IncludeBackups)
            {
                parts.Add(Loc.Label("local backups"));
            }

            // The image counts as a source only when it is turned on and a path is set.
            if (UseRawImage && !string.IsNullOrWhiteSpace(RawImagePath))
            {
                parts.Add(Loc.Label("card image"));
            }

            return string.Join(" + ", parts);
        }
    }

    /// <summary>
    /// A resumed scan keeps its own folder; otherwise the folder picked for this scan is used, then
    /// the device folder, named "device" when there is no id.
    /// </summary>
    public string OutputDirectory => _resumeFrom?.OutputDirectory ?? _scanFolder ?? DeviceFolder(Device?.DeviceId ?? "device");

    /// <summary>One folder per device, under the output folder, for all its scans.</summary>
    private string DeviceFolder(string deviceId) => Path.Combine(_settings.OutputDirectory, SafeName(deviceId));

    /// <summary>Where the exports and copies will go when not changed by hand: a fresh folder per
    /// scan day, beside the saved scans.</summary>
    public string AutoSaveFolder => Path.Combine(OutputDirectory, "Recovered " + DateTime.Now.ToString("yyyy-MM-dd"));

    /// <summary>Where the recovered copies of this scan's records will go: the dated folder
    /// by default, a chosen folder when picked by hand.</summary>
    public string SaveFolderText => ChooseFolderManually && !string.IsNullOrWhiteSpace(ManualSaveFolder) ? ManualSaveFolder : AutoSaveFolder;

    [RelayCommand]
    private void BrowseSaveFolder()
    {
        if (Shell.PickFolder(Loc.T("Choose where to save everything found"), SafeRoot(ManualSaveFolder ?? OutputDirectory)) is { } folder)
        {
            ManualSaveFolder = folder;
            ChooseFolderManually = true;
        }
    }

    /// <summary>The root of a path, for the folder picker to start from; null when there is none.</summary>
    private static string? SafeRoot(string path)
    {
        // Any failure reading the root gives null, so the picker opens at its default place.
        try { return string.IsNullOrWhiteSpace(path) ? null : Path.GetPathRoot(path); }
        catch { return null; }
    }

    [RelayCommand]
    private async Task CreateImage() => await _dialogs.ShowAsync(new CreateImageViewModel(_dialogs, _imports, _state));

    /// <summary>A scan into its own folder, so starting another one never mixes the two results;
    /// anything MRP-Agent collected for the device is copied into it.</summary>
    private string NewScanFolder(string deviceId)
    {
        // The name is precise to the second. A second scan in the same second gets " (2)", then "
        // (3)", and so on.
        var folder = Path.Combine(DeviceFolder(deviceId), $"Scan {DateTime.Now:yyyy-MM-dd HHmmss}");
        for (var n = 2; Directory.Exists(folder); n++)
        {
            folder = Path.Combine(DeviceFolder(deviceId), $"Scan {DateTime.Now:yyyy-MM-dd HHmmss} ({n})");
        }

        // Everything collected by MRP-Agent for this device is copied into the scan folder too.
        var staging = Path.Combine(DeviceFolder(deviceId), "companion-bundle");
        if (Directory.Exists(staging))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
                {
                    // The relative path keeps the bundle's subfolders under the scan folder's own
                    // "companion-bundle".
                    var dest = Path.Combine(folder, "companion-bundle", Path.GetRelativePath(staging, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // Existing files are not overwritten. A clash throws IOException, which stops
                    // the copy at that file.
                    File.Copy(file, dest, overwrite: false);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed copy only warns: the scan folder is still returned and the scan goes on
                // without the rest of the bundle.
                AddLog("The collected MRP-Agent export could not be added to this scan", LogKind.Warning, ex.Message);
            }
        }

        return folder;
    }

    /// <summary>The phone changed: rebuild what depends on it. A running scan keeps its own.</summary>
    private void OnSelectedDeviceChanged()
    {
        // While a scan runs or is paused, its device, categories and step stay as they are.
        if (IsBusy)
        {
            return;
        }

        var previous = Device?.DeviceId;
        // Falling back to the first ready device happens only on the Source step; elsewhere a
        // device that is gone leaves none.
        Device = Store.Find(_state.SelectedDevice) ?? (Step == ScanStep.Source ? Store.Devices.FirstOrDefault(d => d.IsReady) : null);
        // The shared selection is written only when it differs, so an unchanged device does not
        // raise it again.
        if (Device is not null && _state.SelectedDevice?.DeviceId != Device.DeviceId)
        {
            _state.SelectedDevice = Device.Model;
        }

        var changed = previous != Device?.DeviceId;
        // Categories are rebuilt for a new device, or when none were built yet.
        if (changed || Categories.Count == 0)
        {
            BuildCategories();
        }

        if (Device is null)
        {
            Step = ScanStep.NoDevice;
        }
        else if (Step is ScanStep.Source or ScanStep.Failed)
        {
            Step = ScanStep.Source;
        }
        else if (changed && Step is ScanStep.Prepare or ScanStep.Running)
        {
            Step = ScanStep.Mode;
        }

        // Any pending resume is dropped on every device refresh, even when the device stayed the
        // same.
        _resumeFrom = null;
        // A different device gets its own scan folder.
        if (changed)
        {
            _scanFolder = null;
        }

        OnPropertyChanged(nameof(IsResuming));
    }

    /// <summary>A phone that has not accepted this computer yet: the Android approval dialog is on its
    /// screen.</summary>
    public bool WaitingForAllow => Device?.Model.ConnectionState == ConnectionState.Unauthorized;

    private void BuildCategories()
    {
        Categories.Clear();
        // Raised before the early return, so the approval notice also updates when the device is
        // gone.
        OnPropertyChanged(nameof(WaitingForAllow));
        if (Device is null)
        {
            return;
        }

        // Remembers the connection state and access level these categories were built for.
        _categoriesBuiltFor = (Device.Model.ConnectionState, Device.Model.AccessLevel);
        _tickBeforeRaw.Clear();
        foreach (var s in Device.Support)
        {
            // Whether a category is offered depends on the current mode.
            var offered = ResultCategories.ShownIn(SelectedMode, s.Type);
            var option = new CategoryOption
            {
                Type = s.Type,
                Support = s,
                Description = Describe(s.Type),
                IsOffered = offered,
                WaitingForAllow = WaitingForAllow,
                IsSelected = offered && s.Level != SupportLevel.Unavailable,
            };
            // Each option reports its own tick changes, so ticking one box refreshes the summaries
            // and commands.
            option.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CategoryOption.IsSelected))
                {
                    OnCategoryTicksChanged();
                }
            };
            Categories.Add(option);
        }

        // One refresh after the rebuild, which also covers a device with no categories.
        OnCategoryTicksChanged();
    }

    private static string Describe(ArtifactType t) => t switch
    {
        ArtifactType.Photos => Loc.Label("Camera, screenshots"),
        ArtifactType.Videos => Loc.Label("Camera, downloads"),
        ArtifactType.Audio => Loc.Label("Voice notes, recordings"),
        ArtifactType.Documents => Loc.Label("PDF, Office files"),
        ArtifactType.ChatApps => Loc.Label("WhatsApp, Telegram"),
        ArtifactType.Messages => Loc.Label("SMS, MMS"),
        ArtifactType.Contacts => Loc.Label("Numbers, e-mails"),
        ArtifactType.CallHistory => Loc.Label("Call history"),
        ArtifactType.WebHistory => Loc.Label("History and bookmarks"),
        ArtifactType.Calendar => Loc.Label("Notes, calendar, browser"),
        ArtifactType.Notes => Loc.Label("Notes and memos"),
        ArtifactType.Tasks => Loc.Label("Events and tasks"),
        ArtifactType.EmailAccounts => Loc.Label("Mail files and exported mailboxes"),
        ArtifactType.Location => Loc.Label("Photo locations and location history"),
        ArtifactType.SystemInfo => Loc.Label("Device info, SIM, Wi-Fi, accounts, apps, usage, logs"),
        _ => "",
    };

    [RelayCommand]
    private void ChangeDevice()
    {
        _state.Navigate(Page.Devices);
    }

    [RelayCommand]
    private void GoMode()
    {
        Step = ScanStep.Mode;
    }

    [RelayCommand]
    private void GoCategories()
    {
        Step = ScanStep.Mode;
    }

    [RelayCommand(CanExecute = nameof(CanGoPrepare))]
    private async Task StartFromChooseAsync()
    {
        // Guards against a second start while checks or a scan are under way.
        if (IsChecking || IsBusy)
        {
            return;
        }

        ShowAdvanced = false;
        OnPropertyChanged(nameof(OutputDirectory));
        // When the checks block the start, the Prepare step is shown so the reason is visible.
        await RunChecksAsync();
        if (!CanStart)
        {
            Step = ScanStep.Prepare;
            return;
        }

        await StartScanAsync();
    }

    private bool CanGoPrepare => Categories.Any(c => c.IsSelected);

    [RelayCommand(CanExecute = nameof(CanGoPrepare))]
    private async Task GoPrepareAsync()
    {
        Step = ScanStep.Prepare;
        OnPropertyChanged(nameof(CategoriesSummary));
        OnPropertyChanged(nameof(SourcesSummary));
        OnPropertyChanged(nameof(OutputDirectory));
        await RunChecksAsync();
    }

    [RelayCommand]
    private void SelectAllCategories() => AllSelected = !AllSelected;

    [RelayCommand]
    private void BrowseImage()
    {
        if (Shell.PickFile("Choose a removable-card image", Loc.Label("Disk images|*.img;*.dd;*.bin;*.raw;*.001|All files|*.*"), RawImagePath) is not { } path)
        {
            return;
        }

        RawImagePath = path;
        UseRawImage = true;
        OnPropertyChanged(nameof(SourcesSummary));
    }

    public bool CanImageCard => Device is { IsStorage: true } && !IsImaging;

    /// <summary>Copies the card's raw bytes into an image file and uses that file for the scan
    /// from then on.</summary>
    [RelayCommand(CanExecute = nameof(CanImageCard))]
    private async Task ImageCardAsync()
    {
        // The card's SerialNumber holds its drive, such as "E:"; at least two characters are
        // required.
        if (Device is not { IsStorage: true } d || d.Model.SerialNumber is not { Length: >= 2 } drive)
        {
            return;
        }

        // Only the drive letter is passed on, such as "E" from "E:".
        var letter = drive[..1];
        if (!await _dialogs.ConfirmAsync("Image this card",
                Loc.F("GalteNia Pro will make a read-only copy of the whole card {0} so deleted files can be found. ", d.DisplayName)
                + Loc.T("Windows will ask for administrator approval for this step only."),
                Loc.Label("Create image"), "Cancel", destructive: false))
        {
            return;
        }

        // The file name carries the letter and the time, as in card-E-yyyyMMdd-HHmmss.img, so
        // repeated images do not collide.
        var file = Path.Combine(OutputDirectory, $"card-{letter}-{DateTime.Now:yyyyMMdd-HHmmss}.img");
        IsImaging = true;
        ImagingStatus = Loc.Label("Imaging…");
        try
        {
            var progress = new Progress<ImagingProgress>(p => ImagingStatus = CreateImageViewModel.ProgressText(p));
            // An unknown card size is passed as 0.
            var made = await VolumeImager.ImageAsync(letter, file, d.Model.TotalStorageBytes ?? 0, progress);
            // On failure the error is shown in the status, and the earlier image path and
            // UseRawImage stay as they were.
            if (made.IsFailure)
            {
                ImagingStatus = Localization.UserText.Plain(made.Error);
                return;
            }

            RawImagePath = made.Value;
            UseRawImage = true;
            // The size reported is the written file's length, not the card's stated capacity.
            ImagingStatus = Loc.F("Card copy ready: {0}.", BytesToTextConverter.Format(new FileInfo(made.Value).Length));
            OnPropertyChanged(nameof(SourcesSummary));
        }
        finally
        {
            // Always reset, even on failure or an exception, so CanImageCard turns true again.
            IsImaging = false;
        }
    }
}
