using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Engine.Carving;
using GalteNia.Engine.FileSystems;
using GalteNia.Engine.Images;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Recovers files from inside the acquired image when that image is a memory card rather than a
/// phone: names and folders from the card's own file system first, then whatever remains,
/// matched by content.
/// </summary>
/// <remarks>
/// An E01 or split image is read through the same media reader as a plain one. Both passes keep a
/// checkpoint so a later scan resumes where the previous one stopped, and any find by content
/// that starts inside a file the file system lists is dropped.
/// </remarks>
public sealed class SdCardCarveExtractor : IArtifactExtractor
{
    private readonly IFileCarver _carver;
    private readonly IVolumeFileSystemReader _volumes;

    public SdCardCarveExtractor(IFileCarver carver, IVolumeFileSystemReader volumes)
    {
        _carver = carver;
        _volumes = volumes;
    }

    public string Name => "Removable-storage signature carver";

    public IReadOnlyCollection<ArtifactType> Produces { get; } =
        [ArtifactType.Photo, ArtifactType.Video, ArtifactType.Audio, ArtifactType.Document,
         ArtifactType.ApplicationData, ArtifactType.Archive, ArtifactType.Contact];

    public bool CanResumeMidStage => true;

    public bool CanHandle(ExtractionContext ctx)
    {
        // An imported file that holds the card's media is always handled.
        if (ImportedImage(ctx) is not null) return true;

        return ctx.Request.IncludeSdCard && ctx.Request.Mode is ScanMode.Quick or ScanMode.Deep or ScanMode.Raw
            && ResolveSource(ctx) is not null;
    }

    // An imported file that holds media: a media image, or a legacy backup that holds media.
    private static string? ImportedImage(ExtractionContext ctx)
    {
        string? path = ctx.Session.Device.ImportedPath;
        if (path is null || !File.Exists(path)) return null;
        return ctx.Session.Device.ImportedKind is ImportedSourceKind.DiskImage
                || (ctx.Session.Device.ImportedKind is ImportedSourceKind.LegacyPhoneBackup
                    && LegacyPhoneBackupExtractor.HoldsMedia(path))
            ? path : null;
    }

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, [EnumeratorCancellation] CancellationToken ct = default)
    {
        string? image = ResolveSource(ctx);
        if (image is null) yield break;

        // Check that the media opens before anything else: a failure is reported and ends the scan.
        var open = EvidenceImage.OpenMedia(image);
        if (open.IsFailure) { ctx.Warnings.Add(open.Error); yield break; }
        // The media is only opened as a probe. Each pass opens its own reader later through Media,
        // which throws IOException if a later open fails.
        await open.Value.DisposeAsync().ConfigureAwait(false);

        foreach (string fact in ImageFacts(image)) ctx.Warnings.Add(fact);

        // Everything the file system knows — present and deleted — is listed with its real name
        // and folder; its content ranges are kept so the carve below can skip any find inside
        // one: the same file recovered twice, once by the file system and once by finding its
        // content somewhere else on the card.
        var fileSystemRanges = new List<ByteRange>();
        // The key suffix keeps this count separate from the carve offset, which is stored under
        // the bare image path.
        string fileSystemCheckpoint = image + "|file-system";
        long listedBefore = ctx.CarveOffsets.GetValueOrDefault(fileSystemCheckpoint);
        // On an Android device without an imported image, present files are not listed here.
        bool listPresentFiles = (ctx.Session.Device.Platform != MobilePlatform.Android
                || ImportedImage(ctx) is not null)
            // A card that was also picked up as a backup has its present files listed by that
            // backup's reader; here only their ranges are noted.
            && !ctx.DiscoveredBackups.Contains(image, StringComparer.OrdinalIgnoreCase);
        var conflicts = new List<string>();
        int fileSystemRecords = 0;
        int fileSystemDeleted = 0, fileSystemInPlace = 0, fileSystemLost = 0, fileSystemPresent = 0;

        // Two separate readers are used: one walks the file-system structures while the other
        // reads file content for checking and hashing, so neither disturbs the other's position.
        await using (Stream fileSystem = Media(image))
        await using (Stream content = Media(image))
        {
            foreach (VolumeFileEntry file in _volumes.Read(fileSystem, conflicts, ct))
            {
                ct.ThrowIfCancellationRequested();
                if (!file.IsDeleted)
                {
                    // Present files always claim their ranges, even when they are not emitted
                    // here, so the carve below never lists their content a second time.
                    fileSystemRanges.AddRange(file.Extents);
                    // The range has already been noted, so skipping here drops only the listing of
                    // a present file.
                    if (!listPresentFiles) continue;
                }

                var artifact = ToArtifact(ctx, image, content, file);
                // A deleted file whose content is still in place owns its ranges just like a
                // present file.
                if (file.IsDeleted && artifact.Locator is not null
                    && artifact.Integrity.Level != IntegrityLevel.Corrupt)
                    fileSystemRanges.AddRange(file.Extents);
                if (!ctx.Request.Wants(artifact.Type)) continue;
                if (file.IsDeleted)
                {
                    fileSystemDeleted++;
                    if (artifact.Locator is null || artifact.Integrity.Level == IntegrityLevel.Corrupt)
                        fileSystemLost++;
                    else fileSystemInPlace++;
                }
                else fileSystemPresent++;
                // Every finding is a checkpoint: the file system's own listing can hold hundreds
                // of entries, and a cancel mid-way must not lose the ones already yielded.
                if (++fileSystemRecords <= listedBefore) continue;   // listed earlier by the previous pass
                // The checkpoint is written before the yield, so an entry that was handed over is
                // never listed again after a cancel.
                ctx.CarveOffsets[fileSystemCheckpoint] = fileSystemRecords;
                yield return artifact;
            }
        }
        foreach (string conflict in conflicts) ctx.Warnings.Add(conflict);
        if (fileSystemRecords > 0)
            ctx.Warnings.Add($"Card file system: {fileSystemDeleted:N0} deleted file(s) listed with "
                + $"their original names and folders ({fileSystemInPlace:N0} with "
                + $"their content still in place, {fileSystemLost:N0} whose content has been "
                + "overwritten — listed for the record)"
                + (listPresentFiles ? $"; {fileSystemPresent:N0} present file(s)." : "."));

        // Sorted once: checked per carver hit below, which can turn up tens of thousands of
        // finds; a linear scan over the file list each would be quadratic. Zero-length listings
        // are dropped first — a file with no bytes has no content to overlap another file with.
        var fileSystemSpans = fileSystemRanges
            .Where(r => r.Length > 0).OrderBy(r => r.Offset).ToArray();
        var spanOffsets = fileSystemSpans.Select(r => r.Offset).ToArray();

        // Content carving over the rest. Open the media again: the file system pass above
        // has closed its readers.
        int skippedInListedFiles = 0;
        // Carved files are written to a working folder and deleted once they have been located.
        string reportDir = Path.Combine(ctx.WorkingDirectory, "carve-card");
        await using Stream media = Media(image);
        var options = new CarveOptions
        {
            ValidateStructure = true,
            ComputeHash = ctx.Request.HashArtifacts,
            RepairTruncated = false,
            TypeFilter = ctx.Request.Mode is ScanMode.Deep or ScanMode.Raw || ImportedImage(ctx) is not null
                ? null
                : new HashSet<string> { "jpeg", "png", "mp4", "mov", "3gp", "heic", "avif", "pdf" },
            StartOffset = ctx.CarveOffsets.GetValueOrDefault(image),
        };
        await foreach (var c in _carver.CarveAsync(media, reportDir, options, null, ct)
                                       .ConfigureAwait(false))
        {
            // The checkpoint is set to the end of each hit, even one dropped below as a duplicate,
            // so a resumed carve starts past it. Example: a hit at 0x1000 of 4,096 bytes stores
            // 8,192.
            ctx.CarveOffsets[image] = c.Offset + c.SizeBytes;
            // Carved output is only a working copy; the locator points into the image itself, so
            // the copy can go as soon as its offset and size are known.
            TryDelete(c.OutputPath);
            if (Inside(spanOffsets, fileSystemSpans, c.Offset)) { skippedInListedFiles++; continue; }
            yield return new RecoveredArtifact
            {
                Type = MapType(c.Type),
                Source = ArtifactSource.SdCardData,
                Method = RecoveryMethod.CarvedContent,
                Title = $"{Path.GetFileName(c.OutputPath)} (@0x{c.Offset:X})",
                SizeBytes = c.SizeBytes,
                Sha256 = c.Sha256,
                Integrity = c.Integrity,
                Locator = HostRange(image, c),
                Metadata = new Dictionary<string, string> { ["Found inside"] = image },
            };
        }
        if (skippedInListedFiles > 0)
            ctx.Warnings.Add($"Card search by content: {skippedInListedFiles:N0} find(s) were "
                + "files (or pictures inside files) the card's file system already lists, and "
                + "were not listed twice.");
    }

    // Whether an offset falls inside one of the listed files' ranges, sorted by where they start.
    private static bool Inside(long[] starts, ByteRange[] ranges, long offset)
    {
        // starts must be sorted ascending and parallel to ranges, so ranges[i] is the range whose
        // start is starts[i]. A miss returns the bitwise complement of the first larger start; one
        // step back gives the last range starting at or before the offset. Example: starts 100,
        // 500 and offset 300 give ~1, so i becomes 0, and 300 is inside only if range 0 reaches
        // past 300. An offset before every start leaves -1 and is reported as outside.
        int i = Array.BinarySearch(starts, offset);
        if (i < 0) i = ~i - 1;
        // Only the nearest range starting at or before the offset is checked. A longer range that
        // starts earlier and still covers the offset is not consulted.
        return i >= 0 && offset < ranges[i].Offset + ranges[i].Length;
    }

    // Everything known about one file the card's file system records: where its content is,
    // whether it has been deleted and, when it has, whether that content is still all in place.
    private static RecoveredArtifact ToArtifact(ExtractionContext ctx, string image, Stream content,
        VolumeFileEntry f)
    {
        // Without a recorded time zone the offset is left out.
        static string Stamp(DateTimeOffset t, bool noZone) =>
            t.ToString(noZone ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss zzz",
                          CultureInfo.InvariantCulture);

        var metadata = new Dictionary<string, string>
        {
            ["Found inside"] = image,
            ["File system"] = f.Volume,
            ["Path on card"] = f.Path,
        };
        if (f.Created is { } created) metadata["Created"] = Stamp(created, f.TimesWithoutZone);
        if (f.Modified is { } modified) metadata["Modified"] = Stamp(modified, f.TimesWithoutZone);
        if (f.Accessed is { } opened) metadata["Last opened"] = opened.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The note is added only when a created or modified time exists to describe. The access
        // time is a date only and does not count.
        if (f.TimesWithoutZone && (f.Created ?? f.Modified) is not null)
            metadata["Times"] = "the card's clock (no time zone recorded); shown in this PC's time zone";
        if (f.IsDeleted)
            metadata["Original deleted"] = f.InDeletedFolder
                ? "Deleted with its folder"
                : "Deleted (entry marked deleted in the card's file system)";
        if (f.Note is not null) metadata["Note"] = f.Note;
        // The piece count is shown only for fragmented files. The locator carries the extents only
        // in that case too.
        if (f.Extents.Count > 1) metadata["Pieces"] = f.Extents.Count.ToString(CultureInfo.InvariantCulture);

        ContentLocator? locator = null;
        string? sha256 = null;
        string? checkType = ValidatorType(f.Name);
        long totalLength = f.Extents.Sum(e => e.Length);

        // What could still be recovered, and how trusted that content is.
        IntegrityScore integrity;
        if (f.State == VolumeFileState.Intact)
        {
            // A present file counts as verified only when its extents add up to exactly its
            // recorded size. Otherwise the fraction is what the extents cover. Example: 3,000 of
            // 4,000 bytes gives 0.75. Max guards against a zero recorded size.
            integrity = totalLength == f.SizeBytes
                ? IntegrityScore.Verified("read through the card's allocation table")
                : IntegrityScore.Partial((double)totalLength / Math.Max(1, f.SizeBytes), f.Note);
            return Finish();
        }
        if (f.State is VolumeFileState.Overwritten or VolumeFileState.OnlyNameLeft)
        {
            integrity = IntegrityScore.Corrupt(f.State == VolumeFileState.OnlyNameLeft
                ? "the entry no longer says where its content was"
                : $"its content was overwritten by later files ({f.Note})");
            metadata["Content"] = "Not recoverable (overwritten)";
            return Finish();
        }
        // A freed file can still be completely intact: its own structure decides.
        using (var contents = new ExtentStream(content, f.Extents))
        {
            if (checkType is not null)
            {
                var maybeIntact = IntegrityValidator.Validate(contents, checkType);
                // A validator result of Intact or Verified is raised to Verified with a reason
                // saying how the clusters were found. Corrupt is reworded to say the clusters were
                // reused. Any other level passes through unchanged.
                integrity = maybeIntact.Level switch
                {
                    IntegrityLevel.Good or IntegrityLevel.Verified => IntegrityScore.Verified(f.State == VolumeFileState.Recoverable
                        ? "its exact clusters are still free and the file's own structure checks out"
                        : "read as consecutive free clusters; the file's own structure checks out"),
                    IntegrityLevel.Corrupt => IntegrityScore.Corrupt(
                        $"its clusters no longer hold this file (probably reused, then freed again): {maybeIntact.Reason}"),
                    _ => maybeIntact,
                };
            }
            else
            {
                // A freed file of a type with no structure check cannot be confirmed. It is listed
                // as unverified with a fixed 0.3.
                integrity = new IntegrityScore(IntegrityLevel.Unknown, 0.3,
                    "its clusters are still free, but this kind of file has no structure check");
            }
            // Content that no longer belongs to this file gets no hash.
            if (ctx.Request.HashArtifacts && integrity.Level != IntegrityLevel.Corrupt)
            {
                // The stream is rewound because validation has already read it.
                contents.Position = 0;
                sha256 = Convert.ToHexStringLower(SHA256.HashData(contents));
            }
        }
        metadata["Content"] = integrity.Level == IntegrityLevel.Corrupt
            ? "Not recoverable (overwritten)"
            : f.State == VolumeFileState.Recoverable
                ? "In place (exact clusters known)"
                : "In place (consecutive clusters)";

        return Finish();

        RecoveredArtifact Finish()
        {
            // A corrupt or zero-length file gets no locator, so it is listed for the record only,
            // with a text summary instead of exportable content.
            if (integrity.Level != IntegrityLevel.Corrupt && totalLength > 0)
                locator = new ContentLocator
                {
                    Kind = ContentLocatorKind.HostFileRange,
                    Path = image,
                    Offset = f.Extents[0].Offset,
                    // Total length across all pieces, so a fragmented file is exported in full.
                    Length = totalLength,
                    Extents = f.Extents.Count > 1 ? f.Extents : null,
                    // The file's own name, kept for export.
                    FileName = f.Name,
                    CarveType = checkType,
                };
            // A file still in place is hashed here; freed files were hashed while being checked.
            if (locator is not null && f.State == VolumeFileState.Intact && ctx.Request.HashArtifacts)
            {
                using var contents = new ExtentStream(content, f.Extents);
                sha256 = Convert.ToHexStringLower(SHA256.HashData(contents));
            }

            return new RecoveredArtifact
            {
                Type = FileTypes.Classify(f.Name),
                Source = ArtifactSource.SdCardData,
                Method = RecoveryMethod.FileSystemRecord,
                Title = f.Name,
                OriginalPath = f.Path,
                SizeBytes = f.SizeBytes,
                Sha256 = sha256,
                ContentTimestampUtc = f.Modified ?? f.Created,
                Integrity = integrity,
                Locator = locator,
                TextContent = locator is null
                    ? $"{f.Path} · {f.SizeBytes:N0} bytes · content overwritten"
                    : null,
                Metadata = metadata,
            };
        }
    }

    // The structure-check type for a file name's extension; null when there is none.
    internal static string? ValidatorType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpe" or ".jpeg" => "jpeg",
        ".png" => "png",
        ".gif" => "gif",
        ".pdf" => "pdf",
        ".mp4" or ".m4v" => "mp4",
        ".mov" => "mov",
        ".3gp" or ".3g2" => "3gp",
        ".m4a" => "m4a",
        ".heic" or ".heif" => "heic",
        ".avif" => "avif",
        ".zip" or ".apk" or ".odt" or ".ods" or ".docx" or ".xlsx" or ".pptx" or ".epub" => "zip",
        ".wav" => "wav",
        ".webp" => "webp",
        ".db" or ".sqlite" or ".sqlite3" => "sqlite",
        ".flac" => "flac",
        ".ogg" or ".opus" => "ogg",
        ".mp3" => "mp3",
        ".tif" or ".dng" or ".tiff" => "tiff",
        ".cr2" => "cr2",
        ".vcf" => "vcf",
        ".ics" => "ics",
        _ => null,
    };

    internal static ContentLocator HostRange(string image, CarvedFile c) => new()
    {
        Kind = ContentLocatorKind.HostFileRange,
        Path = image,
        Offset = c.Offset,
        Length = c.SizeBytes,
        FileName = Path.GetFileName(c.OutputPath),
        CarveType = c.Type,
    };

    /// <summary>
    /// A working copy that cannot be removed is left behind. The failure does not stop the scan.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { /* best effort */ }
        catch (UnauthorizedAccessException) { }
    }

    private static Stream Media(string path)
    { var r = EvidenceImage.OpenMedia(path); if (!r.IsSuccess) throw new IOException("'" + path + "' could not be opened again."); return r.Value; }

    // What the image is made of and what the examiner recorded about it — shown with the scan so
    // the case details (case number, evidence number, examiner, the stored MD5) go with every
    // number the scan produces.
    private static IEnumerable<string> ImageFacts(string path)
    {
        EvidenceImageFormat kind = EvidenceImage.Identify(path);
        // Only split raw and E01 images carry segment and case details. Any other format, or a
        // description that fails, adds nothing.
        if (kind is not (EvidenceImageFormat.SplitRaw or EvidenceImageFormat.Ewf)) yield break;
        var description = EvidenceImage.Describe(path);
        if (description.IsFailure) yield break;
        var d = description.Value;

        var parts = new List<string> { $"{d.MediaSize:N0} bytes of media in {d.SegmentFiles.Count} file(s)" };
        if (d.CaseNumber is not null) parts.Add($"case {d.CaseNumber}");
        if (d.EvidenceNumber is not null) parts.Add($"evidence {d.EvidenceNumber}");
        if (d.Examiner is not null) parts.Add($"examiner {d.Examiner}");
        if (d.AcquisitionDate is not null) parts.Add($"acquired {d.AcquisitionDate}");
        if (d.AcquisitionSoftware is not null) parts.Add($"by {d.AcquisitionSoftware}");
        if (d.StoredMd5 is not null) parts.Add($"stored MD5 {d.StoredMd5} (not re-verified by this scan)");

        yield return (d.Format == EvidenceImageFormat.Ewf ? "E01 evidence image: " : "Split raw image: ")
            + string.Join(", ", parts) + ".";
    }

    private static string? ResolveSource(ExtractionContext ctx)
    {
        string? imported = ImportedImage(ctx);
        if (imported is not null) return imported;
        if (ctx.Request.RawImagePath is { Length: > 0 } path && File.Exists(path)) return path;
        const string output = "source.img";
        string candidate = Path.Combine(ctx.Request.OutputDirectory, output);
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>
    /// Type names that are not listed, including any the carver adds later, fall back to Other.
    /// </summary>
    internal static ArtifactType MapType(string t) => t switch
    {
        "jpeg" or "heic" or "avif" or "webp" or "tiff" or "png" or "gif" or "cr2" or "tiff-be" => ArtifactType.Photo,
        "mp4" or "mov" or "3gp"                             => ArtifactType.Video,
        "flac" or "mp3" or "m4a" or "wav" or "ogg" or "amr" => ArtifactType.Audio,
        "pdf"                                               => ArtifactType.Document,
        "sqlite"                                            => ArtifactType.ApplicationData,
        "gzip" or "zip" or "rar" or "7z"                    => ArtifactType.Archive,
        "vcf"                                               => ArtifactType.Contact,
        "ics"                                               => ArtifactType.CalendarEvent,
        _                                                   => ArtifactType.UnknownBinary,
    };
}
