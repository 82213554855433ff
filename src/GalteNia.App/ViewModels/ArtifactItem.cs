using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Core.Recovery;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>One item in the list. Wraps the engine's immutable RecoveredArtifact with selection state.</summary>
public sealed partial class ArtifactItem : ObservableObject
{
    public ArtifactItem(RecoveredArtifact model, int index)
    {
        // Classify against the PRE-copy shape, so the category chip does not
        // change just because the item has been saved.
        Category = ResultCategories.Of(model);
        Model = model;
        Index = index;
        Extension = ExtensionOf(model);
        // This is checked here and again only in Replace. A file removed from disk in between
        // still reads as present.
        HasFile = model.OutputPath is not null && File.Exists(model.OutputPath);
    }

    // The file's own extension wins: the output path, then the locator's
    // file name, then the original path, and only then the title.
    static string ExtensionOf(RecoveredArtifact m)
    {
        // Only the first non-null path is inspected. An output path without an extension sends the
        // lookup to the title, not to the locator or the original path. An empty string also
        // yields no extension and falls to the title. Example: with no output path and a locator
        // file name of "IMG_1.jpg", this gives ".jpg".
        var extension = Path.GetExtension(m.OutputPath ?? m.Locator?.FileName ?? m.OriginalPath ?? "");
        return extension is { Length: > 0 } ? extension : Path.GetExtension(m.Title);
    }

    public RecoveredArtifact Model { get; private set; }
    public int Index { get; }
    public string Extension { get; private set; }

    /// <summary>
    /// Swaps in the result of copying this item out (engine
    /// CopyOutAsync): the same artifact, now carrying its output path,
    /// checksum and integrity level. Re-derives what the old item cached,
    /// so the row reflects the file as it now is on disk.
    /// </summary>
    internal void Replace(RecoveredArtifact copied)
    {
        Model = copied;
        Extension = ExtensionOf(copied);
        HasFile = copied.OutputPath is not null && File.Exists(copied.OutputPath);
        // An empty property name tells WPF that every property changed, so all bindings re-read.
        // The computed properties here raise no change notices of their own, and all of them read
        // Model, Extension or HasFile.
        OnPropertyChanged(string.Empty);
    }

    [ObservableProperty] private int _queuePosition;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isPreviewed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
    private RecoverStatus _status;
    [ObservableProperty] private string? _recoveredPath;
    /// <summary>
    /// The saved file's name as shown to the user; empty for items that
    /// had not been saved.
    /// </summary>
    [ObservableProperty] private string? _recoveredDisplay;

    /// <summary>
    /// True when the engine still holds this content as a copy that has not
    /// been written to a file yet.
    /// </summary>
    public bool IsNotCopied => Model.IsPendingCopy;

    /// <summary>True when an attachment can still be copied but no saved attachment file exists.</summary>
    public bool HasPendingAttachment =>
        Model.AttachmentLocator != null && AttachmentPath == null;

    public ArtifactType Type => Model.Type;

    /// <summary>
    /// The category the engine's result classification files this under,
    /// taken before any copy. Filters and summary counts read this;
    /// <see cref="Type"/> stays for code that must act on the media kind.
    /// </summary>
    public ArtifactType Category { get; }

    /// <summary>
    /// A path that ends in a separator has no file name, so the title is shown instead.
    /// </summary>
    public string Name => Model.OutputPath is { } path && !string.IsNullOrEmpty(Path.GetFileName(path))
        ? Path.GetFileName(path)
        : Model.Title;

    public string Title => Model.Title;

    /// <summary>
    /// Length &gt; 1 needs at least one character after the dot, so ".jpg" becomes "JPG". Other
    /// kinds, or a missing extension, fall back to the type label.
    /// </summary>
    public string TypeText =>
        // For file-like kinds with a usable extension the label is the
        // extension itself; every other row is labelled by its type.
        Extension.Length > 1
            && Model.Type is ArtifactType.Document or ArtifactType.UnknownBinary
                or ArtifactType.Photo or ArtifactType.Audio or ArtifactType.Video
                or ArtifactType.Archive
            ? Extension[1..].ToUpperInvariant()
            : ArtifactTypeToLabelConverter.Label(Model.Type);

    /// <summary>
    /// Negative sizes clamp to zero here, and the thumbnail size test relies on that. SizeText
    /// formats the engine's raw value.
    /// </summary>
    public long SizeBytes => Math.Max(0, Model.SizeBytes);
    public string SizeText => BytesToTextConverter.Format(Model.SizeBytes);

    public DateTimeOffset? Timestamp => Model.ContentTimestampUtc;
    /// <summary>
    /// The date is shown in local time with the culture's short date and time. A missing timestamp
    /// shows a dash.
    /// </summary>
    public string DateText => Model.ContentTimestampUtc?.LocalDateTime
        .ToString("g", CultureInfo.CurrentCulture) ?? "—";

    public string PathText => Model.OriginalPath ?? SourceText;
    public string SourceText => Model.Source switch
    {
        ArtifactSource.LiveFilesystem => Loc.Label("Device storage"),
        ArtifactSource.CommandLine => Loc.Label("Local backup"),
        ArtifactSource.SdCardData => Loc.Label("Removable card"),
        ArtifactSource.AppDatabase => Loc.Label("App database"),
        ArtifactSource.SqliteDeletedRow => Loc.Label("App data (deleted)"),
        ArtifactSource.CarvedFile => Loc.Label("Raw search"),
        ArtifactSource.VendorBackup => Loc.Label("Cloud"),
        ArtifactSource.RecycleBin => Loc.Label("Recycle bin"),
        _ => Loc.Label("Unknown source")
    };

    public string MethodText => Model.Method switch
    {
        RecoveryMethod.DirectCopy => Loc.Label("Direct copy"),
        RecoveryMethod.UserExport => Loc.Label("Backup extraction"),
        RecoveryMethod.RelationalParse => Loc.Label("App data"),
        RecoveryMethod.SqliteUnallocatedCarve or RecoveryMethod.FreelistCarve
            or RecoveryMethod.WalRecovery or RecoveryMethod.JournalRecovery
            => Loc.Label("Rebuilt from deleted app data"),
        RecoveryMethod.CarvedContent => Loc.Label("Found by raw search"),
        RecoveryMethod.FileIndex => Loc.Label("Found by the scan (copied when saved)"),
        RecoveryMethod.CacheRecord => Loc.Label("Kept in an app's cache"),
        RecoveryMethod.FileSystemRecord => Loc.Label("Named by the card's file system"),
        _ => Loc.Label("Unknown")
    };

    /// <summary>
    /// True when the engine flagged this copy as byte-identical to another
    /// already in the result set (its "Duplicate of" mark).
    /// </summary>
    public bool IsDuplicate => Model.Metadata.ContainsKey("Duplicate of");

    /// <summary>The device a row was found for, when the scan
    /// recorded one.</summary>
    public string? SourceDevice =>
        Model.Metadata.GetValueOrDefault("Source device");

    /// <summary>Recovery quality derived from the engine's classification —
    /// not reconstructed from MIME types or list sizes.</summary>
    public ArtifactQuality Quality => Model.Quality();
    /// <summary>
    /// This is compared with IntegrityText after localization, ignoring case. Whether the integrity
    /// chip shows therefore depends on both translated labels.
    /// </summary>
    public string QualityText => Loc.Label(Model.Quality().Label());

    /// <summary>
    /// The integrity proof's own verdict: "Verified", "Good", "Partial",
    /// "Corrupt" or "Not evaluated". See <see cref="ShowIntegrityChip"/>.
    /// </summary>
    public IntegrityLevel Integrity => Model.Integrity.Level;
    public string IntegrityText => Model.Integrity.Level switch
    {
        IntegrityLevel.Verified => Loc.Label("Verified"),
        IntegrityLevel.Good => Loc.Label("Good"),
        IntegrityLevel.Partial => Loc.Label("Partial"),
        IntegrityLevel.Corrupt => Loc.Label("Corrupt"),
        _ => Loc.Label("Not evaluated")
    };

    /// <summary>
    /// Whether the integrity chip carries information the quality chip does
    /// not already give: it is hidden when both read the same text.
    /// </summary>
    public bool ShowIntegrityChip =>
        !string.Equals(IntegrityText, QualityText, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// P0 scales the confidence by 100 and rounds it to a whole percent in the current culture, so
    /// 0.875 shows as about "88 %". The dash and reason follow only when the reason has text.
    /// </summary>
    public string IntegrityDetail =>
        $"{IntegrityText} ({Model.Integrity.Confidence:P0})"
        + (string.IsNullOrWhiteSpace(Model.Integrity.Reason) ? "" : " — " + Model.Integrity.Reason);

    /// <summary>True when the engine actually saved this artifact to disk.</summary>
    public bool HasFile { get; private set; }

    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff" };
    private static readonly HashSet<string> TextExt = new(StringComparer.OrdinalIgnoreCase)
        { ".txt", ".csv", ".json", ".xml", ".vcf", ".ics", ".log", ".html", ".htm", ".md", ".ini" };

    public bool IsImage => HasFile && ImageExt.Contains(Extension);
    public bool IsTextFile => HasFile && TextExt.Contains(Extension);
    /// <summary>
    /// IsRecord and IsFile are exact complements, so every row is one or the other.
    /// </summary>
    public bool IsRecord => !HasFile && !IsNotCopied;
    public bool IsFile => HasFile || IsNotCopied;

    /// <summary>
    /// Largest un-copied image, in bytes, for which a thumbnail is still
    /// requested; above this none is fetched.
    /// </summary>
    internal const long ThumbMaxBytes = 25L << 20;

    /// <summary>
    /// The view's thumbnail accessor: fetches this item's thumbnail and
    /// stores the result in <see cref="FetchedThumb"/>.
    /// </summary>
    internal static Action<ArtifactItem>? ThumbWanted;

    /// <summary>
    /// A thumbnail fetched for an artifact that is not itself a saved image,
    /// cached back on the item. Null until the fetch lands.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ThumbPath), nameof(HasThumb))]
    private string? _fetchedThumb;

    /// <summary>
    /// Clears the one-request guard so a failed or cancelled thumbnail
    /// fetch can be asked for again.
    /// </summary>
    internal void ThumbFailed() { _thumbAsked = false; }

    // One request per item; without this, every scroll past the viewport
    // re-queued the request for every row already asked for.
    private bool _thumbAsked;

    /// <summary>
    /// Reading this getter can start a fetch, so a binding on it drives the requests. The result
    /// arrives later through FetchedThumb, whose change raises ThumbPath again.
    /// </summary>
    public string? ThumbPath
    {
        get
        {
            // Where the file already IS an image, its own path is the
            // cheapest thumbnail there is — no provider round trip.
            if (IsImage) return Model.OutputPath;
            if (FetchedThumb is { } fetched) return fetched;

            // Something wants this thumbnail → ask for it. Once per
            // item; the answer binds through FetchedThumb.
            if (!_thumbAsked && WantsThumb)
            {
                // The flag is set before the callback runs. If the handler stores FetchedThumb at
                // once and the binding re-reads ThumbPath, no second request goes out.
                _thumbAsked = true;
                // With no handler assigned, the item is still marked as asked. It is not asked
                // again until ThumbFailed clears the flag.
                ThumbWanted?.Invoke(this);
            }
            return null;
        }
    }

    /// <summary>
    /// True when the row has something to show for itself: its own image, or
    /// a thumbnail already fetched back. Otherwise the tile draws a glyph.
    /// </summary>
    public bool HasThumb => IsImage || FetchedThumb is not null;

    /// <summary>
    /// Whether this row's content should be fetched as a thumbnail: an image
    /// the engine holds but has not written to a file, with a known size
    /// within <see cref="ThumbMaxBytes"/>, not marked as encrypted or as a
    /// failed copy, and not an encrypted archive entry without a key.
    /// </summary>
    public bool WantsThumb
    {
        get
        {
            // Only content the engine still holds qualifies. A saved image uses its own path
            // instead (see ThumbPath).
            if (!IsNotCopied || HasFile || !ImageExt.Contains(Extension)) return false;
            var size = SizeBytes;
            // A size of zero or less is taken as unknown. The cap is 25 << 20 = 26,214,400 bytes;
            // one byte more fetches nothing.
            if (size <= 0 || size > ThumbMaxBytes) return false;
            if (Model.Metadata.ContainsKey("Encryption")) return false;
            // A copy that genuinely failed has nothing to fetch either.
            if (Model.Metadata.ContainsKey("Copy failed")) return false;
            // Nor does an encrypted archive entry whose key is unknown.
            return Model.Locator is not { Kind: ContentLocatorKind.ArchiveEntry, EntryEncrypted: true, EntryKey: null };
        }
    }

    /// <summary>
    /// The text is cut to 140 characters plus an ellipsis before line endings become spaces, so a
    /// shown snippet never exceeds 141 characters.
    /// </summary>
    public string Snippet => !string.IsNullOrWhiteSpace(Model.TextContent)
        ? (Model.TextContent.Length > 140 ? Model.TextContent[..140] + "…" : Model.TextContent)
            .ReplaceLineEndings(" ")
        : "";

    /// <summary>The owning app, when recovery identified one (e.g. WhatsApp).</summary>
    public string AppText => Model.SourceApp ?? "—";

    /// <summary>
    /// Second line of a grid tile: the file size and date for a file,
    /// or a text preview (else the date) for a record.
    /// </summary>
    public string TileDetail => IsFile
        ? SizeText + " · " + DateText
        : (Snippet.Length > 0 ? Snippet : DateText);

    /// <summary>
    /// The metadata the detail panel should show: everything the recovering
    /// engine recorded, minus rows surfaced elsewhere in the panel (the
    /// attachment has its own link, the app, the device listing) or that
    /// would be noise (an empty value, and the internal "Duplicate of"
    /// pointer). Kept in the engine's order.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Details =>
        Model.Metadata
            .Where(kv => kv.Key != "Attachment file"
                         && kv.Key != "App"
                         && kv.Key != "Listed on device"
                         && kv.Key != "Duplicate of"
                         && !string.IsNullOrWhiteSpace(kv.Value))
            .ToList();

    public bool HasDetails => Details.Count > 0;

    /// <summary>Returns the saved attachment file's path when it exists on disk.</summary>
    public string? AttachmentPath =>
        Model.Metadata.TryGetValue("Attachment file", out var p) && File.Exists(p) ? p : null;

    /// <summary>True when the row has an attachment, saved or still to copy.</summary>
    public bool HasAttachment => AttachmentPath is not null || HasPendingAttachment;

    /// <summary>
    /// Any other status, including the default value, reads as Waiting.
    /// </summary>
    public string StatusText => Status switch
    {
        RecoverStatus.Recovering => Loc.Label("Recovering"),
        RecoverStatus.Completed => Loc.Label("Completed"),
        RecoverStatus.Failed => Loc.Label("Failed"),
        _ => Loc.Label("Waiting")
    };

    /// Free-text search across the file name, title, message text, source path and app.
    public bool Matches(string search) =>
        Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
        Model.Title.Contains(search, StringComparison.OrdinalIgnoreCase) ||
        (Model.TextContent?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
        (Model.OriginalPath?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
        (Model.SourceApp?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false);
}
