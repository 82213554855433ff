/*
 * Backs the reports page: it builds a library of report files found on disk, filters and searches
 * it for the sidebar and list, and exports the current recovery result through a registered
 * exporter. Loads start from the constructor and from AppState changes, either a new LastResult or
 * arriving on the Reports page. LoadLibraryAsync snapshots settings and this session's exported
 * results, runs Scan on the thread pool, then AfterLoad reapplies the filter, restores a selection
 * and raises the sidebar count notifications. Scan groups files by folder plus file stem, so the
 * HTML, PDF and JSON of one export become one row.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using Serilog;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

public sealed partial class ReportsViewModel : ObservableObject
{
    private readonly IReadOnlyList<IReportExporter> _exporters;
    private readonly ICaseRepository _cases;
    private readonly AppState _state;
    private readonly AppSettings _settings;
    /// <summary>
    /// Results exported during this session, keyed by the GroupKey of the saved file and compared
    /// case-insensitively, so Scan can still describe a row that has no JSON file to read.
    /// </summary>
    private readonly Dictionary<string, RecoveryResult> _sessionResults = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every row from the last scan or preview, newest first; Reports is rebuilt from it by
    /// ApplyFilter, and it is replaced as a whole rather than edited.
    /// </summary>
    private List<ReportRow> _all = new();
    /// <summary>
    /// Set only by SetLibraryForPreview; after that, disk loads return without touching _all.
    /// </summary>
    private bool _previewLocked;

    public ObservableCollection<HomeViewModel.CaseRow> Cases { get; } = new();
    public ObservableCollection<ReportFile> Written { get; } = new();

    public ObservableCollection<ReportRow> Reports { get; } = new();

    [ObservableProperty] private string _filter = "All";
    [ObservableProperty] private string _search = "";

    public ReportsViewModel(IEnumerable<IReportExporter> exporters, ICaseRepository cases, AppState state, AppSettings settings)
    {
        _exporters = exporters.ToList();
        _cases = cases;
        _state = state;
        _settings = settings;

        // A new LastResult refreshes the banner and the case list; becoming the active page
        // reloads both the cases and the library. The tasks are discarded, so any exception they
        // do not catch themselves goes unobserved.
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.LastResult)) { NotifyResult(); _ = LoadCasesAsync(); }
            if (e.PropertyName == nameof(AppState.ActivePage) && state.ActivePage == Page.Reports) { _ = LoadCasesAsync(); _ = LoadLibraryAsync(); }
        };
        _ = LoadCasesAsync();
        _ = LoadLibraryAsync();
    }

    public bool HasSelection => SelectedReport is not null;
    public bool HasReports => _all.Count > 0;
    /// <summary>
    /// Tells an empty library apart from a filter or search that hides every row.
    /// </summary>
    public bool NoMatches => _all.Count > 0 && Reports.Count == 0;

    // ── Sidebar counts & list copy ──────────────────────────────────────
    public string ListTitle => Filter switch
    {
        "Week" => Loc.Label("This Week"),
        "HTML" or "JSON" or "PDF" => Loc.F("{0} Reports", Filter),
        "Quick" => Loc.Label("Quick Scan"),
        "Deep" => Loc.Label("Deep Scan"),
        "Raw" => Loc.Label("Raw Scan"),
        _ => Loc.Label("All Reports"),
    };

    public int CountAll => _all.Count;
    /// <summary>
    /// Each count re-runs Match over _all on every read and ignores the search text; the view
    /// learns of new values only through the notifications raised in AfterLoad.
    /// </summary>
    public int CountWeek => _all.Count(r => Match(r, "Week"));
    public int CountPdf => _all.Count(r => Match(r, "PDF"));
    public int CountHtml => _all.Count(r => Match(r, "HTML"));
    public int CountJson => _all.Count(r => Match(r, "JSON"));
    public int CountQuick => _all.Count(r => Match(r, "Quick"));
    public int CountDeep => _all.Count(r => Match(r, "Deep"));
    public int CountRaw => _all.Count(r => Match(r, "Raw"));
    public string FooterText => _all.Count == 1 ? Loc.Label("1 report") : Loc.F("{0} reports", _all.Count);

    // ── Fresh-result banner (PDF / HTML / JSON) ─────────────────────────
    public bool HasResult => _state.LastResult is not null;

    public string ResultTitle
    {
        get
        {
            RecoveryResult? r = _state.LastResult;
            // A "multiple" device id is shown as a multi-device label; otherwise the raw id is
            // joined to the mode name with " · ".
            return r is null ? "" : (r.DeviceId == "multiple" ? "Multi-device scan" : r.DeviceId) + " · " + ScanViewModel.ModeName(r.Mode);
        }
    }

    public string ResultSummary
    {
        get
        {
            RecoveryResult? r = _state.LastResult;
            return r is null ? "" : Loc.F("{0:N0} items · {1:N0} verified · {2:N0} reconstructed · {3} warning(s) · {4:g}",
                r.TotalCount, r.VerifiedCount, r.ReconstructedCount, r.Warnings.Count, r.StartedUtc.LocalDateTime);
        }
    }

    /// <summary>
    /// Read from the current settings each time, so a changed output directory takes effect on the
    /// next export or scan.
    /// </summary>
    public string ReportsFolder => Path.Combine(_settings.OutputDirectory, "Reports");

    /// <summary>
    /// These properties read _state.LastResult directly, so nothing raises their change events
    /// automatically; the export command is re-checked because CanExport depends on HasResult.
    /// </summary>
    private void NotifyResult()
    {
        OnPropertyChanged(nameof(HasResult));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(ResultSummary));
        ExportCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private bool _isBusy;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private ReportRow? _selectedReport;
    [ObservableProperty] private bool _isLoading;

    partial void OnSelectedReportChanged(ReportRow? value) => OnPropertyChanged(nameof(HasSelection));

    partial void OnFilterChanged(string value)
    {
        ApplyFilter();
        OnPropertyChanged(nameof(ListTitle));
    }

    partial void OnSearchChanged(string value) => ApplyFilter();

    private bool CanExport => HasResult && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync(string format)
    {
        RecoveryResult? result = _state.LastResult;
        if (result is null) return;

        // The format string from the command parameter picks the first exporter whose Format
        // matches it, ignoring case.
        IReportExporter? exporter = _exporters.FirstOrDefault(e =>
            e.Format.Equals(format, StringComparison.OrdinalIgnoreCase));
        if (exporter is null)
        {
            Show($"No {format} exporter is available.", error: true);
            return;
        }

        IsBusy = true;
        Message = null;
        try
        {
            Directory.CreateDirectory(ReportsFolder);
            string ext = format.ToLowerInvariant();
            // The stem is timestamped to the second, so exports of different formats made within
            // the same second share a stem and Scan groups them into one row.
            string file = Path.Combine(ReportsFolder, $"report-{DateTime.Now:yyyyMMdd-HHmmss}.{ext}");

            // Exporting runs on the thread pool; the path returned in saved.Value, not the
            // requested path, is what gets listed, keyed and selected.
            Core.Common.Result<string> saved = await Task.Run(() => exporter.ExportAsync(result, file));
            if (saved.IsFailure)
            {
                Show($"{format} report failed: {saved.Error}", error: true);
                return;
            }
            Written.Insert(0, new ReportFile(saved.Value, format.ToUpperInvariant(), DateTime.Now));
            // Keyed the same way Scan keys its groups, so the row for this file can fall back to
            // this result when no JSON header is available.
            _sessionResults[GroupKey(saved.Value)] = result;
            Show($"{format.ToUpperInvariant()} report saved to {saved.Value}", error: false);
            // Reloads the library and selects the row for the file just written.
            await LoadLibraryAsync(select: GroupKey(saved.Value));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a message; any other exception leaves the command,
            // and IsBusy is still reset by the finally block.
            Show($"{format} report failed: {ex.Message}", error: true);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void OpenReport(ReportFile? f) => Shell.OpenFile(f?.Path);
    [RelayCommand] private void RevealReport(ReportFile? f) => Shell.RevealFile(f?.Path);
    [RelayCommand] private void OpenSelected() => Shell.OpenFile(SelectedReport?.MainFile);
    [RelayCommand] private void RevealSelected() => Shell.RevealFile(SelectedReport?.MainFile);
    [RelayCommand] private void SetFilter(string filter) => Filter = filter;
    [RelayCommand] private Task Refresh() => LoadLibraryAsync();
    [RelayCommand] private void OpenFolder() { Directory.CreateDirectory(ReportsFolder); Shell.OpenFolder(ReportsFolder); }
    [RelayCommand] private void OpenResults() => _state.OpenResults();
    [RelayCommand] private void StartScan() => _state.Navigate(Page.Scan);

    private void Show(string text, bool error)
    {
        Message = text;
        MessageIsError = error;
    }

    // ── Library: list + preview ─────────────────────────────────────────

    /// <summary>Scanned cases from the local case catalogue.</summary>
    private async Task LoadCasesAsync()
    {
        try
        {
            var cases = await _cases.ListCasesAsync();
            Cases.Clear();
            // The first tuple element is discarded; each row keeps only the case name and its
            // update time.
            foreach ((string _, string name, DateTimeOffset updated) in cases)
                Cases.Add(new HomeViewModel.CaseRow(name, updated));
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // catalogue unreadable — leave the list empty
        }
    }

    /// <summary>Test seam: install fixed rows instead of scanning disk.</summary>
    internal void SetLibraryForPreview(IEnumerable<ReportRow> rows)
    {
        _previewLocked = true;
        // Sorted newest first to match the order Scan returns.
        _all = rows.OrderByDescending(r => r.Created).ToList();
        AfterLoad();
    }

    private async Task LoadLibraryAsync(string? select = null)
    {
        // Skipped completely once a preview library is installed, so IsLoading is not toggled
        // either.
        if (_previewLocked) return;
        IsLoading = true;
        try
        {
            // Snapshot the UI-owned state, then do the disk work on the pool.
            string reports = ReportsFolder;
            string output = _settings.OutputDirectory;
            // A copy is handed to the pool thread so Scan never reads the dictionary while an
            // export on the UI thread is adding to it.
            Dictionary<string, RecoveryResult> session = new(_sessionResults, StringComparer.OrdinalIgnoreCase);
            List<ReportRow> rows = await Task.Run(() => Scan(reports, output, session));
            // Checked again after the await because a preview may have been installed while the
            // scan ran.
            if (_previewLocked) return;
            _all = rows;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "reports library scan failed");
        }
        finally { IsLoading = false; }
        // When the scan failed, the previous _all is kept and AfterLoad still runs over it.
        if (_previewLocked) return;
        // Prefers the requested key, else the key of the current selection, so a plain refresh
        // keeps the same row selected when it still exists.
        AfterLoad(select ?? SelectedReport?.Key);
    }

    private void AfterLoad(string? select = null)
    {
        ApplyFilter();
        // Falls back to the first visible row, or null when the filtered list is empty.
        SelectedReport = Reports.FirstOrDefault(r => r.Key == select) ?? Reports.FirstOrDefault();
        foreach (string p in new[] { nameof(CountAll), nameof(CountWeek), nameof(CountPdf), nameof(CountHtml), nameof(CountJson),
            nameof(CountQuick), nameof(CountDeep), nameof(CountRaw), nameof(FooterText), nameof(HasReports) })
        {
            OnPropertyChanged(p);
        }
    }

    private void ApplyFilter()
    {
        // An empty or blank query matches every row; otherwise the trimmed text must appear in the
        // title or the folder, ignoring case.
        string q = Search.Trim();
        Reports.Clear();
        foreach (ReportRow r in _all.Where(r => Match(r, Filter) &&
                 (q.Length == 0 || r.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                  r.Folder.Contains(q, StringComparison.OrdinalIgnoreCase))))
        {
            Reports.Add(r);
        }
        OnPropertyChanged(nameof(NoMatches));
        // A selected row that the new filter hides is replaced by the first visible row, or
        // cleared.
        if (SelectedReport is not null && !Reports.Contains(SelectedReport))
            SelectedReport = Reports.FirstOrDefault();
    }

    /// <summary>
    /// "Week" means created at or after midnight six days ago, i.e. today plus the six calendar
    /// days before it. Format filters test the uppercase extension keys Scan builds, and any
    /// unknown filter such as "All" matches everything.
    /// </summary>
    private static bool Match(ReportRow r, string filter) => filter switch
    {
        "Week" => r.Created >= DateTime.Now.Date.AddDays(-6),
        "HTML" or "JSON" or "PDF" => r.Files.ContainsKey(filter),
        "Quick" => r.Mode == ScanMode.Quick,
        "Deep" => r.Mode == ScanMode.Deep,
        "Raw" => r.Mode == ScanMode.Raw,
        _ => true,
    };

    /// <summary>
    /// Only files with these extensions, matched ignoring case, enter the library.
    /// </summary>
    private static readonly string[] Extensions = { ".html", ".pdf", ".json" };

    /// <summary>
    /// Folder plus file name without extension: "/out/Reports/report-x.pdf" and
    /// "/out/Reports/report-x.json" both give "/out/Reports/report-x".
    /// </summary>
    private static string GroupKey(string file) => Path.Combine(Path.GetDirectoryName(file) ?? "", Path.GetFileNameWithoutExtension(file));

    /// <summary>
    /// Groups report files by stem into rows with category breakdowns.
    /// Metadata ordering: the JSON report header, then the in-session result, then bare file info.
    /// </summary>
    private static List<ReportRow> Scan(
        string reportsFolder, string output, IReadOnlyDictionary<string, RecoveryResult> session)
    {
        var files = new List<string>();
        var topLevel = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false };
        // Two sources: timestamped exports directly inside the Reports folder, and files named
        // report.* up to three levels below the output directory.
        if (Directory.Exists(reportsFolder)) files.AddRange(Directory.EnumerateFiles(reportsFolder, "report-*.*", topLevel));
        if (Directory.Exists(output))
            files.AddRange(Directory.EnumerateFiles(output, "report.*",
                new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, MaxRecursionDepth = 3 }));

        List<ReportRow> rows = new();
        // Distinct drops a path found by both enumerations before grouping.
        foreach (IGrouping<string, string> g in files.Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                     .Distinct(StringComparer.OrdinalIgnoreCase).GroupBy(GroupKey, StringComparer.OrdinalIgnoreCase))
        {
            // Keys are uppercase extensions without the dot, e.g. "PDF", which is what Match and
            // the JSON lookup below expect.
            Dictionary<string, string> byFormat = g.ToDictionary(
                f => Path.GetExtension(f).TrimStart('.').ToUpperInvariant(), f => f);
            // A row's time is the newest write time among its files.
            DateTime created = g.Max(f => File.GetLastWriteTime(f));
            string folder = Path.GetDirectoryName(g.Key) ?? "";
            // Timestamped exports are titled by device; other reports are titled from their folder
            // path.
            bool byDevice = Path.GetFileName(g.Key).StartsWith("report-", StringComparison.OrdinalIgnoreCase);

            // Metadata comes from the JSON header first, then from a result exported this session,
            // and otherwise stays null, leaving only file info.
            Meta? meta = byFormat.TryGetValue("JSON", out string? jsonFile) ? ReadJsonHeader(jsonFile) : null;
            if (meta is null && session.TryGetValue(g.Key, out RecoveryResult? live))
            {
                // Type counts are keyed by enum name so ToGroups can parse them back, the same
                // form ReadJsonHeader produces.
                meta = new Meta(live.DeviceId, live.Mode, live.TotalCount, live.DeletedCount,
                    live.ByType().ToDictionary(t => t.Key.ToString(), t => t.Count()));
            }

            // A device title falls back to the file stem when the device id is missing or empty.
            string title = byDevice
                ? (meta?.DeviceId is { Length: > 0 } d ? (d == "multiple" ? Loc.Label("Multi-device scan") : d) : Path.GetFileName(g.Key))
                : FolderTitle(folder);
            // The mode name is appended whenever metadata supplies one.
            if (meta?.Mode is { } m) title += " · " + ScanViewModel.ModeName(m);

            rows.Add(new ReportRow
            {
                Key = g.Key,
                Title = title,
                Folder = folder,
                Created = created,
                Files = byFormat,
                DeviceId = meta?.DeviceId,
                Mode = meta?.Mode,
                Items = meta?.Total,
                Deleted = meta?.Deleted,
                Groups = meta is not null ? ToGroups(meta.ByType) : Array.Empty<ReportCategory>(),
            });
        }
        return rows.OrderByDescending(r => r.Created).ToList();
    }

    /// <summary>Short human title for an output folder path.</summary>
    private static string FolderTitle(string folder)
    {
        // A trailing separator is trimmed, then the last two segments are joined:
        // "/out/caseA/scan1/" gives "caseA · scan1"; a single segment is returned as is.
        string[] parts = folder.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
        return parts.Length >= 2 ? parts[^2] + " · " + parts[^1] : parts.LastOrDefault() ?? folder;
    }

    internal static IReadOnlyList<ReportCategory> ToGroups(IReadOnlyDictionary<string, int> byType)
    {
        Dictionary<ArtifactType, int> counts = new();
        foreach ((string key, int n) in byType)
        {
            // Keys that are not ArtifactType names are skipped; each type is folded into its
            // category and the counts summed.
            if (!Enum.TryParse(key, out ArtifactType t)) continue;
            ArtifactType cat = ResultCategories.Of(t);
            counts[cat] = counts.GetValueOrDefault(cat, 0) + n;
        }
        // The share is relative to the largest category, with a floor of 1 so an empty set cannot
        // divide by zero: counts 40 and 10 give 1.0 and 0.25.
        int max = Math.Max(1, counts.Values.DefaultIfEmpty(0).Max());
        // Output follows the order of ResultCategories.All and includes only categories that have
        // a count.
        return ResultCategories.All
            .Where(counts.ContainsKey)
            .Select(c => new ReportCategory(ArtifactTypeToLabelConverter.Label(c), counts[c], counts[c] / (double)max))
            .ToList();
    }

    /// <summary>
    /// The scan and summary at the head of a JSON report (JsonReportExporter writes them before the
    /// artifacts), read from the file's first 64 KB so a large report is not loaded; null when the
    /// file cannot be read or has neither.
    /// </summary>
    private static Meta? ReadJsonHeader(string path)
    {
        try
        {
            // At most 64 KB is read; a shorter file simply yields fewer bytes instead of an
            // exception.
            var buf = new byte[64 * 1024];
            int n;
            using (var f = File.OpenRead(path)) n = f.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
            // isFinalBlock is false so a buffer cut mid-document makes Read return false at the
            // cut rather than throw.
            var r = new Utf8JsonReader(buf.AsSpan(0, n), isFinalBlock: false, default);
            string? section = null, device = null;
            ScanMode? mode = null;
            int? total = null, deleted = null;
            var byType = new Dictionary<string, int>();
            while (r.Read())
            {
                // Depth 1 holds the root object's property names; the most recent one is kept as
                // the current section.
                if (r.TokenType != JsonTokenType.PropertyName) continue;
                var depth = r.CurrentDepth;
                var name = r.GetString() ?? "";
                if (depth == 1)
                {
                    // Stops at the artifacts list, since the wanted sections come before it.
                    if (name == "artifacts") break;
                    section = name;
                    continue;
                }
                // Moves to the property's value; when the buffer ends first, parsing stops with
                // whatever has been found.
                if (!r.Read()) break;
                // Null unless the value is a JSON number that fits in an int.
                var number = r.TokenType == JsonTokenType.Number && r.TryGetInt32(out var v) ? v : (int?)null;
                if (section == "scan" && depth == 2 && name == "deviceId" && r.TokenType == JsonTokenType.String) device = r.GetString();
                else if (section == "scan" && depth == 2 && name == "mode" && r.TokenType == JsonTokenType.String && Enum.TryParse<ScanMode>(r.GetString(), out var m)) mode = m;
                else if (section == "summary" && depth == 2 && name == "total") total = number;
                else if (section == "summary" && depth == 2 && name == "deleted") deleted = number;
                else if (section == "summary" && depth == 3 && number is { } c) byType[name] = c;
            }
            // A header with neither a device id nor a total counts as unreadable; a total alone
            // gives an empty DeviceId.
            return device is null && total is null ? null : new Meta(device ?? "", mode, total, deleted, byType);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable or malformed file gives null, so Scan falls back to this session's
            // results or to file info only.
            return null;
        }
    }

    /// <summary>
    /// Header fields that Scan uses to title, describe and break down a report row.
    /// </summary>
    private sealed record Meta(string DeviceId, ScanMode? Mode, int? Total, int? Deleted, IReadOnlyDictionary<string, int> ByType);
}
