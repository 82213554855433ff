using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.Reporting;

/// <summary>
/// Turns a scan result into a folder the examiner can actually use: the recovered files under a
/// tidy category layout, a manifest with a SHA-256 per file, and the requested report copies.
/// The originals on the device are never modified.
/// </summary>
public sealed class ArtifactExportService : IArtifactExportService
{
    /// <summary>
    /// Emits a UTF-8 byte-order mark, so a spreadsheet opening the tables or the manifest reads
    /// them as UTF-8. The HTML pages below are written without one.
    /// </summary>
    private static readonly UTF8Encoding CsvEncoding = new(encoderShouldEmitUTF8Identifier: true);
    private readonly IReadOnlyList<IReportExporter> _reports;

    public ArtifactExportService(IEnumerable<IReportExporter> reports) => _reports = [.. reports];

    public async Task<Result<string>> ExportAsync(RecoveryResult result, string outputDirectory,
        ArtifactExportOptions? options = null, IProgress<int>? itemsDone = null, CancellationToken ct = default)
    {
        options ??= new ArtifactExportOptions();
        try
        {
            Directory.CreateDirectory(outputDirectory);
            var manifest = new StringBuilder(
                "type,title,source,method,deleted,integrity,size,sha256,output,verified\n");
            // Each record type goes to its own CSV, so the examiner gets a flat table per
            // category instead of one file where every column belongs to only some of the rows.
            var tables = new Dictionary<ArtifactType, StringBuilder>();
            var savedRows = new List<(RecoveredArtifact Artifact, string Attachment)>();
            var copyErrors = new List<string>();
            int done = 0, skipped = 0;

            IEnumerable<RecoveredArtifact> wanted = result.Artifacts;
            // An empty category set means no filter. Otherwise an artifact passes on either its
            // own type or its result category.
            if (options.Categories.Count > 0)
                wanted = wanted.Where(a => options.Categories.Contains(a.Type)
                    || options.Categories.Contains(ResultCategories.Of(a)));
            // Applied after the category filter, so both must hold.
            if (options.DeletedOnly) wanted = wanted.Where(a => a.WasDeleted);

            foreach (var a in wanted)
            {
                ct.ThrowIfCancellationRequested();
                // Only artifacts whose staged file still exists are filed. Every other artifact
                // becomes a record row instead.
                if (a.OutputPath is not null && File.Exists(a.OutputPath))
                {
                    var dest = Path.Combine(outputDirectory, ResultCategories.Name(ResultCategories.Of(a)));
                    if (options.PreserveFolderStructure)
                    {
                        // Keep the original folder path as a tree under the category, so an
                        // examiner sees the same hierarchy the app had rather than a flat dump.
                        // An over-long candidate falls back to the category folder rather than
                        // failing the whole export.
                        var relative = RelativeFolder(a.OriginalPath);
                        // The limit is 200 characters for the whole destination folder. Past it
                        // the relative path is dropped in full, not shortened.
                        if (relative is not null && Path.Combine(dest, relative).Length < 200)
                            dest = Path.Combine(dest, relative);
                    }
                    Directory.CreateDirectory(dest);
                    var name = SafeSegment(Path.GetFileName(a.OutputPath!));
                    // With SkipExisting, a file already in the folder with the same contents is
                    // reused and counted as skipped instead of being written again.
                    var target = options.SkipExisting
                        ? FindIdentical(Path.Combine(dest, name), a.OutputPath!, a.Sha256)
                        : null;
                    // A staged copy inside the staging area is moved, which skips a whole second
                    // write — meaningful for a multi-gigabyte extraction. Anywhere else the file
                    // is copied, since another result may still reference it.
                    bool moved = false;
                    if (target is null)
                    {
                        // UniquePath never returns an existing file, so Place's copy or move,
                        // neither of which overwrites, does not collide with a file already there.
                        target = UniquePath(Path.Combine(dest, name));
                        moved = Place(a.OutputPath!, target, options.MoveFromDirectory);
                    }
                    else skipped++;

                    // Verify the copy, not the staging area: the bytes the examiner receives
                    // are what must match what was recovered.
                    var copyError = moved
                        ? new FileInfo(target).Length == a.SizeBytes
                            ? null : "size changed while moving the copy into place"
                        : VerifyCopy(a.OutputPath!, target, a.Sha256);
                    if (copyError is not null)
                    {
                        copyErrors.Add($"{a.Title}: {copyError}");
                        // A copy that cannot be deleted is left in place. The error is already
                        // recorded above. A moved file is kept, since it is the only copy.
                        if (!moved)
                            try { File.Delete(target); } catch (IOException) { }
                    }
                    // A file carried its recovery time, not when the owner made it; the
                    // examiner's own file explorer should show the original time too.
                    else if (a.ContentTimestampUtc is { } stamp)
                    {
                        // Only a verified copy gets its timestamp set.
                        try { File.SetLastWriteTimeUtc(target, stamp.UtcDateTime); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }

                    // A repaired copy travels with its original, or the examiner never learns
                    // the recovery layer had to work it.
                    if (copyError is null
                        && a.Metadata.GetValueOrDefault("Repaired copy") is { } repaired && File.Exists(repaired))
                    {
                        // The repaired copy sits beside its file under an inserted ".repaired":
                        // photo.jpg becomes photo.repaired.jpg, or photo.repaired_1.jpg if that
                        // name is taken. It gets no manifest row of its own.
                        var keep = UniquePath(Path.Combine(Path.GetDirectoryName(target)!,
                            Path.GetFileNameWithoutExtension(target) + ".repaired" + Path.GetExtension(target)));
                        try { Place(repaired, keep, options.MoveFromDirectory); }
                        catch (IOException ex) { copyErrors.Add($"{a.Title}: repaired copy not saved ({ex.Message})"); }
                    }
                    // A failed copy keeps its manifest row with an empty output column, so every
                    // filed artifact is still listed.
                    manifest.Append(Csv(a.Type.ToString())).Append(',').Append(Csv(a.Title)).Append(',')
                            .Append(a.Source).Append(',').Append(a.Method).Append(',').Append(a.WasDeleted).Append(',')
                            .Append(a.Integrity.Level).Append(',').Append(a.SizeBytes).Append(',')
                            .Append(a.Sha256 ?? "")
                            .Append(',').Append(Csv(copyError is null ? Path.GetRelativePath(outputDirectory, target) : ""))
                            .Append(',').Append(copyError is null ? (a.Sha256 is null ? "size" : "sha256") : "FAILED")
                            .Append('\n');
                }
                else
                {
                    // There is nothing to file, but it is a record of work, and it is only
                    // useful if its fields are actually its own. The separate columns below are
                    // what a spreadsheet or SQL import requires.
                    // A message's attachment, when one was extracted, is filed with the export.
                    var attachment = "";
                    // An attachment is filed only when asked for and when the extracted file still
                    // exists. Otherwise the attachment column falls back to the "Attachment"
                    // metadata text.
                    if (options.IncludeAttachments
                        && a.Metadata.TryGetValue("Attachment file", out var attachmentFile)
                        && File.Exists(attachmentFile))
                    {
                        // Grouping per conversation keeps an attachment next to the rest of its
                        // thread instead of in an exhibit-wide dumping directory.
                        var folder = Path.Combine(outputDirectory, "Message attachments",
                            SafeSegment(a.Metadata.GetValueOrDefault("Conversation")
                                        ?? a.SourceApp ?? "Other"));
                        Directory.CreateDirectory(folder);
                        var target = UniquePath(Path.Combine(folder, SafeSegment(Path.GetFileName(attachmentFile))));
                        // The size is read before placing, because after a move the source no
                        // longer exists.
                        var size = new FileInfo(attachmentFile).Length;
                        var moved = Place(attachmentFile, target, options.MoveFromDirectory);
                        var problem = moved
                            ? new FileInfo(target).Length == size ? null : "size changed while moving"
                            : VerifyCopy(attachmentFile, target, null);
                        if (problem is not null)
                        {
                            // A half-copied attachment would look recovered when it is not, so
                            // it is checked like any other copy.
                            copyErrors.Add($"{a.Title} (attachment): {problem}");
                        }
                        else
                        {
                            attachment = Path.GetRelativePath(outputDirectory, target);
                        }
                    }
                    // The row is kept even when its attachment failed; its attachment column is
                    // then empty.
                    savedRows.Add((a, attachment));

                    // One CSV per record type; an unrecognised category still gets its own
                    // table rather than being dropped to make the export tidy.
                    var cat = ResultCategories.Of(a);
                    // The header is written only when a category's first row arrives, so every
                    // table holds at least one row.
                    if (!tables.TryGetValue(cat, out var csv))
                    {
                        tables[cat] = csv = new StringBuilder(
                            "title,app,timestamp,deleted,integrity,conversation,direction,from_or_with,to,duration,attachment,content\n");
                    }
                    csv.Append(Csv(a.Title)).Append(',')
                        .Append(Csv(a.SourceApp ?? "")).Append(',')
                        .Append(a.ContentTimestampUtc?.ToString("O") ?? "").Append(',')
                        .Append(a.WasDeleted).Append(',')
                        .Append(a.Integrity.Level).Append(',')
                        .Append(Csv(Meta("Conversation"))).Append(',')
                        .Append(Csv(Meta("Direction"))).Append(',')
                        .Append(Csv(Meta("From").Length > 0 ? Meta("From") : Meta("With"))).Append(',')
                        .Append(Csv(Meta("To"))).Append(',')
                        .Append(Csv(Meta("Duration"))).Append(',')
                        .Append(Csv(attachment.Length > 0 ? attachment : Meta("Attachment"))).Append(',')
                        .Append(Csv(a.TextContent ?? "")).Append('\n');

                    // A missing key gives an empty string, so every row has all twelve columns.
                    string Meta(string key) => a.Metadata.GetValueOrDefault(key) ?? "";
                }
                // Counts every artifact handled, whether filed, reused or tabled.
                itemsDone?.Report(++done);
            }

            // Only the tables that actually have rows are written: an empty messages.csv would
            // claim messages where there are none.
            foreach (var (cat, csv) in tables)
            {
                // The file is named after the category with its spaces removed, e.g. "Web History"
                // becomes WebHistory.csv.
                var safe = ResultCategories.Name(cat).Replace(" ", "", StringComparison.Ordinal);
                await File.WriteAllTextAsync(Path.Combine(outputDirectory, safe + ".csv"), csv.ToString(),
                    CsvEncoding, ct);
            }

            // The examiner's own copy of what was recovered, as readable pages: a call scrolls,
            // a conversation reads like one, and a photo gallery shows thumbnails beside their
            // file names.
            if (options.WriteReadableCopies && savedRows.Count > 0)
                await ReadableExports.WriteAsync(outputDirectory, savedRows, ct).ConfigureAwait(false);

            // The same recovery as record tables: one worksheet per message thread, Calls,
            // Contacts, and so on, plus the combined Records.xlsx. When PDF copies were asked
            // for, each sheet is printed too — through the file-based entry point, so a
            // many-thousand-row thread never has to exist as one string in memory.
            var recordErrors = new List<string>();
            if (savedRows.Count > 0 && (options.WriteSpreadsheet || options.WriteReadableCopies
                                        || options.WriteRecordPdfs))
            {
                var sheets = RecordTables.Build(savedRows.Select(r => r.Artifact));
                if (options.WriteSpreadsheet)
                    RecordTables.WriteXlsx(Path.Combine(outputDirectory, "Records.xlsx"), sheets);
                // Only the PDF exporter can print an existing page file. When none is registered,
                // every sheet's PDF is reported as failed.
                var printer = _reports.OfType<PdfReportExporter>().FirstOrDefault();
                foreach (var table in sheets)
                {
                    ct.ThrowIfCancellationRequested();
                    var page = Path.Combine(outputDirectory, RecordTables.PageName(table) + ".html");
                    var keepPage = options.WriteReadableCopies;
                    // A spreadsheet-only export needs no pages at all.
                    if (!keepPage && !options.WriteRecordPdfs) continue;
                    // The pages are intermediates when the examiner asked for PDFs alone: keep
                    // them out of the case folder unless they also asked for the readable copy.
                    if (!keepPage)
                        page = SecureTemp.NewFilePath("page-") + ".html";
                    await File.WriteAllTextAsync(page, RecordTables.Html(table, result.DeviceName ?? ""),
                        new UTF8Encoding(false), ct).ConfigureAwait(false);
                    if (options.WriteRecordPdfs)
                    {
                        var pdf = printer is null
                            ? Result.Fail<string>("no PDF printer registered")
                            : await printer.PrintFileAsync(page,
                                Path.Combine(outputDirectory, RecordTables.PageName(table) + ".pdf"), ct)
                                .ConfigureAwait(false);
                        if (pdf.IsFailure) recordErrors.Add(RecordTables.PageName(table) + ".pdf: " + pdf.Error);
                    }
                    // The intermediate page is removed whether or not printing succeeded.
                    if (!keepPage) { try { File.Delete(page); } catch (IOException) { } }
                }
            }

            // Written after every copy was placed and checked, so each row states its final
            // outcome.
            if (options.WriteManifest)
                await File.WriteAllTextAsync(Path.Combine(outputDirectory, "manifest.csv"), manifest.ToString(),
                    CsvEncoding, ct);

            // Record PDF failures come first, and a copy-failure summary is placed ahead of them
            // below.
            var reportErrors = new List<string>(recordErrors);
            (bool Want, string Format, string File)[] copies =
            [
                (options.WriteHtmlReport, "HTML", "report.html"),
                (options.WriteJsonReport, "JSON", Path.Combine("Logs", "report.json")),
                (options.WritePdfReport, "PDF", "report.pdf"),
            ];
            foreach (var (want, format, file) in copies)
            {
                if (!want) continue;
                // The JSON report goes under Logs, which has to exist first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(outputDirectory, file))!);
                // Exporters are matched on Format ignoring case, and the first match wins.
                var exporter = _reports.FirstOrDefault(r => r.Format.Equals(format, StringComparison.OrdinalIgnoreCase));
                var r = exporter is not null
                    ? await exporter.ExportAsync(result, Path.Combine(outputDirectory, file),
                        !options.DetailedReport, ct).ConfigureAwait(false)
                    : Result.Fail<string>("no " + format + " exporter registered");
                if (r.IsFailure) reportErrors.Add(file + ": " + r.Error);
            }
            // Reads "1 copy failed…" or "3 copies failed…" and quotes only the first failure.
            if (copyErrors.Count > 0)
                reportErrors.Insert(0, $"{copyErrors.Count} cop{(copyErrors.Count == 1 ? "y" : "ies")} failed verification and were removed " +
                    $"(first: {copyErrors[0]})");
            // The files themselves are already written and verified; a report that failed does
            // not take them back. Saying so is what lets the examiner decide.
            return reportErrors.Count == 0
                ? Result.Ok(outputDirectory)
                : Result.Fail<string>($"Files exported to {outputDirectory}, but " + string.Join("; ", reportErrors));
        }
        catch (Exception ex)
        {
            // Cancellation lands here as well, as a failed result carrying the exception's message
            // rather than a thrown exception.
            return Result.Fail<string>(ex.Message);
        }
    }

    /// <summary>
    /// The existing copy of <paramref name="source"/> at <paramref name="target"/> — under that
    /// name or a "_n" variant — with identical contents, or <c>null</c> when none.
    /// </summary>
    private static string? FindIdentical(string target, string source, string? sha256)
    {
        var directory = Path.GetDirectoryName(target)!;
        var stem = Path.GetFileNameWithoutExtension(target);
        var extension = Path.GetExtension(target);
        // Probes name, name_1 … name_999 and stops at the first gap, because UniquePath hands out
        // suffixes in that same order.
        for (int n = 0; n < 1000; n++)
        {
            var candidate = n == 0 ? target
                                   : Path.Combine(directory, $"{stem}_{n}{extension}");
            if (!File.Exists(candidate)) return null;
            // Without a recorded hash, the source's own is compared, so an unrelated file of the
            // same length is not reused. It is made once, when a candidate of that length turns up.
            if (sha256 is null && new FileInfo(candidate).Length == new FileInfo(source).Length)
            {
                using var sourceStream = File.OpenRead(source);
                sha256 = Convert.ToHexString(SHA256.HashData(sourceStream));
            }
            if (VerifyCopy(source, candidate, sha256) is null) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Puts <paramref name="source"/> at <paramref name="dest"/>: a move when asked for and the
    /// source sits in that staging area (so the caller knows to verify the destination),
    /// otherwise a copy that leaves the staged file for other results.
    /// </summary>
    private static bool Place(string source, string dest, string? stagingRoot)
    {
        if (!string.IsNullOrEmpty(stagingRoot))
        {
            var full = Path.GetFullPath(source);
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingRoot));
            // The root loses any trailing separator and then gets exactly one back, so a staging
            // root of C:\stage does not match a file under C:\stage2. The comparison ignores case.
            if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // The move goes ahead only for files inside the staging root. Any other file is
                // copied, even when a staging root is given.
                File.Move(source, dest);
                return true;
            }
        }
        File.Copy(source, dest);
        return false;
    }

    /// <summary>The relative folder of a recovered file's original path, or null when its path
    /// is synthetic rather than a folder structure on the device. The path goes straight back
    /// into a filesystem, so it is validated as a relative folder rather than just caught at
    /// copy time.</summary>
    internal static string? RelativeFolder(string? originalPath)
    {
        // Synthetic paths carry this token.
        if (string.IsNullOrWhiteSpace(originalPath) || originalPath.Contains("(@0x", StringComparison.Ordinal))
            return null;
        // Both separator kinds are accepted and empty segments dropped, so /data/app/files/x.db
        // gives data/app/files.
        var parts = originalPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A bare file name has no folder to keep.
        if (parts.Length <= 1) return null;
        // The final component is the file itself; keeping it would plant a directory where the
        // file is written.
        return Path.Combine(parts[..^1].Select(SafeSegment)
            .Where(p => p is not ("." or "..")).ToArray());
    }

    /// <summary>A single folder-name segment made safe for a filesystem: the path separators,
    /// reserved characters and the dot-only names Windows refuses are replaced.</summary>
    internal static string SafeSegment(string s)
    {
        // Each invalid file-name character becomes an underscore, and surrounding spaces and
        // trailing dots are removed.
        var cleaned = new string(s.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 ? c : '_').ToArray())
            .Trim().TrimEnd('.');
        // An empty or dots-only name would give no usable segment.
        if (cleaned.Length == 0) cleaned = "_";
        // Each segment is capped at 80 characters.
        return cleaned.Length > 80 ? cleaned[..80] : cleaned;
    }

    /// <summary>
    /// The export writes a COPY, so that is what gets checked: a full read against the
    /// recovered length, and the recovered SHA-256 when one was computed. Returns the problem,
    /// or <c>null</c> when the copy is byte-true. A truncated copy is deleted by the caller
    /// rather than left in the case folder where it would later look recovered.
    /// </summary>
    internal static string? VerifyCopy(string source, string copy, string? sha256)
    {
        // Lengths are compared first, so a truncated copy is rejected without hashing it.
        var copied = new FileInfo(copy).Length;
        var expected = new FileInfo(source).Length;
        if (copied != expected)
            return $"size {copied:N0} differs from the recovered {expected:N0} bytes";
        if (sha256 is null) return null;
        using var stream = File.OpenRead(copy);
        // Convert produces uppercase hex, hence the comparison that ignores case.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase)
            ? null
            : "SHA-256 does not match the recovered file";
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // No upper bound; this returns at the first free suffix.
        for (int i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name}_{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    internal static string Csv(string s)
    {
        // A CSV is often opened in a spreadsheet, where a leading = + - @ is a formula the
        // examiner never typed (CWE-1236), so such a value gets an apostrophe prefix. A value
        // holding a comma, quote or line break is quoted, its line breaks flattened to spaces,
        // so the columns do not shift.
        if (s.Length > 0 && s[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            s = "'" + s;
        if (s.AsSpan().IndexOfAny(",\"\r\n") >= 0)
            return "\"" + s.Replace("\"", "\"\"").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ') + "\"";
        return s;
    }
}
