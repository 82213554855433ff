using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Abstractions;
using GalteNia.Devices.Storage;

namespace GalteNia.App.ViewModels;

/// <summary>
/// "Create an image of a drive": pick a physical drive, copy it block-for-block (read-only, with
/// administrator approval and a SHA-256 hash) to a .img file, then recover from that file like any
/// other imported source.
/// </summary>
public sealed partial class CreateImageViewModel : ObservableObject
{
    private readonly DialogService _dialogs;
    private readonly IImportedSourceHost _imports;
    private readonly AppState _state;
    private CancellationTokenSource? _cts;

    public CreateImageViewModel(DialogService dialogs, IImportedSourceHost imports, AppState state)
    {
        _dialogs = dialogs;
        _imports = imports;
        _state = state;
        Refresh();
    }

    /// <summary>The drives offered for imaging.</summary>
    public ObservableCollection<DiskDrive> Drives { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private DiskDrive? _selected;
    [ObservableProperty] private bool _isImaging;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _status = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    private string? _createdPath;

    /// <summary>Whether any disk could be listed at all.</summary>
    public bool HasDrives => Drives.Count > 0;
    /// <summary>Whether an image was produced.</summary>
    public bool IsDone => CreatedPath is not null;

    /// <summary>Rescan which drives exist (enumeration needs no elevation; only imaging does).</summary>
    [RelayCommand]
    private void Refresh()
    {
        Drives.Clear();
        try { foreach (var drive in DiskDrives.List()) Drives.Add(drive); }
        catch (Exception ex) when (ex is System.Management.ManagementException or System.Runtime.InteropServices.COMException) { }
        OnPropertyChanged(nameof(HasDrives));
        // Pre-select the first non-system drive — imaging the system disk is possible but rarely
        // what someone holding "the device" means.
        Selected ??= Drives.FirstOrDefault(d => !d.IsSystem) ?? Drives.FirstOrDefault();
    }

    private bool CanCreate => !IsImaging && Selected is not null;

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        var drive = Selected;
        if (drive is null) return;
        if (drive.IsSystem && !await _dialogs.ConfirmAsync(Loc.T("Image the Windows system disk?"),
                Loc.F("Disk {0} is the disk Windows runs from. Imaging it is allowed (read-only) but it is large and slow, and is usually not the device you want. Continue only if you are sure.", drive.Index),
                Loc.T("Image It Anyway"), "Cancel", true)) return;

        var suggested = $"{Clean(drive.Model)}-disk{drive.Index}-{DateTime.Now:yyyyMMdd-HHmmss}.img";
        var target = Shell.PickSaveFile(Loc.T("Save the drive image"), suggested,
            Loc.Label("Raw disk image|*.img;*.dd;*.raw|All files|*.*"));
        if (target is null) return;

        IsImaging = true;
        Status = Loc.T("Waiting for administrator approval…");
        // CanCreate reads IsImaging, which is not tied to the command by an attribute, so the
        // button must be re-queried by hand here and again in finally.
        CreateCommand.NotifyCanExecuteChanged();
        _cts = new CancellationTokenSource();
        // Progress<T> posts each report to the context it was created on, here the UI thread; p
        // runs from 0 to 1, so 0.42 shows as "Imaging… 42%".
        var progress = new Progress<double>(p => { Progress = p; Status = Loc.F("Imaging… {0:P0}", p); });
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the property and command updates
            // below and in finally run where WPF bindings expect them.
            var result = await VolumeImager.ImageDriveAsync(drive.Index, target, drive.SizeBytes, progress, _cts.Token).ConfigureAwait(true);
            // Status is cleared on failure so the stale approval or percentage text does not
            // remain; the finally block still resets the imaging state.
            if (result.IsFailure) { Status = ""; await _dialogs.AlertAsync(Loc.T("Could not create the image"), result.Error, isError: true); return; }
            CreatedPath = result.Value;
            // Forces the bar full even if the last report fell short of 1.
            Progress = 1;
            Status = Loc.F("Image created: {0} (a .sha256 hash was written next to it).", Path.GetFileName(CreatedPath));
        }
        finally
        {
            IsImaging = false;
            // Cleared to null after disposal so nothing later cancels a disposed source.
            _cts?.Dispose(); _cts = null;
            CreateCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanOpen => CreatedPath is not null;

    /// <summary>Mount the just-created image as a source and close, so recovery can start from it.</summary>
    [RelayCommand(CanExecute = nameof(CanOpen))]
    private async Task OpenAsync()
    {
        if (CreatedPath is null) return;
        var mounted = _imports.AddImportedSource(CreatedPath);
        if (mounted.IsFailure) { await _dialogs.AlertAsync(Loc.T("Could not open the image"), mounted.Error, isError: true); return; }
        _state.SelectedDevice = mounted.Value;
        _state.Navigate(Page.Scan);
        // Passing true tells the caller that an image was created and mounted.
        _dialogs.Close(true);
    }

    [RelayCommand]
    private void Close()
    {
        if (IsImaging) return;   // no closing mid-copy
        // The dialog result is true whenever an image exists, even if it was never opened.
        _dialogs.Close(CreatedPath is not null);
    }

    /// <summary>Safe base name: model without any characters illegal in a file name.</summary>
    private static string Clean(string? s)
    {
        // Example: a model of " Disk: X/1 " trims and strips ':' and '/' to "Disk X1".
        var chars = (s ?? "disk").Trim().Where(c => !Path.GetInvalidFileNameChars().Contains(c));
        var result = new string(chars.ToArray());
        return string.IsNullOrWhiteSpace(result) ? "disk" : result;
    }
}
