using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Core.Recovery;

namespace GalteNia.App.ViewModels;

public sealed partial class ArtifactItem : ObservableObject
{
    // Queue order while scanning; 0 once finished.
    [ObservableProperty] private int _queuePosition;
    [ObservableProperty] private bool _isSelected;
    /// <summary>This artifact is the one open in the preview pane (drives a row/tile highlight).</summary>
    [ObservableProperty] private bool _isPreviewed;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusText))] private RecoverStatus _status;
    [ObservableProperty] private string? _recoveredPath;
    [ObservableProperty] private string? _recoveredDisplay;

    public ArtifactItem(RecoveredArtifact model, int index)
    {
        // Assigned to a category the moment the model arrives.
        Category = ResultCategories.Of(model);
        // Category is assigned before Model and never changes afterwards, even when Replace swaps
        // the model later.
        Model = model; Index = index;
        Extension = ExtensionOf(model);
        var p = model.OutputPath;
        // Checked once here and again in Replace, so a file deleted later still counts as present
        // until the next Replace.
        HasFile = p is not null && File.Exists(p);
    }

    /// <summary>
    /// Uses the first path that is not null, even when that path has no extension; only an empty
    /// result falls back to the title's extension.
    /// </summary>
    private static string ExtensionOf(RecoveredArtifact m) =>
        Path.GetExtension(m.OutputPath ?? m.Locator?.FileName ?? m.OriginalPath ?? "") is { Length: > 0 } e
            ? e : Path.GetExtension(m.Title);

    /// <summary>The listing's model; replaced once its file has been copied to disk.</summary>
    public RecoveredArtifact Model { get; private set; }

    /// <summary>
    /// Called once the file has been copied to disk; Extension and HasFile are recomputed from the
    /// new model.
    /// </summary>
    internal void Replace(RecoveredArtifact copied)
    {
        Model = copied;
        Extension = ExtensionOf(copied);
        var p = copied.OutputPath;
        HasFile = p is not null && File.Exists(p);
        // Raises a change for every property, because almost all of them read through Model.
        OnPropertyChanged(string.Empty);   // the whole row changed: thumbnail, detail view, “Open”, the chip
    }
    public int Index { get; }
    public string Extension { get; private set; }

    /// <summary>A deleted row the scan listed but never read — nothing on disk yet, so it has to be
    /// extracted first.</summary>
    public bool IsNotCopied => Model.IsPendingCopy;

    /// <summary>An attachment the scan carried but never copied out — so the engine has to be asked
    /// for it rather than a `File.Copy` that would throw.</summary>
    public bool HasPendingAttachment => Model.AttachmentLocator is not null && AttachmentPath is null;

    public ArtifactType Type => Model.Type;

    /// <summary>The kind this item is filed under — <i>not</i> necessarily <see cref="Type"/>.
    /// Assigned automatically, see <c>ResultCategories</c>.</summary>
    public ArtifactType Category { get; }
    /// <summary>
    /// Falls back to the title when there is no output path or the path ends in a separator.
    /// </summary>
    public string Name => Model.OutputPath is { } o && !string.IsNullOrEmpty(Path.GetFileName(o))
        ? Path.GetFileName(o) : Model.Title;
    /// <summary>Always the artifact's display title; <see cref="Name"/> is the on-disk file name when
    /// there is a file.</summary>
    public string Title => Model.Title;
    /// <summary>What this file IS, not just its container: the extension is the file's actual format,
    /// so it's the best label without reading the file.</summary>
    public string TypeText => Extension.Length > 1
        ? Extension[1..].ToUpperInvariant() : ArtifactTypeToLabelConverter.Label(Model.Type);
    /// <summary>
    /// Clamped so a negative engine size never reaches sorting or totals; SizeText still formats
    /// the raw value.
    /// </summary>
    public long SizeBytes => Math.Max(0, Model.SizeBytes);
    public string SizeText => BytesToTextConverter.Format(Model.SizeBytes);
    public DateTimeOffset? Timestamp => Model.ContentTimestampUtc;
    /// <summary>Local time in the current culture's short format, or a dash when there is none.</summary>
    public string DateText => Model.ContentTimestampUtc?.LocalDateTime
        .ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
    /// <summary>A row with no path of its own (a Safari tab has a URL, not a path on disk) shows its
    /// source instead of a gap.</summary>
    public string PathText => Model.OriginalPath ?? SourceText;
    public string SourceText => Model.Source switch
    {
        ArtifactSource.Device => Loc.Label("Device storage"),
        ArtifactSource.Backup => Loc.Label("Local backup"),
        ArtifactSource.SdCard => Loc.Label("Removable card"),
        ArtifactSource.AppDatabase => Loc.Label("App database"),
        ArtifactSource.AppData => Loc.Label("App data (deleted)"),
        ArtifactSource.Raw => Loc.Label("Raw search"),
        ArtifactSource.CloudBackup => Loc.Label("Cloud"),
        ArtifactSource.Trash => Loc.Label("Recycle bin"),
        _ => Loc.Label("Unknown source"),
    };
    public string MethodText => Model.Method switch
    {
        RecoveryMethod.FileCopy => Loc.Label("Direct copy"),
        RecoveryMethod.BackupExtraction => Loc.Label("Backup extraction"),
        RecoveryMethod.AppReconstruction => Loc.Label("App data"),
        RecoveryMethod.FreelistCarving or RecoveryMethod.WalReplay
            or RecoveryMethod.FtsIndexRead or RecoveryMethod.CallDbRead => Loc.Label("Rebuilt from deleted app data"),
        RecoveryMethod.RawSignatureCarving => Loc.Label("Found by raw search"),
        RecoveryMethod.FileSystemScan => Loc.Label("Found by the scan (copied when saved)"),
        RecoveryMethod.StorageCache => Loc.Label("Kept in an app's cache"),
        RecoveryMethod.RemovableMedia => Loc.Label("Named by the card's file system"),
        _ => Loc.Label("Unknown"),
    };
    /// <summary>
    /// Flagged only by the presence of the key; its value is never read here.
    /// </summary>
    public bool IsDuplicate => Model.Metadata.ContainsKey("Duplicate of");

    /// <summary>The plain-language bucket — the headline verdict (see <see cref="ArtifactQuality"/>),
    /// the same mapping the engine uses.</summary>
    public Core.Recovery.ArtifactQuality Quality => Core.Recovery.ArtifactQualityExtensions.Quality(Model);
    public string QualityText => Loc.Label(Core.Recovery.ArtifactQualityExtensions.Label(Quality));

    public IntegrityLevel Integrity => Model.Integrity.Level;
    public string IntegrityText => Model.Integrity.Level switch
    {
        IntegrityLevel.Verified => Loc.Label("Verified"),
        IntegrityLevel.Good => Loc.Label("Good"),
        IntegrityLevel.Partial => Loc.Label("Partial"),
        IntegrityLevel.Corrupt => Loc.Label("Corrupt"),
        _ => Loc.Label("Not evaluated"),
    };

    /// <summary>The chip/detail only when it says something <see cref="QualityText"/> doesn't — showing
    /// both side by side would state one thing twice.</summary>
    public bool ShowIntegrityChip =>
        !string.Equals(IntegrityText, QualityText, StringComparison.CurrentCultureIgnoreCase);
    /// <summary>
    /// Example: Good at 0.873 confidence with reason "header only" reads "Good (87%) — header
    /// only", with the percentage in the current culture's format.
    /// </summary>
    public string IntegrityDetail =>
        $"{IntegrityText} ({Model.Integrity.Confidence:P0})" +
        (string.IsNullOrWhiteSpace(Model.Integrity.Reason) ? "" : " — " + Model.Integrity.Reason);

    public bool HasFile { get; private set; }
    /// <summary>
    /// Both checks require a file on disk, so a pending copy is never offered as an image or a text
    /// file.
    /// </summary>
    public bool IsImage => HasFile && ImageExt.Contains(Extension);
    public bool IsTextFile => HasFile && TextExt.Contains(Extension);
    /// <summary>A row with no file behind it at all and none to extract — a Safari tab title, a message
    /// that only lives inside a parent backup — so its evidence is the detail pane, not something to
    /// open or export.</summary>
    public bool IsRecord => !HasFile && !IsNotCopied;
    /// <summary>Anything a user can export or open in a default app — a row the scan found but never
    /// read is just as much a file as one that already exists (see <see cref="IsNotCopied"/>).</summary>
    public bool IsFile => HasFile || IsNotCopied;
    /// <summary>Only for images, so a thumbnail is never asked to load anything else.</summary>
    public string? ThumbPath => IsImage ? Model.OutputPath : null;
    public string Snippet
    {
        get
        {
            // Truncation to 140 characters happens before line endings are replaced, so a CRLF
            // pair at the cut can leave a lone CR that then becomes a space.
            if (!string.IsNullOrWhiteSpace(Model.TextContent))
                return Model.TextContent.Length <= 140
                    ? Model.TextContent.ReplaceLineEndings(" ")
                    : Model.TextContent[..140].ReplaceLineEndings(" ") + "…";
            return "";
        }
    }

    /// <summary>The app this item came from, or "—".</summary>
    public string AppText => Model.SourceApp ?? "—";

    /// <summary>Size · date for files, snippet-or-date for records — one place that decides an item's
    /// metadata line, shared between the tile view and the list view.</summary>
    public string TileDetail => IsFile ? SizeText + " · " + DateText : (Snippet.Length > 0 ? Snippet : DateText);


    /// <summary>App, message id, sequence — everything the engine could say about this record beyond
    /// its title, as label/value rows the preview can show without knowing which kinds exist. The
    /// attachment key is excluded: it's a path, not something to read.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Details =>
        Model.Metadata.Where(kv => kv.Key is not ("Attachment file" or "App" or "Listed on device") && kv.Key != "Duplicate of"
                                                  && !string.IsNullOrWhiteSpace(kv.Value)).ToList();
    /// <summary>
    /// Rebuilds the Details list on every read.
    /// </summary>
    public bool HasDetails => Details.Count > 0;

    /// <summary>A message's media, if the scan carried one and its file is readable on disk — lets the
    /// preview open the attachment itself. One that was never copied out returns null here and sets
    /// <see cref="HasPendingAttachment"/> instead.</summary>
    public string? AttachmentPath =>
        Model.Metadata.TryGetValue("Attachment file", out var p) && File.Exists(p) ? p : null;

    /// <summary>
    /// True both for a readable attachment and for one that still has to be fetched from the
    /// engine.
    /// </summary>
    public bool HasAttachment => AttachmentPath is not null || HasPendingAttachment;

    /// <summary>
    /// Any status other than these three reads as Waiting.
    /// </summary>
    public string StatusText => Status switch
    {
        RecoverStatus.Recovering => Loc.Label("Recovering"),
        RecoverStatus.Completed => Loc.Label("Completed"),
        RecoverStatus.Failed => Loc.Label("Failed"),
        _ => Loc.Label("Waiting"),
    };

    /// <summary>Matches the content too: a message lives in a database, and a search for a word it
    /// mentions still has to find it.</summary>
    public bool Matches(string search) =>
        Name.Contains(search, StringComparison.OrdinalIgnoreCase)
        || Model.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
        || (Model.TextContent?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
        || (Model.OriginalPath?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
        || (Model.SourceApp?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false);

    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff" };

    private static readonly HashSet<string> TextExt = new(StringComparer.OrdinalIgnoreCase)
        { ".txt", ".csv", ".json", ".xml", ".vcf", ".ics", ".log", ".html", ".htm", ".md", ".ini" };
}
