/*
 * Runs a read-only health check on the device selected in AppState and turns the result into
 * bindable rows and a verdict. RunAsync picks one of three sources: the adb probe for an Android
 * phone with a real shell, a service-mode report built from the device's USB vendor and product
 * ids, or a fixed not-applicable report. Each source ends in Populate, which stores the report,
 * refills the four collections and derives the verdict, and ShowReport feeds the same path from
 * outside. ExportAsync then writes the stored report as plain text, so it is enabled only after a
 * first Populate.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Controls;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Diagnostics;
using GalteNia.Core.Devices;
using GalteNia.Devices.Adb;

namespace GalteNia.App.ViewModels;

/// <summary>
/// Adb Diagnostics (read-only). Runs the deep health probe against the selected phone and shows
/// the sectioned report, a verdict, and the likely faults ranked with suggested owner-performed
/// fixes. Nothing here writes to the device; the fixes are steps the owner performs.
/// </summary>
public sealed partial class DiagnosticsViewModel : ObservableObject
{
    private readonly AdbClient _adb;
    private readonly DialogService _dialogs;
    private readonly AppState _state;
    /// <summary>
    /// The last report shown; only Populate sets it, and ExportAsync reads it.
    /// </summary>
    private DiagnosticReport? _report;

    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Setting this re-evaluates ExportCommand, so the export button turns on once a report exists.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExportCommand))] private bool _hasReport;
    [ObservableProperty] private string _deviceLabel = "";
    [ObservableProperty] private string _modeText = "";
    [ObservableProperty] private string _ranAt = "";
    [ObservableProperty] private string _verdictTitle = "";
    [ObservableProperty] private string _verdictMessage = "";
    [ObservableProperty] private InfoSeverity _verdictSeverity;
    [ObservableProperty] private bool _hasFaults;
    [ObservableProperty] private bool _hasFixes;

    public ObservableCollection<DiagSectionRow> Sections { get; } = new();
    public ObservableCollection<FaultRow> Faults { get; } = new();
    public ObservableCollection<FixRow> Fixes { get; } = new();
    public ObservableCollection<string> Limits { get; } = new();

    public string SelectedName => _state.SelectedDevice?.DisplayName ?? Localization.Loc.T("No device selected");

    public DiagnosticsViewModel(AdbClient adb, DialogService dialogs, AppState state)
    {
        _adb = adb;
        _dialogs = dialogs;
        _state = state;
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.SelectedDevice)) OnDeviceChanged();
        };
        // Called once here so the name and the run button reflect a device selected before this
        // view model was built.
        OnDeviceChanged();
    }

    private void OnDeviceChanged()
    {
        OnPropertyChanged(nameof(SelectedName));
        RunCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// IsBusy has no NotifyCanExecuteChangedFor, so every change to it is followed by an explicit
    /// RunCommand refresh.
    /// </summary>
    private bool CanRun => !IsBusy && _state.SelectedDevice is not null;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        var d = _state.SelectedDevice;
        // Checked again because the command can also be invoked directly, not only through the
        // bound button.
        if (d is null)
        {
            await _dialogs.AlertAsync(Localization.Loc.T("No device"), Localization.Loc.T("Connect a phone and select it first."));
            return;
        }

        IsBusy = true;
        // Disables the run button for the whole probe so a second run cannot start.
        RunCommand.NotifyCanExecuteChanged();
        try
        {
            if (IsAdbReachable(d))
            {
                // ConfigureAwait(true) resumes on the captured context, so Populate touches the
                // observable collections from the same thread as before the await.
                var result = await DiagnosticsProbe.ReadAsync(_adb, d.DeviceId, d).ConfigureAwait(true);
                if (result.IsFailure)
                {
                    await _dialogs.AlertAsync(Localization.Loc.T("Could not run diagnostics"), result.Error, isError: true);
                    // Returning here still runs the finally block, so the busy state is cleared;
                    // the previously shown report stays on screen.
                    return;
                }
                Populate(result.Value);
            }
            else if (ModeInfo(d) is { } m)
            {
                Populate(ModeReport(d, m));
            }
            else
            {
                Populate(NotApplicableReport(d));
            }
        }
        catch (Exception ex)
        {
            // Any exception from the probe becomes an error alert instead of escaping the async
            // command.
            await _dialogs.AlertAsync(Localization.Loc.T("Could not run diagnostics"), ex.Message, isError: true);
        }
        finally
        {
            IsBusy = false;
            RunCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>True when the device has a real adb shell to run the probe through.</summary>
    private static bool IsAdbReachable(MobileDevice d) =>
        d.Platform == MobilePlatform.Android
        && d.MtpShellPath is null
        && !d.DeviceId.StartsWith("mtp:", StringComparison.Ordinal)
        && !d.DeviceId.StartsWith("drive:", StringComparison.Ordinal)
        && !d.DeviceId.StartsWith("import:", StringComparison.Ordinal);

    /// <summary>
    /// Both ids must parse as hexadecimal 16-bit numbers, e.g. "1A2B" gives 6699; a null, empty or
    /// non-hex id yields null, and so may the classifier itself.
    /// </summary>
    private static Core.Diagnostics.DeviceModeInfo? ModeInfo(MobileDevice d)
    {
        return ushort.TryParse(d.UsbVendorId, System.Globalization.NumberStyles.HexNumber,
                   System.Globalization.CultureInfo.InvariantCulture, out var v)
               && ushort.TryParse(d.UsbProductId, System.Globalization.NumberStyles.HexNumber,
                   System.Globalization.CultureInfo.InvariantCulture, out var p)
            ? DeviceModeClassifier.FromUsbIds(v, p)
            : null;
    }

    /// <summary>
    /// The single fault has confidence 0, so Populate leaves it out of Faults and takes the
    /// no-fault branch, where its title matching ModeText marks the report as not healthy.
    /// </summary>
    private static DiagnosticReport ModeReport(MobileDevice d, Core.Diagnostics.DeviceModeInfo m) => new(
        DeviceLabel: d.DisplayName,
        ModeText: m.Title,
        Sections: new[]
        {
            new DiagnosticSection(Localization.Loc.F("{0} service mode", m.Vendor), new[]
            {
                new DiagnosticItem(Localization.Loc.T("Mode"), m.Title, DiagnosticSeverity.Warning),
                new DiagnosticItem(Localization.Loc.T("What it means"), m.WhatItMeans, DiagnosticSeverity.Info),
                new DiagnosticItem(Localization.Loc.T("Readable here"), m.ReadableHere, DiagnosticSeverity.Info),
            }),
        },
        LikelyFaults: new[] { new LikelyFault(m.Title, 0, m.WhatItMeans + " " + m.Guidance) },
        SuggestedFixes: new[] { new SuggestedFix(Localization.Loc.T("What to do"), m.Guidance, true, null) },
        Limits: new[] { Localization.Loc.T("This device is in a low-level service mode. Reading user data here would need a secure-boot / download bypass, which GalteNia does not do.") },
        RanAtUtc: DateTimeOffset.UtcNow);

    /// <summary>
    /// With no sections this report is never rated healthy, and with no faults its verdict message
    /// falls back to the first limit.
    /// </summary>
    private static DiagnosticReport NotApplicableReport(MobileDevice d) => new(
        DeviceLabel: d.DisplayName,
        ModeText: Localization.Loc.T("Not an adb device"),
        Sections: Array.Empty<DiagnosticSection>(),
        LikelyFaults: Array.Empty<LikelyFault>(),
        SuggestedFixes: Array.Empty<SuggestedFix>(),
        Limits: new[] { Localization.Loc.T("Health diagnostics run over an Android phone's adb/recovery shell. This device (a memory card, imported source, iPhone, or a phone in file-transfer-only mode) does not expose that. Turn on USB debugging on an Android phone, or boot it to recovery, then run again.") },
        RanAtUtc: DateTimeOffset.UtcNow);

    /// <summary>
    /// Lets a report produced elsewhere be shown through the same path as a probe run.
    /// </summary>
    internal void ShowReport(DiagnosticReport report) => Populate(report);

    private void Populate(DiagnosticReport r)
    {
        _report = r;
        DeviceLabel = r.DeviceLabel;
        ModeText = r.ModeText;
        // Shown in local time with the short general pattern of the current culture, while the
        // export writes UTC.
        RanAt = r.RanAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

        Sections.Clear();
        foreach (var s in r.Sections)
            Sections.Add(new DiagSectionRow(s.Title, s.Items.Select(i => new DiagItemRow(i.Label, i.Value, i.Note, i.Severity.ToString())).ToList()));

        Faults.Clear();
        // Zero-confidence entries are hidden, which is how a service-mode fault stays out of the
        // list.
        foreach (var f in r.LikelyFaults.Where(f => f.ConfidencePercent > 0))
            Faults.Add(new FaultRow(f.Title, Localization.Loc.F("{0}% confidence", f.ConfidencePercent), f.Explanation));
        HasFaults = Faults.Count > 0;

        Fixes.Clear();
        foreach (var fix in r.SuggestedFixes)
            Fixes.Add(new FixRow(fix.Title, fix.Steps, fix.Warning, !string.IsNullOrWhiteSpace(fix.Warning)));
        HasFixes = Fixes.Count > 0;

        Limits.Clear();
        foreach (var l in r.Limits) Limits.Add(l);

        // The first positive entry in list order is taken as the top one, so the order of
        // LikelyFaults decides the verdict.
        var top = r.LikelyFaults.FirstOrDefault(f => f.ConfidencePercent > 0);
        if (top is not null)
        {
            VerdictTitle = top.Title;
            VerdictMessage = top.Explanation;
            // Error when any reading is critical or the top fault reaches 70%, e.g. 70% gives
            // Error and 69% with no critical reading gives Warning.
            VerdictSeverity = r.WorstSeverity == DiagnosticSeverity.Critical || top.ConfidencePercent >= 70 ? InfoSeverity.Error : InfoSeverity.Warning;
        }
        else
        {
            // A report with sections but no positive fault counts as healthy. A service-mode report
            // (its one fault names its mode) and a not-applicable one (no sections) are not.
            var healthy = r.Sections.Count > 0 && r.LikelyFaults.FirstOrDefault()?.Title != r.ModeText;
            VerdictTitle = healthy ? Localization.Loc.T("No fault found in these readings") : r.ModeText;
            // Falls back to the first limit when there are no faults at all, then to an empty
            // string.
            VerdictMessage = r.LikelyFaults.FirstOrDefault()?.Explanation
                             ?? r.Limits.FirstOrDefault()
                             ?? "";
            VerdictSeverity = healthy ? InfoSeverity.Success : InfoSeverity.Info;
        }

        // Set last so the export command is enabled only after every field above is filled.
        HasReport = true;
    }

    private bool CanExport => HasReport && _report is not null;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        if (_report is null) return;
        // Only spaces are replaced, e.g. label "My Phone" gives "diagnostics-My-Phone.txt".
        var file = ("diagnostics-" + _report.DeviceLabel + ".txt").Replace(' ', '-');
        var dest = Shell.PickSaveFile(Localization.Loc.T("Save the diagnostic report"), file, Localization.Loc.Label("Text report|*.txt"));
        // Null means the save dialog was cancelled.
        if (dest is null) return;
        try
        {
            await File.WriteAllTextAsync(dest, TextReport(_report)).ConfigureAwait(true);
            await _dialogs.AlertAsync(Localization.Loc.T("Report saved"), Localization.Loc.F("Saved to {0}", dest));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await _dialogs.AlertAsync(Localization.Loc.T("Could not save the report"), ex.Message, isError: true);
        }
    }

    private static string TextReport(DiagnosticReport r)
    {
        var sb = new StringBuilder();
        sb.AppendLine("GalteNia Pro — Device Diagnostics (read-only)");
        sb.AppendLine("Nothing on the phone was written or changed. Fixes are steps the owner performs.");
        sb.AppendLine(new string('-', 72));
        sb.AppendLine($"Device: {r.DeviceLabel}");
        sb.AppendLine($"Mode:   {r.ModeText}");
        // The "u" format prints the UTC time in universal sortable form, independent of the user's
        // culture.
        sb.AppendLine($"Ran:    {r.RanAtUtc:u}");
        sb.AppendLine();
        foreach (var s in r.Sections)
        {
            sb.AppendLine($"[{s.Title}]");
            // Labels are left-aligned in an 18-character column, the note is appended only when
            // not null, and the severity's enum name ends each line.
            foreach (var i in s.Items) sb.AppendLine($"  {i.Label,-18} {i.Value}" + (i.Note is null ? "" : "   — " + i.Note) + $"   ({i.Severity})");
            sb.AppendLine();
        }
        // Uses the same positive-confidence filter as the on-screen list, so both show the same
        // faults.
        if (r.LikelyFaults.Any(f => f.ConfidencePercent > 0))
        {
            sb.AppendLine("Likely faults (ranked):");
            foreach (var f in r.LikelyFaults.Where(f => f.ConfidencePercent > 0)) sb.AppendLine($"  - {f.Title} ({f.ConfidencePercent}%): {f.Explanation}");
            sb.AppendLine();
        }
        if (r.SuggestedFixes.Count > 0)
        {
            sb.AppendLine("Suggested fixes (owner-performed):");
            foreach (var fix in r.SuggestedFixes)
            {
                sb.AppendLine($"  * {fix.Title}: {fix.Steps}");
                // Tested for null only, unlike the on-screen warning flag, which also treats blank
                // text as absent.
                if (fix.Warning is not null) sb.AppendLine($"    ! {fix.Warning}");
            }
            sb.AppendLine();
        }
        foreach (var l in r.Limits) sb.AppendLine($"Limit: {l}");
        return sb.ToString();
    }
}
