/*
 * Drives the encryption-triage screen. Two file pickers set the image path and the optional key
 * path, and Analyze passes both to the analyzer on a thread-pool task. A successful result goes to
 * Populate, which keeps the report and flattens it into display strings and three bound
 * collections. HasReport is set last in Populate and gates Export, which writes the kept report as
 * a text file and a JSON file side by side. IsBusy together with a non-blank ImagePath gates
 * analysis, so a second run cannot start while one is pending.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Controls;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Common;
using GalteNia.Core.Forensic;

namespace GalteNia.App.ViewModels;

/// <summary>
/// The Advanced Physical Forensics workspace. The examiner picks an evidence
/// image (E01 / raw block images, file-system dumps, UFDR exports and the
/// like) and, optionally, an examiner key file.
///
/// One Analyze click runs <see cref="IEncryptionAnalyzer"/> on a worker
/// thread and renders the triage — partition table, encryption per
/// partition, Verified Boot / AVB facts, catalogued key material and a
/// named verdict — which can then be exported as text and JSON.
/// </summary>
public sealed partial class ForensicsViewModel : ObservableObject
{
    private readonly IEncryptionAnalyzer _analyzer;
    private readonly DialogService _dialogs;
    private readonly AppState _state;
    /// <summary>
    /// The last report passed to Populate; export serializes this object rather than the strings
    /// shown on screen.
    /// </summary>
    private EncryptionReport? _report;
    /// <summary>
    /// Exists only while an analysis runs: it is created per run and disposed and cleared in the
    /// finally block.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// These collections are cleared and refilled on every Populate, so they only ever hold rows
    /// from the latest report.
    /// </summary>
    public ObservableCollection<PartitionRow> Partitions { get; } = new();
    public ObservableCollection<KeyRow> Keys { get; } = new();
    public ObservableCollection<string> SupportedPaths { get; } = new();

    public ForensicsViewModel(IEncryptionAnalyzer analyzer, DialogService dialogs, AppState state)
    {
        _analyzer = analyzer;
        _dialogs = dialogs;
        _state = state;
    }

    public string ImageName => string.IsNullOrEmpty(ImagePath)
        ? Loc.T("No image chosen")
        : Path.GetFileName(ImagePath);

    public string KeyName => string.IsNullOrEmpty(KeyPath) ? Loc.T("None") : Path.GetFileName(KeyPath);

    /// <summary>
    /// Setting ImagePath refreshes ImageName and re-queries AnalyzeCommand's CanExecute, so the
    /// Analyze button enables as soon as an image is chosen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImageName))]
    [NotifyCanExecuteChangedFor(nameof(AnalyzeCommand))]
    private string? _imagePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeyName))]
    private string? _keyPath;

    /// <summary>
    /// IsBusy does not notify AnalyzeCommand by itself, which is why AnalyzeAsync calls
    /// NotifyCanExecuteChanged explicitly after changing it.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private bool _hasReport;

    [ObservableProperty] private string _imageInfo = "";
    [ObservableProperty] private string _tableInfo = "";
    [ObservableProperty] private string _verifiedBoot = "";
    [ObservableProperty] private string? _securityConfig;
    [ObservableProperty] private string? _fingerprint;
    [ObservableProperty] private string _verdictTitle = "";
    [ObservableProperty] private string _verdictMessage = "";
    [ObservableProperty] private InfoSeverity _verdictSeverity;
    [ObservableProperty] private string? _keyProvenance;

    [RelayCommand]
    private void PickImage()
    {
        var file = Shell.PickFile(
            Loc.T("Choose a physical image to analyze"),
            Loc.Label("Forensic images and extractions|*.e01;*.e02;*.e03;*.e04;*.e05;*.ex01;*.s01;*.s02;*.l01;*.bin;*.img;*.dd;*.raw;*.iso;*.dsk;*.dump;*.mmc;*.001;*.002;*.003;*.000;*.zip;*.tar;*.tgz;*.gz;*.win;*.win000;*.ufdr;*.ufd;*.xry;*.mfdb;*.ofb|EnCase / SMART evidence (E01)|*.e01;*.e02;*.e03;*.e04;*.e05;*.ex01;*.s01;*.s02;*.l01|Raw / split images|*.bin;*.img;*.dd;*.raw;*.iso;*.dsk;*.dump;*.mmc;*.001;*.002;*.003;*.000|Cellebrite (UFDR / UFD)|*.ufdr;*.ufd|File system dumps (zip / tar)|*.zip;*.tar;*.tgz;*.gz;*.win;*.win000|All files|*.*"));
        // A null result from the picker leaves the current path unchanged.
        if (file is not null) ImagePath = file;
    }

    [RelayCommand]
    private void PickKeys()
    {
        var file = Shell.PickFile(
            Loc.T("Choose an examiner key file (keys.json)"),
            Loc.Label("Key material|*.json;*.key;*.txt|All files|*.*"));
        if (file is not null) KeyPath = file;
    }

    /// <summary>
    /// With KeyPath null, the next analysis passes null as the key file and the key label reads
    /// None.
    /// </summary>
    [RelayCommand]
    private void ClearKeys() => KeyPath = null;

    private bool CanAnalyze => !IsBusy && !string.IsNullOrWhiteSpace(ImagePath);

    [RelayCommand(CanExecute = nameof(CanAnalyze))]
    private async Task AnalyzeAsync()
    {
        // Repeats the CanAnalyze path check because the command can be executed without CanExecute
        // being consulted first.
        if (string.IsNullOrWhiteSpace(ImagePath)) return;

        IsBusy = true;
        // Clearing HasReport disables export during the run and keeps it disabled if the run
        // fails, even though the previous report's text stays on screen.
        HasReport = false;
        AnalyzeCommand.NotifyCanExecuteChanged();

        // The paths are copied into locals before the worker starts, so edits to the properties
        // during the run do not change what is analyzed.
        var image = ImagePath!;
        var keys = KeyPath;
        _cts = new CancellationTokenSource();

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so Populate and the alert
            // update bound properties from the UI thread; a failed result carries its message in
            // Error instead of throwing.
            var report = await Task.Run(() => _analyzer.Analyze(image, keys, _cts.Token)).ConfigureAwait(true);
            if (report.IsFailure)
            {
                await _dialogs.AlertAsync(Loc.T("Could not analyze this image"), report.Error, isError: true);
                return;
            }

            Populate(report.Value);
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside the worker task, including cancellation, surface here and
            // are shown as an error alert.
            await _dialogs.AlertAsync(Loc.T("Could not analyze this image"), ex.Message, isError: true);
        }
        finally
        {
            // Runs on every path, including the early return after a failure alert, so the busy
            // flag and Analyze button are always restored.
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
            AnalyzeCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Renders an externally computed report.
    /// </summary>
    internal void ShowReport(EncryptionReport report) => Populate(report);

    private void Populate(EncryptionReport r)
    {
        // The report is stored before any display field is set, so export always works from the
        // same object that was rendered.
        _report = r;

        ImageInfo = $"{Path.GetFileName(r.ImagePath)} · {r.ImageSizeText} · {r.ImageFormat}";
        // The analyzer marks an absent partition table with the literal "none"; any other value is
        // shown along with the partition count.
        TableInfo = r.PartitionTableKind is "none"
            ? Loc.T("No partition table")
            : Loc.F("{0} partition table · {1} partitions", r.PartitionTableKind, r.Partitions.Count);
        // Any state other than Present or Absent is shown as unknown.
        VerifiedBoot = r.VerifiedBoot switch
        {
            VerifiedBootState.Present => Loc.T("Verified Boot (AVB): present"),
            VerifiedBootState.Absent => Loc.T("Verified Boot (AVB): not found"),
            _ => Loc.T("Verified Boot (AVB): unknown"),
        };
        SecurityConfig = r.SecurityConfig;
        Fingerprint = r.QuickFingerprint;

        Partitions.Clear();
        // Each partition becomes one row. Entropy and State show a dash for NotApplicable schemes.
        // A Plain partition whose structure is not readable still shows its entropy, for example
        // 7.9, and reads Not readable.
        foreach (var p in r.Partitions)
            Partitions.Add(new PartitionRow(
                Name: p.Name,
                Size: p.SizeText,
                FileSystem: p.FileSystem ?? "—",
                Entropy: p.Encryption == EncryptionScheme.NotApplicable ? "—" : p.ContentEntropy.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture),
                Encryption: p.EncryptionText,
                State: p.StructureReadable ? Loc.T("Readable") : p.Encryption == EncryptionScheme.NotApplicable ? "—" : Loc.T("Not readable"),
                Note: p.Note,
                Severity: SeverityOf(p.Encryption)));

        Keys.Clear();
        // A null KeyMaterial gives an empty key list; only kind, id, length and fingerprint are
        // shown, never the key values.
        foreach (var k in r.KeyMaterial?.Entries ?? Array.Empty<KeyMaterialEntry>())
            Keys.Add(new KeyRow(k.Kind, k.Id, Loc.F("{0} bytes", k.LengthBytes), k.Fingerprint));
        KeyProvenance = r.KeyMaterial?.Provenance;

        SupportedPaths.Clear();
        foreach (var p in r.SupportedPaths) SupportedPaths.Add(p);

        (VerdictTitle, VerdictSeverity) = r.Status switch
        {
            DecryptStatus.ReadableInPlace => (Loc.T("Recoverable — userdata is readable in the clear"), InfoSeverity.Success),
            DecryptStatus.LockedByEncryption => (Loc.T("Encrypted — contents need the original device"), InfoSeverity.Warning),
            DecryptStatus.EncryptedNeedsDecryptedImage => (Loc.T("Encrypted — supply a decrypted image"), InfoSeverity.Warning),
            DecryptStatus.NoUserData => (Loc.T("No user-data partition found"), InfoSeverity.Info),
            _ => (Loc.T("Encryption state undetermined"), InfoSeverity.Info),
        };
        // The title and severity come from Status, while the message body is the analyzer's own
        // verdict text.
        VerdictMessage = r.Verdict;

        // Set last so ExportCommand enables only after every field and collection has been filled.
        HasReport = true;
    }

    /// <summary>
    /// Returns string keys that the view uses for row styling. The three encrypted schemes collapse
    /// to Encrypted, and any scheme not listed falls to Unknown.
    /// </summary>
    private static string SeverityOf(EncryptionScheme s) => s switch
    {
        EncryptionScheme.Encrypted or EncryptionScheme.DmCrypt or EncryptionScheme.FileBasedEncryption
            => "Encrypted",
        EncryptionScheme.NotApplicable => "Muted",
        EncryptionScheme.Plain => "Clear",
        _ => "Unknown",
    };

    /// <summary>
    /// Navigates to the Devices page; nothing is passed along from this view model.
    /// </summary>
    [RelayCommand]
    private void OpenForensicImage() => _state.Navigate(Page.Devices);

    private bool CanExport => HasReport && _report is not null;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        if (_report is null) return;

        // For an image at cases\phone.e01, the suggested file name becomes
        // encryption-analysis-phone.txt.
        var stem = "encryption-analysis-" + Path.GetFileNameWithoutExtension(_report.ImagePath);
        var dest = Shell.PickSaveFile(
            Loc.T("Save the triage report"),
            stem + ".txt",
            Loc.Label("Text report|*.txt|JSON report|*.json"));
        if (dest is null) return;

        try
        {
            // The extension is lowercased so .JSON also selects JSON; any other extension,
            // including none, gets the text report.
            var ext = Path.GetExtension(dest).ToLowerInvariant();
            if (ext == ".json")
            {
                await File.WriteAllTextAsync(dest,
                    System.Text.Json.JsonSerializer.Serialize(_report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(true);
            }
            else
            {
                await File.WriteAllTextAsync(dest, TextReport(_report)).ConfigureAwait(true);
            }

            // The companion format rides along, next to the chosen file —
            // the text report reads, the JSON one archives.
            var companion = Path.ChangeExtension(dest, ext == ".json" ? ".txt" : ".json");
            // Choosing report.txt also writes report.json, and choosing report.json also writes
            // report.txt; File.WriteAllTextAsync overwrites an existing file of that name.
            if (ext == ".json")
                await File.WriteAllTextAsync(companion, TextReport(_report)).ConfigureAwait(true);
            else
                await File.WriteAllTextAsync(companion,
                    System.Text.Json.JsonSerializer.Serialize(_report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(true);

            // Only the chosen path is named, although two files were written.
            await _dialogs.AlertAsync(Loc.T("Report saved"), Loc.F("Saved to {0}", dest));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught here; other exceptions leave the command
            // unhandled.
            await _dialogs.AlertAsync(Loc.T("Could not save the report"), ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Builds a fixed-width plain-text report using alignment specifiers; for example, {p.Name,-16}
    /// left-aligns the name and pads it to 16 characters.
    /// </summary>
    private static string TextReport(EncryptionReport r)
    {
        var sb = new StringBuilder();
        sb.AppendLine("GalteNia Pro — Advanced Physical Forensics: Encryption Analysis");
        sb.AppendLine("Read-only triage. Nothing in the evidence was modified or decrypted.");
        sb.AppendLine(new string('-', 72));
        sb.AppendLine($"Image:        {r.ImagePath}");
        sb.AppendLine($"Size:         {r.ImageSizeText} ({r.ImageSize:N0} bytes)");
        sb.AppendLine($"Format:       {r.ImageFormat}");
        // The "u" format prints the timestamp in the sortable universal pattern ending in Z.
        sb.AppendLine($"Analyzed:     {r.AnalyzedUtc:u}");
        sb.AppendLine($"Fingerprint:  {r.QuickFingerprint}");
        sb.AppendLine($"Partition map: {r.PartitionTableKind}, {r.Partitions.Count} partitions");
        sb.AppendLine($"Verified Boot: {r.VerifiedBoot}");
        if (r.SecurityConfig is not null) sb.AppendLine($"Security cfg:  {r.SecurityConfig}");
        sb.AppendLine();
        // Column widths match the row format below so the columns line up; a name longer than 16
        // characters pushes the later columns to the right.
        sb.AppendLine($"{"Partition",-16} {"Size",12}  {"FS",-6} {"Entropy",7}  Encryption");
        foreach (var p in r.Partitions)
        {
            // Unlike the on-screen table, entropy is printed for every partition, including
            // NotApplicable ones, and a missing file system shows a hyphen.
            sb.AppendLine($"{p.Name,-16} {p.SizeText,12}  {(p.FileSystem ?? "-"),-6} {p.ContentEntropy,7:0.0}  {p.EncryptionText}");
            // The note is indented by two blank columns of widths 16 and 12, so it starts under
            // the FS column.
            if (p.Note is not null) sb.AppendLine($"{"",16} {"",12}  {p.Note}");
        }
        sb.AppendLine();

        var k = r.KeyMaterial;
        if (k is not null)
        {
            sb.AppendLine("Examiner key material (catalogued as provenance; values never exported):");
            // The rpmb field prints none when the field is absent, zeroed when it is present but
            // zeroed, and present otherwise.
            sb.AppendLine($"  File: {k.Path}  type={k.Type} version={k.Version}  rpmb={(k.RpmbField ? (k.RpmbZeroed ? "zeroed" : "present") : "none")}");
            foreach (var e in k.Entries)
                sb.AppendLine($"  [{e.Kind}] id={e.Id} length={e.LengthBytes} bytes fingerprint={e.Fingerprint} — {e.Note}");
            sb.AppendLine($"  {k.Provenance}");
            sb.AppendLine();
        }

        // Prints the Status enum name, not the localized title shown on screen.
        sb.AppendLine($"VERDICT [{r.Status}]: {r.Verdict}");
        // The recovery-path section appears only when there is at least one path; each note then
        // follows on its own line.
        if (r.SupportedPaths.Count > 0)
        {
            sb.AppendLine("Supported recovery paths:");
            foreach (var p in r.SupportedPaths) sb.AppendLine($"  - {p}");
        }
        foreach (var note in r.Notes) sb.AppendLine($"Note: {note}");
        return sb.ToString();
    }
}
