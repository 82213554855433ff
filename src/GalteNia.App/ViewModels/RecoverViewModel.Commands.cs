using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using AppShell = GalteNia.App.Services.Shell;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>One recovery, start to finish: pick what to recover, where to save it, watch it.</summary>
public sealed partial class RecoverViewModel : ObservableObject, IPageBack
{
    /// <summary>Scaled-down bitmap of an image file; the original size isn't needed to show a photo.</summary>
    internal static BitmapSource? DecodeImage(string path, int maxWidth)
    {
        try
        {
            // ReadWrite sharing lets the file open while another handle is still writing it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            var full = frame.PixelWidth;

            var orientation = 1;
            try
            {
                if (frame.Metadata is BitmapMetadata meta && meta.GetQuery("/app1/ifd/{ushort=274}") is ushort o) orientation = o;
            }
            catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException) { }

            // The decoder above has already read the stream, so rewind before the BitmapImage
            // reads it a second time.
            stream.Position = 0;
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad decodes everything inside EndInit. Without it the image would read lazily
            // from a stream that the using has already closed.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bi.StreamSource = stream;
            // Only shrink, never upscale. With only the width set, the height follows the aspect
            // ratio. The rotation is applied afterwards, so for orientations 6 and 8 maxWidth
            // limits the height as it is finally shown.
            if (full > maxWidth) bi.DecodePixelWidth = maxWidth;
            bi.EndInit();

            // Orientation values other than 3, 6 and 8 leave the bitmap as it was decoded.
            BitmapSource result = orientation switch
            {
                3 => new TransformedBitmap(bi, new RotateTransform(180)),
                6 => new TransformedBitmap(bi, new RotateTransform(90)),
                8 => new TransformedBitmap(bi, new RotateTransform(270)),
                _ => bi
            };
            // Frozen, so the bitmap can be handed from a worker thread to the UI.
            result.Freeze();
            return result;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException or OverflowException
            or System.Runtime.InteropServices.COMException or FileFormatException)
        {
            return null;
        }
    }


    //  Browse / preview                                              


    /// <summary>A read-only hexdump of the start of the underlying file.</summary>
    private async Task LoadHexAsync(ArtifactItem item, CancellationToken ct)
    {
        // Cleared first so the previous item's dump never shows under a new selection.
        HexDump = "";
        HexCaption = "";
        if (!item.HasFile)
        {
            HexCaption = item.IsNotCopied
                ? Loc.T("Not copied yet. Preview it first.")
                : Loc.T("A record, not a file.");
            return;
        }

        try
        {
            var path = item.Model.OutputPath!;
            var (dump, shown, total) = await Task.Run(() => BuildHex(path));
            if (!ReferenceEquals(Selected, item)) return; // user moved on while we read the disk

            HexDump = dump;
            HexCaption = shown < total
                ? Loc.F("Read-only · first {0} of {1}", BytesToTextConverter.Format(shown), BytesToTextConverter.Format(total))
                : Loc.F("Read-only · {0}", BytesToTextConverter.Format(total));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            HexCaption = Loc.F("The file could not be read: {0}", UserText.Reason(ex.Message));
        }
    }

    private static (string Dump, int Shown, long Total) BuildHex(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var total = fs.Length;
        // Capped at 4 KiB. An empty file gives an empty buffer and an empty dump.
        var buf = new byte[Math.Min(HexBytes, total)];
        // A single Read may return fewer bytes than asked for, so the count actually read is what
        // gets dumped and reported as shown.
        var bytesRead = fs.Read(buf, 0, buf.Length);

        var sb = new StringBuilder(bytesRead * 4);
        // 8 bytes per row. A full 4096-byte buffer gives 512 rows, and the last row starts at
        // 00000FF8.
        for (var row = 0; row < bytesRead; row += 8)
        {
            sb.Append(row.ToString("X8", CultureInfo.InvariantCulture)).Append("  ");
            for (var i = 0; i < 8; i++)
            {
                // Short final rows are padded so the text column stays aligned.
                if (row + i < bytesRead)
                    sb.Append(buf[row + i].ToString("X2", CultureInfo.InvariantCulture)).Append(' ');
                else
                    sb.Append("   ");
            }
            sb.Append(' ');
            for (var i = 0; i < 8 && row + i < bytesRead; i++)
            {
                var b = buf[row + i];
                // Only printable ASCII (32 to 126) is shown; every other byte becomes a dot.
                sb.Append(b is >= 32 and < 127 ? (char)b : '.');
            }
            sb.Append('\n');
        }
        return (sb.ToString(), bytesRead, total);
    }

    private static async Task<string?> ReadTextAsync(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // At most 64 KiB. A multibyte character cut off at the end decodes as a replacement
            // character.
            var buf = new byte[Math.Min(65536L, fs.Length)];
            var n = await fs.ReadAsync(buf.AsMemory());
            return Encoding.UTF8.GetString(buf, 0, n);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    [RelayCommand]
    private void OpenFile(ArtifactItem? item)
    {
        AppShell.OpenFile((item ?? Selected)?.Model.OutputPath);
    }

    [RelayCommand]
    private void RevealFile(ArtifactItem? item)
    {
        AppShell.RevealFile((item ?? Selected)?.Model.OutputPath);
    }

    [RelayCommand]
    private void PreviewItem(ArtifactItem? item)
    {
        if (item is not null)
            Selected = item;
    }

    [RelayCommand]
    private void ToggleItem(ArtifactItem? item)
    {
        if (item is not null)
            item.IsSelected = !item.IsSelected;
    }

    [RelayCommand]
    private void Previous() => Move(-1);

    [RelayCommand]
    private void Next() => Move(1);

    private void Move(int delta)
    {
        var view = ItemsView.Cast<ArtifactItem>().ToList();
        if (view.Count == 0) return;
        // With no selection, Next and Previous both land on the first item. Clamp stops at either
        // end rather than wrapping.
        var i = Selected is null ? -1 : view.IndexOf(Selected);
        Selected = view[Math.Clamp(i + delta, 0, view.Count - 1)];
    }

    [RelayCommand]
    private void SelectAllVisible()
    {
        // Suppressed so that UpdateSelection runs once, not once per item. Only the items in the
        // view are ticked, while ClearSelection clears all of them.
        _suppressSelectionUpdates = true;
        foreach (var it in ItemsView.Cast<ArtifactItem>())
            it.IsSelected = true;
        _suppressSelectionUpdates = false;
        UpdateSelection();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        _suppressSelectionUpdates = true;
        foreach (var it in _all) it.IsSelected = false;
        _suppressSelectionUpdates = false;
        UpdateSelection();
    }

    [RelayCommand]
    private void NewScan() => _state.Navigate(Page.Scan);

    [RelayCommand]
    private void GoDevices() => _state.Navigate(Page.Devices);

    /// <summary>
    /// Hand-off from the Apple fallback's "save to a folder" button: select everything in the
    /// loaded backup, point the destination at the chosen folder, and run the recovery. The
    /// operator never sees the browse grid or the destination page (unless space is short).
    /// </summary>
    public async Task RecoverAllToAsync(string folder)
    {
        Load();
        if (_all.Count == 0) return;

        _suppressSelectionUpdates = true;
        foreach (var item in _all)
            item.IsSelected = true;
        _suppressSelectionUpdates = false;
        UpdateSelection();

        SaveAs = SaveKind.Files;
        // GoDestination only fills in a default when the path is blank, so this folder is used as
        // it is, without a stamped subfolder.
        DestinationPath = folder;
        GoDestination();

        if (Step != RecoverStep.Destination)
            return; // nothing actually got through the filters

        if (!HasEnoughSpace)
            return; // the operator has to see the warning and pick somewhere else

        await StartRecoveryAsync();
    }

    private bool CanGoDestination => SelectedCount > 0;

    [RelayCommand(CanExecute = nameof(CanGoDestination))]
    private void CopyFiles()
    {
        SaveAs = SaveKind.Files;
        GoDestination();
    }

    [RelayCommand(CanExecute = nameof(CanGoDestination))]
    private void SaveAsImage()
    {
        SaveAs = SaveKind.Image;
        GoDestination();
    }

    [RelayCommand(CanExecute = nameof(CanGoDestination))]
    private void GoDestination()
    {
        if (!_license.CanSave)
        {
            // Fire and forget, since the command is synchronous. Step stays where it is, which
            // also stops RecoverAllToAsync at its Step check.
            _ = PromptActivateToSaveAsync();
            return;
        }

        // Keep the checkbox order so each kind's first file is the one the operator saw first.
        _queue = _all.Where(i => i.IsSelected).ToList();
        Breakdown.Clear();

        // Bytes are the point of the list: "Call Logs 5" says nothing about which kind actually
        // fills the drive, and the free-space check below is in bytes.
        var total = _queue.Sum(q => q.SizeBytes);
        // Share falls back to item counts when every size is zero. For example, zero-byte groups
        // of 2 and 1 items get 66.7 and 33.3.
        foreach (var g in _queue.GroupBy(q => q.Category).OrderBy(g => ResultCategories.Order(g.Key)))
        {
            var bytes = g.Sum(x => x.SizeBytes);
            Breakdown.Add(new CategoryCount
            {
                Type = g.Key,
                Count = g.Count(),
                Bytes = bytes,
                Share = total > 0 ? bytes * 100.0 / total : g.Count() * 100.0 / _queue.Count
            });
        }

        // Drives has to be loaded before DefaultDestination and CheckSpace, since both read it.
        LoadDrives();
        if (string.IsNullOrWhiteSpace(DestinationPath))
            DestinationPath = DefaultDestination();
        CheckSpace();

        // These are computed from _queue and Breakdown, which don't raise change notifications.
        OnPropertyChanged(nameof(TotalSizeText));
        OnPropertyChanged(nameof(SelectedGroupCount));
        OnPropertyChanged(nameof(SelectedGroupsText));
        OnPropertyChanged(nameof(QueueHasRecords));
        Step = RecoverStep.Destination;
        // Started after Step is set, because a tick on any other step stops the timer.
        StartDriveWatch();
    }

    /// <summary>Scanning works on the trial, writing the recovered data out doesn't.</summary>
    private async Task PromptActivateToSaveAsync()
    {
        var go = await _dialogs.ConfirmAsync(Loc.Label("Activate to save"),
            Loc.T("The free trial scans and previews everything on the phone, but saving recovered data needs an active license. Activate GalteNia Pro to save your files."),
            Loc.Label("Activate"), Loc.Label("Not Now"), destructive: false);
        if (go) _state.Navigate(Page.License);
    }

    /// <summary>
    /// Local time to the second, so two calls within the same second give the same name.
    /// </summary>
    private static string StampedFolder() =>
        $"Recovered_{DateTime.Now:yyyyMMdd-HHmmss}";

    /// <summary>The default output folder when it sits on the roomiest drive that has room; otherwise a folder on that drive.</summary>
    private string DefaultDestination()
    {
        var dflt = Path.Combine(_settings.OutputDirectory, "Recovered", StampedFolder());
        var root = Drives.Where(d => d.HasRoom).OrderByDescending(d => d.Free).FirstOrDefault();
        if (root is null) return dflt;
        // Keep the configured folder if it is already on the roomiest drive (drive names compared
        // case-insensitively). Otherwise use a GalteNia folder at that drive's root.
        return SafeRoot(dflt)
            ?.Equals(root.Root, StringComparison.OrdinalIgnoreCase) == true
            ? dflt
            : Path.Combine(root.Root, "GalteNia", StampedFolder());
    }

    /// <summary>Fills Drives with the ready fixed, removable and network drives; HasRoom says whether the queue fits.</summary>
    private void LoadDrives()
    {
        var needed = _queue.Sum(q => Math.Max(0, q.SizeBytes));
        Drives.Clear();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network)) continue;
                Drives.Add(new DriveOption(d.Name, d.VolumeLabel, d.AvailableFreeSpace, d.TotalSize, d.DriveFormat, d.DriveType, d.AvailableFreeSpace >= needed));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Ready drive names and their free space in megabytes, to notice a drive coming, going or filling up.</summary>
    private static string DriveSignature()
    {
        var parts = new List<string>();
        foreach (var d in DriveInfo.GetDrives())
        {
            // Shifting right by 20 gives whole MiB, so a change under 1 MiB isn't noticed. For
            // example, 5,368,709,120 bytes gives 5120. Drives that throw are left out.
            try { if (d.IsReady) parts.Add($"{d.Name}|{d.AvailableFreeSpace >> 20}"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return string.Join(";", parts);
    }

    private void StartDriveWatch()
    {
        // Take the baseline now, so the first tick only reacts to a real change.
        _driveSignature = DriveSignature();
        // One timer per view model, reused, so repeated visits don't stack up tick handlers.
        _driveTimer ??= CreateDriveTimer();
        _driveTimer.Start();
    }

    private DispatcherTimer CreateDriveTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        t.Tick += (_, _) =>
        {
            // The timer stops itself once the step leaves Destination, and StartDriveWatch
            // restarts it on the next visit.
            if (Step != RecoverStep.Destination) { t.Stop(); return; }
            var sig = DriveSignature();
            if (sig == _driveSignature) return;
            _driveSignature = sig;

            LoadDrives();
            // A drive that disconnected and took the save folder with it: aim somewhere that exists.
            var root = SafeRoot(DestinationPath);
            // An unparsable path (null root) is left for CheckSpace to report rather than being
            // replaced.
            if (root is not null && !Drives.Any(d => d.Root.Equals(root, StringComparison.OrdinalIgnoreCase)))
                DestinationPath = DefaultDestination();
            CheckSpace();
        };
        return t;
    }

    [RelayCommand]
    private void BackToBrowse() => Step = _all.Count > 0 ? RecoverStep.Browse : RecoverStep.Empty;

    /// <summary>Whether <see cref="StepBack"/> currently has somewhere to go.</summary>
    public bool CanStepBack => Step is RecoverStep.Destination or RecoverStep.Completed;

    /// <summary>Backs out of the destination or results screen to the item list.</summary>
    public void StepBack()
    {
        if (CanStepBack)
            BackToBrowse();
    }

    [RelayCommand]
    private void BrowseDestination()
    {
        var folder = AppShell.PickFolder("Choose where to save recovered files",
            SafeRoot(DestinationPath));
        if (folder is null) return;
        // A stamped subfolder is always added, so picking a folder never writes straight into it.
        DestinationPath = Path.Combine(folder, StampedFolder());
    }

    [RelayCommand]
    private void RefreshDrives()
    {
        LoadDrives();
        CheckSpace();
    }

    private void CheckSpace()
    {
        var root = SafeRoot(DestinationPath);
        var drive = Drives.FirstOrDefault(d => d.Root.Equals(root, StringComparison.OrdinalIgnoreCase));
        if (drive is not null && DestinationDrive != drive)
            DestinationDrive = drive;

        var needed = _queue.Sum(q => q.SizeBytes);
        if (drive is null)
        {
            DriveTotalText = DriveUsedText = SaveSizeText = FreeAfterText = "";
            DriveUsedFraction = SaveFraction = 0;
            // A path whose root isn't among Drives is still accepted if it resolves to a root,
            // just without space figures. A blank or unparsable path is refused.
            HasEnoughSpace = !string.IsNullOrWhiteSpace(DestinationPath) && root is not null;
            DestinationNote = HasEnoughSpace
                ? Loc.T("Free space on this location could not be checked.")
                : Loc.T("Choose a valid folder.");
            return;
        }

        DriveTotalText = Loc.F("{0} drive", BytesToTextConverter.Format(drive.Total));
        DriveUsedText = Loc.F("Used {0}", BytesToTextConverter.Format(drive.Total - drive.Free));
        SaveSizeText = Loc.F("This save {0}", BytesToTextConverter.Format(needed));
        // Clamped at zero so an oversized save doesn't show a negative figure.
        FreeAfterText = Loc.F("Free after {0}", BytesToTextConverter.Format(Math.Max(0, drive.Free - needed)));

        DriveUsedFraction = drive.Total > 0 ? (double)(drive.Total - drive.Free) / drive.Total : 0;
        // Capped at the free space so that the used and save bars together never pass 1.
        SaveFraction = drive.Total > 0 ? (double)Math.Min(needed, drive.Free) / drive.Total : 0;

        // 64 MiB headroom, and the comparison is strict. With 1024 MiB free, a 959 MiB save passes
        // (1024 > 1023), but a 960 MiB save fails.
        var margin = 64L << 20;
        HasEnoughSpace = drive.Free > needed + margin;
        DestinationNote = HasEnoughSpace
            ? Loc.F("{0} · needs about {1}", drive.FreeText, BytesToTextConverter.Format(needed))
            : Loc.F("Not enough space: needs {0}, {1} available.", BytesToTextConverter.Format(needed), BytesToTextConverter.Format(drive.Free));
    }

    public int SelectedGroupCount => Breakdown.Count;
    public string SelectedGroupsText => Breakdown.Count == 1
        ? Loc.T("1 group")
        : Loc.F("{0:N0} groups", Breakdown.Count);

    /// <summary>
    /// Whether the folder already holds a save: the files written with the report. Anything in
    /// it (a scheduled backup, screenshots, someone's downloads) is not a save and writing ours
    /// alongside that is normal, not something to ask about.
    /// </summary>
    internal static bool HoldsEarlierSave(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            if (!Directory.Exists(folder)) return false;
            return new[] { "manifest.csv", "report.html", "report.pdf", "Contacts.vcf", "Calendar.ics" }
                .Any(f => File.Exists(Path.Combine(folder, f)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Generated here too, so the offered name is the one that would actually be written.</summary>
    internal static string NextFreeFolder(string folder)
    {
        // Trailing separators are trimmed so the suffix attaches to the name. For example, D:\Out
        // becomes D:\Out (2), then D:\Out (3). Both file and folder names count as taken.
        var baseName = folder.TrimEnd('\\', '/');
        for (var n = 2; ; n++)
        {
            var candidate = $"{baseName} ({n})";
            if (!Directory.Exists(candidate) && !File.Exists(candidate)) return candidate;
        }
    }

    private static string? SafeRoot(string path)
    {
        // GetFullPath resolves relative paths against the current directory. Blank or malformed
        // paths give null.
        try { return string.IsNullOrWhiteSpace(path) ? null : Path.GetPathRoot(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    //  Recovering                                                     

    [RelayCommand(CanExecute = nameof(HasEnoughSpace))]
    private async Task StartRecoveryAsync()
    {
        var result = _state.LastResult;
        if (result is null || _queue.Count == 0) return;

        if (!_license.CanSave)
        {
            await PromptActivateToSaveAsync();
            return;
        }

        // Writing into a folder that already holds a save would replace that save's report and
        // lists; ask first, and offer the next free folder.
        if (!_resuming && HoldsEarlierSave(DestinationPath))
        {
            var suggested = NextFreeFolder(DestinationPath);
            var go = await _dialogs.ConfirmAsync(Loc.Label("This folder already has a saved recovery"),
                Loc.F("Saving here would replace that save's report and lists (report, manifest.csv, contacts and calendar files). Its recovered files are kept either way. Save into {0} instead?", suggested),
                Loc.Label("Save to New Folder"), Loc.Label("Go Back"), destructive: false);
            if (!go) return;
            // The suggestion is a sibling of the old folder, so it sits on the same drive the
            // space check used.
            DestinationPath = suggested;
        }

        CancelPreview();

        // Remember what they ticked for next time. Saved before anything that can fail, so a
        // cancelled or out-of-space run still restores the same choices.
        _settings.WriteHtmlReport = WriteHtml;
        _settings.WriteJsonReport = WriteJson;
        _settings.WritePdfReport = WritePdf;
        _settings.OpenFolderAfterRecovery = OpenFolderWhenDone;
        _settings.WriteRecordSpreadsheet = WriteSpreadsheet;
        _settings.WriteRecordPdfs = WriteRecordPdfs;
        _settings.Save();

        // Only the kinds they chose. The rest stay untouched on the phone.
        Queue.Clear();
        var n = 0;
        foreach (var item in _queue)
        {
            item.Status = RecoverStatus.Waiting;
            item.RecoveredPath = null;
            item.RecoveredDisplay = null;
            item.QueuePosition = ++n;
            Queue.Add(item);
        }

        foreach (var c in Breakdown) c.Done = 0;
        Log.Clear();
        SpeedSeries.Clear();
        Problems.Clear();
        DoneCount = 0;
        RecoverProgress = 0;
        _bytesDone = _lastBytes = 0;
        Current = _queue[0];
        _queue[0].Status = RecoverStatus.Recovering;
        _started = DateTime.Now;
        _cts = new CancellationTokenSource();

        Step = RecoverStep.Recovering;
        _timer.Start();

        // Captured once, so the whole run, including the image step, uses one folder even if
        // DestinationPath changes later.
        var destination = DestinationPath;
        AddLog("Recovery started", LogKind.Info, Loc.F("{0:N0} items → {1}", _queue.Count, destination));

        // Staging lives inside the destination (same volume), so a move is a rename, not a copy.
        // Items that still have to be fetched from the source are copied into it first.
        _staging = Path.Combine(destination, ".galtenia-staging");
        if (_queue.Any(q => q.Model.NeedsFetch))
        {
            // A non-null error means staging failed as a whole, and the run ends here. Individual
            // files that fail are handled below.
            var stageError = await CopyFromSourceAsync(_queue, _staging, _cts.Token, quiet: false);
            if (stageError is not null)
            {
                _timer.Stop();
                Complete(Result.Fail<string>(stageError), destination);
                return;
            }

            // A few files can still fail to copy. Recover everything else; say so, rather than
            // refusing the lot.
            foreach (var item in _queue.Where(q => q.IsNotCopied).ToList())
            {
                _queue.Remove(item);
                Queue.Remove(item);
                Serilog.Log.Warning("{Item} not copied: {Reason}", item.Name,
                    item.Model.Metadata.GetValueOrDefault("Copy failed") ?? "unknown");
                Problems.Add(Loc.F("{0}: not copied", item.Name));
            }

            if (_queue.Count == 0)
            {
                _timer.Stop();
                Complete(Result.Fail<string>(Loc.T("None of the selected items could be copied.")), destination);
                return;
            }

            // The item marked Recovering above may have been dropped as not copied, so the first
            // remaining item is marked again.
            Current = _queue[0];
            _queue[0].Status = RecoverStatus.Recovering;
        }

        // The export service walks result.Artifacts; hand it exactly what the operator chose.
        var subset = new RecoveryResult
        {
            DeviceId = result.DeviceId,
            DeviceName = result.DeviceName,
            Mode = result.Mode,
            StartedUtc = result.StartedUtc,
            CompletedUtc = result.CompletedUtc,
            Completed = result.Completed,
            Cancelled = result.Cancelled,
            AgentCollected = result.AgentCollected
        };
        subset.Artifacts.AddRange(_queue.Select(q => q.Model));
        subset.Warnings.AddRange(result.Warnings);

        var options = new ArtifactExportOptions
        {
            WriteManifest = true,
            WriteHtmlReport = WriteHtml,
            WriteJsonReport = WriteJson,
            WritePdfReport = WritePdf,
            PreserveFolderStructure = false,
            IncludeAttachments = true,
            DetailedReport = DetailedReport,
            SkipExisting = _resuming,
            MoveFromDirectory = _staging,
            WriteSpreadsheet = WriteSpreadsheet,
            WriteRecordPdfs  = WriteRecordPdfs
        };

        // Progress created on the UI thread posts OnItemDone back to that thread.
        var progress = new Progress<int>(OnItemDone);

        Result<string> outcome;
        try
        {
            outcome = await Task.Run(() => _export.ExportAsync(subset, destination, options, progress, _cts.Token));
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends up as an ordinary failed result, so Complete handles every ending.
            outcome = Result.Fail<string>("cancelled");
        }

        _timer.Stop();
        // One last tick after stopping the timer, so the figures match the final state.
        OnTick();
        // Yield so that progress reports already posted to the UI thread by the Progress callback
        // can run before Complete reads the final counts.
        await Task.Yield();
        Complete(outcome, destination);

        ImagePath = null;
        // The image is only made after a save that completed. Failing to make it adds a problem
        // but leaves the outcome as it is.
        if (SaveAs != SaveKind.Files && Outcome is RecoverOutcome.Success or RecoverOutcome.CompletedWithWarnings)
        {
            AddLog(Loc.T("Making the image file"), LogKind.Running);
            var image = await Task.Run(() => RecoveryImage.Create(destination, SaveAs == SaveKind.Image));
            if (image.IsSuccess)
            {
                ImagePath = image.Value;
                AddLog(Loc.F("Image file: {0}", Path.GetFileName(image.Value)), LogKind.Success);
            }
            else
            {
                Problems.Add(Loc.F("Image file not made: {0}", UserText.Reason(image.Error)));
                AddLog(Loc.T("Image file not made"), LogKind.Error, image.Error);
            }
        }
    }
}
