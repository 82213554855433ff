using System.Security.Cryptography;
using System.Text;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.Reporting;

/// <summary>
/// Copies the recovered and decrypted files the user wants out into one
/// folder, next to a manifest and the chosen report(s). Every copy is
/// re-checked after it is written (size, and SHA-256 where the digest is
/// known), so the export itself is as provable as the evidence inside it.
/// </summary>
public sealed class ArtifactExportService : IArtifactExportService
{
    private readonly IReadOnlyList<IReportExporter> _reports;

    // A byte-order mark makes Excel read the CSVs as UTF-8 rather than as
    // the local ANSI code page.
    private static readonly System.Text.UTF8Encoding CsvEncoding = new System.Text.UTF8Encoding(true);

    public ArtifactExportService(IEnumerable<IReportExporter> reports)
        => _reports = reports.ToList();

    // Files are copied (or moved) and verified one by one; a copy that fails
    // verification is deleted, reported, and listed in the manifest as
    // FAILED. Rows without a file of their own go into one CSV per result
    // category, with their attachments copied alongside when asked.
    public async Task<Result<string>> ExportAsync(
        RecoveryResult result, string outputDirectory,
        ArtifactExportOptions? options = null,
        IProgress<int>? itemsDone = null,
        CancellationToken ct = default)
    {
        options ??= new ArtifactExportOptions();
        try
        {
            Directory.CreateDirectory(outputDirectory);

            var manifest = new StringBuilder(
                "type,title,source,method,deleted,integrity,size,sha256,output,verified\n");
            var perType = new Dictionary<ArtifactType, StringBuilder>();
            // Rows with no file of their own, paired with the relative path of their saved
            // attachment or an empty string.
            var savedRows = new List<(RecoveredArtifact A, string SavedRelativePath)>();
            var copyErrors = new List<string>();
            int done = 0;
            int skipped = 0;

            IEnumerable<RecoveredArtifact> selected = result.Artifacts;
            // An empty category set means every artifact is exported.
            if (options.Categories.Count > 0)
                // An artifact matches by its own type or by its result category.
                selected = selected.Where(a =>
                    options.Categories.Contains(a.Type)
                    || options.Categories.Contains(ResultCategories.Of(a)));
            if (options.DeletedOnly)
                selected = selected.Where(a => a.WasDeleted);
            foreach (var a in selected)
            {
                ct.ThrowIfCancellationRequested();
                string? src = a.OutputPath;
                if (src is not null && File.Exists(src))
                {
                    // Each file goes into its result category's folder,
                    // optionally under its source folders, as long as the
                    // path stays well inside Windows' length limit.
                    string folder = Path.Combine(outputDirectory,
                        ResultCategories.Name(ResultCategories.Of(a)));
                    if (options.PreserveFolderStructure)
                    {
                        string? rel = RelativeFolder(a.OriginalPath);
                        // Source folders are kept only while the combined path stays under 200
                        // characters; otherwise the file lands directly in its category folder.
                        if (rel is not null && Path.Combine(folder, rel).Length < 200)
                            folder = Path.Combine(folder, rel);
                    }
                    Directory.CreateDirectory(folder);
                    // The file name is sanitised and cut to 80 characters so a recovered name
                    // cannot escape the folder or break the path.
                    string target = Path.Combine(folder,
                        SafeSegment(Path.GetFileName(src!)));
                    // Identical export again: reuse the existing copy rather
                    // than littering the folder with _1 _2 duplicates.
                    string? reused = options.SkipExisting
                        ? FindIdentical(target, src!, a.Sha256) : null;
                    bool moved = false;
                    if (reused is not null)
                    {
                        target = reused;
                        skipped++;
                    }
                    else
                    {
                        // A fresh numbered name means an existing file is never overwritten.
                        target = UniquePath(target);
                        moved = Place(src!, target, options.MoveFromDirectory);
                    }
                    // Post-copy verification: a moved file against its
                    // recorded size, a copy against its source (and SHA-256
                    // when known).
                    string? verifyError = moved
                        ? (new FileInfo(target).Length == a.SizeBytes
                            ? null : "size changed while moving the copy into place")
                        : VerifyCopy(src!, target, a.Sha256);
                    if (verifyError is not null)
                    {
                        copyErrors.Add(a.Title + ": " + verifyError);
                        // A failed copy is removed so nothing unverified stays in the export, but a
                        // moved file is kept since it is the only copy; a failed delete is ignored
                        // and the error is still reported.
                        if (!moved)
                            try { File.Delete(target); } catch (IOException) { }
                    }
                    else if (a.ContentTimestampUtc is { } ts)
                    {
                        // Failing to set the timestamp does not fail the export; the copy itself
                        // was verified.
                        try { File.SetLastWriteTimeUtc(target, ts.UtcDateTime); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                    manifest
                        .Append(Csv(a.Type.ToString())).Append(',')
                        .Append(Csv(a.Title)).Append(',')
                        .Append(a.Source).Append(',')
                        .Append(a.Method).Append(',')
                        .Append(a.WasDeleted).Append(',')
                        .Append(a.Integrity.Level).Append(',')
                        .Append(a.SizeBytes).Append(',')
                        .Append(a.Sha256 ?? "").Append(',')
                        .Append(Csv(verifyError is null
                            ? Path.GetRelativePath(outputDirectory, target) : "")).Append(',')
                        .Append(verifyError is null
                            ? (a.Sha256 is null ? "size" : "sha256") : "FAILED")
                        .Append('\n');
                }
                else
                {
                    string attachmentSaved = "";
                    if (options.IncludeAttachments
                        && a.Metadata.TryGetValue("Attachment file", out var attachment)
                        && File.Exists(attachment))
                    {
                        string attachmentFolder = Path.Combine(outputDirectory, "Message attachments",
                            SafeSegment(a.Metadata.GetValueOrDefault("Conversation") ?? a.SourceApp ?? "Other"));
                        Directory.CreateDirectory(attachmentFolder);
                        string attachmentTarget = UniquePath(Path.Combine(attachmentFolder,
                            SafeSegment(Path.GetFileName(attachment!))));
                        // Size is read before placing, since a move leaves no source to measure
                        // afterwards.
                        long attachmentSize = new FileInfo(attachment!).Length;
                        string? attachmentError = Place(attachment!, attachmentTarget, options.MoveFromDirectory)
                            ? (new FileInfo(attachmentTarget).Length == attachmentSize
                                ? null : "size changed while moving")
                            : VerifyCopy(attachment!, attachmentTarget, null);
                        if (attachmentError is not null)
                            copyErrors.Add(a.Title + " (attachment): " + attachmentError);
                        else
                            attachmentSaved = Path.GetRelativePath(outputDirectory, attachmentTarget);
                    }
                    // Added even without an attachment, so every file-less row reaches the
                    // readable copies.
                    savedRows.Add((a, attachmentSaved));

                    var category = ResultCategories.Of(a);
                    if (!perType.TryGetValue(category, out var rowTable))
                        perType[category] = rowTable = new StringBuilder(
                            "title,app,timestamp,deleted,integrity,conversation,direction,from_or_with,to,duration,attachment,content\n");
                    rowTable.Append(Csv(a.Title)).Append(',')
                            .Append(Csv(a.SourceApp ?? "")).Append(',')
                            .Append(a.ContentTimestampUtc?.ToString("O") ?? "").Append(',')
                            .Append(a.WasDeleted).Append(',')
                            .Append(a.Integrity.Level).Append(',')
                            .Append(Csv(Meta("Conversation", a))).Append(',')
                            .Append(Csv(Meta("Direction", a))).Append(',')
                            .Append(Csv(Meta("From", a).Length > 0 ? Meta("From", a) : Meta("With", a))).Append(',')
                            .Append(Csv(Meta("To", a))).Append(',')
                            .Append(Csv(Meta("Duration", a))).Append(',')
                            .Append(Csv(attachmentSaved.Length > 0
                                ? attachmentSaved
                                : Meta("Attachment", a))).Append(',')
                            .Append(Csv(a.TextContent ?? "")).Append('\n');
                }
                // Progress counts every artifact handled, including reused and failed ones.
                itemsDone?.Report(++done);
            }

            // One CSV per recovered category, next to the contents: the
            // machine-readable copy of the same grouping the viewer offers.
            foreach (var (type, sb) in perType)
                await System.IO.File.WriteAllTextAsync(
                    System.IO.Path.Combine(outputDirectory,
                        ResultCategories.Name(type).Replace(" ", "", StringComparison.Ordinal) + ".csv"),
                    sb.ToString(), CsvEncoding, ct);

            // Readable copies of the rows that have no file of their own.
            if (options.WriteReadableCopies && savedRows.Count > 0)
            {
                await ReadableExports.WriteAsync(outputDirectory, savedRows, ct)
                    .ConfigureAwait(false);
            }
            if (options.WriteManifest)
            {
                await System.IO.File.WriteAllTextAsync(
                    System.IO.Path.Combine(outputDirectory, "manifest.csv"),
                    manifest.ToString(), CsvEncoding, ct);
            }

            var reportErrors = new List<string>();
            foreach (var (wanted, format, file) in new[]
                         {
                             (options.WriteHtmlReport, "HTML", "report.html"),
                             (options.WriteJsonReport, "JSON", "report.json"),
                             (options.WritePdfReport, "PDF", "report.pdf"),
                         })
            {
                if (!wanted) continue;
                var exporter = _reports.FirstOrDefault(r =>
                    r.Format.Equals(format, StringComparison.OrdinalIgnoreCase));
                var report = exporter is null
                    ? Result.Fail<string>("no " + format + " exporter registered")
                    : await exporter.ExportAsync(result, System.IO.Path.Combine(outputDirectory, file),
                        !options.DetailedReport, ct).ConfigureAwait(false);
                if (report.IsFailure) reportErrors.Add(file + ": " + report.Error);
            }

            // Copy failures are listed first, ahead of report failures, and the message names only
            // the first one.
            if (copyErrors.Count > 0)
                reportErrors.Insert(0,
                    $"{copyErrors.Count} cop{(copyErrors.Count == 1 ? "y" : "ies")} failed verification and were removed " +
                    $"(first: {copyErrors[0]})");
            // Any error returns failure even though files were written, so the caller still learns
            // the folder.
            if (reportErrors.Count > 0)
                return Result.Fail<string>(
                    $"Files exported to {outputDirectory}, but " + string.Join("; ", reportErrors));
            return Result.Ok(outputDirectory);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a failed result rather than
            // propagating.
            return Result.Fail<string>(ex.Message);
        }
    }

    /// <summary>
    /// An earlier copy of <paramref name="source"/> at the target name or one
    /// of its numbered variants, or null when the first free name is reached.
    /// </summary>
    private static string? FindIdentical(string target, string source, string? sha256)
    {
        string dir = Path.GetDirectoryName(target)!;
        string stem = Path.GetFileNameWithoutExtension(target);
        string ext = Path.GetExtension(target);
        // Checks the same names UniquePath hands out, stopping at the first gap, so a copy beyond
        // a gap is never found.
        for (int i = 0; i < 1000; i++)
        {
            string candidate = i == 0 ? target : Path.Combine(dir, $"{stem}_{i}{ext}");
            if (!File.Exists(candidate)) return null;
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
    /// Moves the file when it lies under <paramref name="stagingRoot"/>,
    /// otherwise copies it. Returns true when it was moved.
    /// </summary>
    private static bool Place(string source, string dest, string? stagingRoot)
    {
        if (!string.IsNullOrEmpty(stagingRoot))
        {
            string fullSource = Path.GetFullPath(source);
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingRoot))
                          + Path.DirectorySeparatorChar;
            // The trailing separator stops a sibling folder sharing the root's prefix from
            // matching.
            if (fullSource.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                File.Move(source, dest);
                return true;
            }
        }
        // Overwrite is off; a name taken in the meantime throws rather than replacing a file.
        File.Copy(source, dest, false);
        return false;
    }

    /// <summary>Null when the copy matches its source, else the reason it doesn't.</summary>
    internal static string? VerifyCopy(string source, string copy, string? sha256)
    {
        long copied = new FileInfo(copy).Length;
        if (copied != new FileInfo(source).Length)
            return $"size {copied:N0} differs from the recovered {new FileInfo(source).Length:N0} bytes";
        if (sha256 is null) return null;
        using var stream = File.OpenRead(copy);
        // Comparison ignores case, so upper- and lower-case hex digests both match.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase)
            ? null
            : "SHA-256 does not match the recovered file";
    }

    /// <summary>
    /// The folders of the original path, each made safe, with "." and ".."
    /// dropped; null for carved items and paths without a folder.
    /// </summary>
    internal static string? RelativeFolder(string? originalPath)
    {
        if (string.IsNullOrWhiteSpace(originalPath)
            || originalPath.Contains("(@0x", StringComparison.Ordinal))
            return null;
        string[] parts = originalPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A single part is only a file name, so there is no folder to keep.
        if (parts.Length <= 1) return null;
        return Path.Combine(parts[..^1]
            .Select(SafeSegment)
            .Where(x => x is not ("." or ".."))
            .ToArray());
    }

    internal static string SafeSegment(string s)
    {
        string clean = new string(s
                .Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c)
                .ToArray())
            .Trim().TrimEnd('.');
        // A name that sanitises to nothing becomes "_" so a path segment is never empty.
        if (clean.Length == 0) clean = "_";
        return clean.Length <= 80 ? clean : clean.Substring(0, 80);
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path)!;
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // No upper bound: loops until a free name is found.
        for (int i = 1; ; i++)
        {
            string candidate = Path.Combine(dir, $"{stem}_{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// One CSV field. A leading formula character is neutralised so a
    /// spreadsheet shows the value instead of evaluating it.
    /// </summary>
    internal static string Csv(string s)
    {
        // A leading quote turns text such as "=SUM(A1)" into plain text in a spreadsheet.
        if (s.Length > 0 && s[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            s = "'" + s;
        if (s.AsSpan().IndexOfAny(",\"\r\n".AsSpan()) >= 0)
            return "\"" + s.Replace("\"", "\"\"").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ') + "\"";
        return s;
    }

    private static string Meta(string key, RecoveredArtifact a)
        => a.Metadata.GetValueOrDefault(key) ?? "";
}
