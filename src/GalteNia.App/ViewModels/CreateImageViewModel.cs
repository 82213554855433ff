/*
 * A view model that either copies a whole drive to an image file or re-hashes an existing image,
 * with one progress bar and one status line. Create first checks the chosen drive and destination,
 * then awaits VolumeImager and adds notes for unreadable sectors or a short image. Check runs
 * RawImager.VerifyAsync on a worker thread and records whether the SHA-256 matched. Both share one
 * cancellation source, which Stop and Close cancel, and every busy-state or path change
 * re-evaluates the commands. Open hands the finished image to the import host and switches the app
 * to the scan page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Abstractions;
using GalteNia.Devices.Storage;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// Saves an image of a drive to a file, or checks an existing image against the SHA-256 file beside it,
/// and then opens the image for recovery.
/// </summary>
public sealed partial class CreateImageViewModel : ObservableObject
{
    private readonly DialogService _dialogs;
    private readonly IImportedSourceHost _imports;
    private readonly AppState _state;
    /// <summary>
    /// Shared by create and check, which never overlap because both require IsBusy to be false.
    /// Create disposes and clears it when it finishes.
    /// </summary>
    private CancellationTokenSource? _cts;
    public ObservableCollection<DiskDrive> Drives { get; } = new();

    [ObservableProperty] private DiskDrive? _selected;
    /// <summary>
    /// Changing either busy flag raises IsBusy and re-evaluates the commands through the change
    /// hooks below.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isImaging;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isChecking;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string? _createdPath;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Heading))] private bool _isCheckMode;
    /// <summary>
    /// Null means no check result yet. It is cleared at the start of each create and each check.
    /// </summary>
    [ObservableProperty] private bool? _hashMatches;
    [ObservableProperty] private bool _hasWarning;

    public CreateImageViewModel(DialogService dialogs, IImportedSourceHost imports, AppState state)
    {
        _dialogs = dialogs;
        _imports = imports;
        _state = state;
        Refresh();
    }

    /// <summary>Creates the view model in check mode for an existing image and starts checking it.</summary>
    public static CreateImageViewModel ForCheck(DialogService dialogs, IImportedSourceHost imports, AppState state, string imagePath)
    {
        // The object initializer runs after the constructor, so Refresh has already filled Drives
        // by the time the path is set.
        var vm = new CreateImageViewModel(dialogs, imports, state)
        {
            IsCheckMode = true,
            CreatedPath = imagePath
        };
        vm.Status = Loc.F("{0} has a SHA-256 file beside it. Checking that the image is unchanged…",
            Path.GetFileName(imagePath));
        // This is started without being awaited, so ForCheck returns at once while hashing
        // continues. Calling it directly bypasses CanCheck.
        vm.CheckAsync();
        return vm;
    }

    // There is one progress bar, so only one thing runs at a time.
    public bool IsBusy => IsImaging || IsChecking;
    public bool HasDrives => Drives.Count > 0;

    /// <summary>True once there is an image to open.</summary>
    public bool IsDone => CreatedPath is not null;

    public string Heading => IsCheckMode ? Loc.T("Check a drive image") : Loc.T("Create a drive image");

    partial void OnSelectedChanged(DiskDrive? value) => CreateCommand.NotifyCanExecuteChanged();

    partial void OnIsImagingChanged(bool value) => NotifyCommands();

    partial void OnIsCheckingChanged(bool value) => NotifyCommands();

    partial void OnCreatedPathChanged(string? value)
    {
        OnPropertyChanged(nameof(IsDone));
        NotifyCommands();
    }

    /// <summary>Re-evaluates every command that depends on the busy state or the image.</summary>
    private void NotifyCommands()
    {
        CreateCommand.NotifyCanExecuteChanged();
        CheckCommand.NotifyCanExecuteChanged();
        OpenCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void Refresh()
    {
        Drives.Clear();
        try
        {
            foreach (var d in DiskDrives.List()) Drives.Add(d);
        }
        catch (Exception e) when (e is System.Management.ManagementException or System.Runtime.InteropServices.COMException)
        {
            // The list keeps the drives found so far.
        }
        OnPropertyChanged(nameof(HasDrives));
        // An existing selection is kept. Otherwise the first non-system drive is chosen, then any
        // drive, or null when the list is empty.
        Selected ??= Drives.FirstOrDefault(d => !d.IsSystem) ?? Drives.FirstOrDefault();
    }

    // Not while something else runs.
    private bool CanCreate => !IsBusy && Selected != null;

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        if (Selected is not { } drive) return;

        // Imaging the system disk is allowed, but it needs an explicit yes.
        if (drive.IsSystem && !await _dialogs.ConfirmAsync(Loc.T("Image the Windows system disk?"),
                Loc.F("Disk {0} is the disk Windows runs from. Imaging it is allowed (read-only) but it is large and slow, and is usually not the device you want. Continue only if you are sure.", drive.Index),
                Loc.T("Image It Anyway"), "Cancel", destructive: true)) return;

        // The name is built from the cleaned model, the disk index and a local timestamp in
        // yyyyMMdd-HHmmss form, with an .img extension.
        var defaultName = $"{Clean(drive.Model)}-disk{drive.Index}-{DateTime.Now:yyyyMMdd-HHmmss}.img";
        var dest = Shell.PickSaveFile(Loc.T("Save the drive image"), defaultName,
            Loc.Label("Raw disk image|*.img;*.dd;*.raw|All files|*.*"));
        if (dest is null) return;
        // An image never lands on the disk it images, and there must be room for it.
        if (await PlaceProblemAsync(drive, dest)) return;

        // This text stays visible until the first progress report replaces it.
        IsImaging = true;
        HashMatches = null;
        HasWarning = false;
        Progress = 0;
        Status = Loc.T("Waiting for administrator approval…");
        _cts = new CancellationTokenSource();
        // Progress<T> posts reports to the context it was created on, so the setters below run on
        // the UI thread.
        var progress = new Progress<ImagingProgress>(p =>
        {
            // A late report after stopping must not move the bar on.
            if (!IsImaging || _cts?.IsCancellationRequested == true) return;
            Progress = p.Fraction;
            Status = ProgressText(p);
        });

        try
        {
            // ConfigureAwait(true) resumes on the UI context, so the property setters that follow
            // are raised there.
            var result = await VolumeImager.ImageDriveAsync(drive.Index, dest, drive.SizeBytes, progress, _cts.Token)
                .ConfigureAwait(true);
            if (result.IsFailure)
            {
                Progress = 0;
                // After Stop, the imager's error replaces the stopping message with no dialog. Any
                // other failure clears the status and shows an alert.
                if (_cts.IsCancellationRequested) { Status = Loc.T(result.Error); return; }
                Status = "";
                await _dialogs.AlertAsync(Loc.T("Could not create the image"), Loc.T(result.Error), isError: true);
                return;
            }

            // Setting the path raises IsDone and enables Open and Check.
            CreatedPath = result.Value;
            Progress = 1;
            var size = SafeLength(CreatedPath);
            var done = Loc.F("Image created: {0} ({1}). A .sha256 hash was written next to it.", Path.GetFileName(CreatedPath), BytesToTextConverter.Format(size));
            var notes = new List<string>();
            var unreadable = VolumeImager.UnreadableSummary(CreatedPath);
            if (unreadable is not null)
                notes.Add(Loc.F("Some sectors could not be read and are zeros in the image. The list is in {0}.", Path.GetFileName(VolumeImager.UnreadableFile(CreatedPath))) + " " + unreadable);
            // A shortfall of more than 1 MiB (1048576 bytes) is reported. For example, a
            // 32,000,000,000-byte drive that gives 31,998,000,000 bytes is 2,000,000 short, so the
            // note appears. SafeLength returning 0 also triggers it.
            if (drive.SizeBytes > 0 && size + 1048576 < drive.SizeBytes)
                notes.Add(Loc.F("The drive gave {0} of {1}. It may have been removed or it stopped answering.",
                    BytesToTextConverter.Format(size), BytesToTextConverter.Format(drive.SizeBytes)));
            HasWarning = notes.Count > 0;
            // The success message comes first, followed by any notes, all joined by spaces.
            Status = string.Join(" ", notes.Prepend(done));
        }
        finally
        {
            // Clearing the flag re-enables the commands. Nulling the source makes a later Stop
            // return early.
            IsImaging = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>False when the picked place is fine; otherwise explains and refuses.</summary>
    private async Task<bool> PlaceProblemAsync(DiskDrive drive, string dest)
    {
        // The destination's disk index is compared with the source's, so a file on any volume of
        // the same disk is refused.
        if (DiskDrives.DiskIndexOf(dest) == drive.Index)
        {
            await _dialogs.AlertAsync(Loc.T("Choose another drive for the image"),
                Loc.T("The image cannot be saved on the drive that is being imaged. Pick a folder on another drive."), isError: true);
            return true;
        }
        try
        {
            // This check is skipped when the drive size is unknown (0) or the path has no root.
            // The catch below swallows path and drive errors, so the method returns false and
            // imaging goes ahead.
            var root = Path.GetPathRoot(Path.GetFullPath(dest));
            if (drive.SizeBytes > 0 && !string.IsNullOrEmpty(root))
            {
                var free = new DriveInfo(root).AvailableFreeSpace;
                // The 64 << 20 term is a 64 MiB margin. A 16 GiB drive needs 16 GiB plus 64 MiB
                // free on the target volume.
                if (free < drive.SizeBytes + (64 << 20))
                {
                    await _dialogs.AlertAsync(Loc.T("Not enough free space"),
                        Loc.F("The image needs {0}, but {1} has {2} free. Pick a folder on a drive with more space.",
                            BytesToTextConverter.Format(drive.SizeBytes), root.TrimEnd('\\'), BytesToTextConverter.Format(free)), isError: true);
                    return true;
                }
            }
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException) { }
        return false;
    }

    internal static string ProgressText(ImagingProgress p)
    {
        var parts = new List<string> { Loc.F("Imaging… {0:P0}", p.Fraction) };
        // Speed is shown only at 1 byte per second or more, truncated to whole bytes. Time left is
        // shown only when the imager supplies an estimate.
        if (p.BytesPerSecond >= 1 / 1.0) parts.Add(BytesToTextConverter.Format((long)p.BytesPerSecond) + "/s");
        if (p.Left is { } left) parts.Add(Loc.F("{0} left", TimeText(left)));
        return string.Join(" · ", parts);
    }

    internal static string TimeText(TimeSpan t)
    {
        // For example, 90 minutes gives "1 h 30 min", 61 seconds rounds up to "2 min", and
        // anything under a second, including zero, shows "1 s".
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes} min";
        if (t.TotalMinutes >= 1) return $"{(int)Math.Ceiling(t.TotalMinutes)} min";
        return $"{Math.Max(1, (int)Math.Ceiling(t.TotalSeconds))} s";
    }

    private bool CanStop => IsBusy;

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop()
    {
        if (_cts is null) return;
        _cts.Cancel();
        // The message depends on which operation the token belongs to.
        Status = IsImaging ? Loc.T("Stopping… the part image will be deleted.") : Loc.T("Check stopped.");
    }

    // Only an image with a .sha256 file beside it can be checked.
    private bool CanCheck => !IsBusy && CreatedPath is { } p && File.Exists(p + ".sha256");

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckAsync()
    {
        if (CreatedPath is not { } path) return;
        IsChecking = true;
        Progress = 0;
        HashMatches = null;
        Status = Loc.F("Checking the image… {0:P0}", 0.0);
        _cts = new CancellationTokenSource();
        // The token is read once, so the callback and the worker use this check's token.
        var ct = _cts.Token;
        var started = DateTime.UtcNow;
        var progress = new Progress<double>(f =>
        {
            if (!IsChecking || ct.IsCancellationRequested) return;
            Progress = f;
            var elapsed = (DateTime.UtcNow - started).TotalSeconds;
            // The remaining time is estimated as elapsed / f × (1 − f), but only after 1% of the
            // work and 2 seconds have passed. At f = 0.25 after 10 s, that gives 30 s left.
            var left = f > 0.01 && elapsed > 2 ? TimeSpan.FromSeconds(elapsed / f * (1 - f)) : (TimeSpan?)null;
            Status = Loc.F("Checking the image… {0:P0}", f) + (left is { } remaining ? " · " + Loc.F("{0} left", TimeText(remaining)) : "");
        });
        try
        {
            // A token cancelled before the worker starts makes Task.Run throw, which the catch
            // below reports as stopped.
            var matches = await Task.Run(() => RawImager.VerifyAsync(path, progress, ct), ct).ConfigureAwait(true);
            // A null result means the recorded hash could not be read, which is reported
            // separately from a mismatch.
            if (matches is null) { Status = ""; await _dialogs.AlertAsync(Loc.T("Not checked"), Loc.T("The checksum could not be read."), isError: true); return; }
            HashMatches = matches.Value;
            Progress = 1;
            Status = matches.Value
                ? Loc.T("The image matches its recorded checksum and has not been changed.")
                : Loc.T("This file is not the image that was checked: its SHA-256 is different.");
        }
        catch (OperationCanceledException) { Status = Loc.T("Check stopped."); }
        finally { IsChecking = false; }
    }

    private bool CanOpen => CreatedPath != null && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private async Task OpenAsync()
    {
        if (CreatedPath == null) return;
        // The imported source must be added successfully before it becomes the selected device and
        // the page changes. The dialog closes with true only on that path.
        var r = _imports.AddImportedSource(CreatedPath);
        if (r.IsFailure) { await _dialogs.AlertAsync(Loc.T("Could not open the image"), r.Error, isError: true); return; }
        _state.SelectedDevice = r.Value;
        _state.Navigate(Page.Scan);
        _dialogs.Close(result: true);
    }

    [RelayCommand]
    private void Close()
    {
        // Closing is ignored while imaging. During a check, it cancels the check before closing
        // with false.
        if (IsImaging) return;
        _cts?.Cancel();
        _dialogs.Close(result: false);
    }

    /// <summary>
    /// The length is 0 when the file cannot be read, and that value feeds the shortfall test in
    /// CreateAsync.
    /// </summary>
    private static long SafeLength(string path) { try { return new FileInfo(path).Length; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; } }

    /// <summary>A model string that is safe in a file name.</summary>
    private static string Clean(string s)
    {
        // A null model becomes "disk", and characters invalid in file names are removed, so
        // "WD/Blue" becomes "WDBlue". If nothing is left, "disk" is used.
        var c = new string((s ?? "disk").Trim().Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray());
        return string.IsNullOrWhiteSpace(c) ? "disk" : c;
    }
}
