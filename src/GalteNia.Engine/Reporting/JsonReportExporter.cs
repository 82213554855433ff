using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.Reporting;

/// <summary>
/// JSON report with generator metadata, per-artifact provenance, SHA-256 and
/// integrity reason. Schema version is fixed and additive.
/// </summary>
public sealed class JsonReportExporter : IReportExporter
{
    /// <summary>
    /// Written as the first field of every document.
    /// </summary>
    public const int SchemaVersion = 1;

    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    public string Format => "JSON";

    public Task<Result<string>> ExportAsync(RecoveryResult result, string outputPath, CancellationToken ct = default) =>
        ExportAsync(result, outputPath, summaryOnly: false, ct);

    public async Task<Result<string>> ExportAsync(
        RecoveryResult result,
        string outputPath,
        bool summaryOnly,
        CancellationToken ct = default)
    {
        // The temporary file sits beside the target, so the final move stays in the same
        // directory.
        var tmp = outputPath + ".tmp";
        try
        {
            // GetFullPath gives a bare file name a directory, so GetDirectoryName has a folder to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
            // The stream must be disposed, and so closed, before the move below can take the file.
            await using (var fs = File.Create(tmp))
            {
                await JsonSerializer.SerializeAsync(fs, ToDocument(result, summaryOnly), Opts, ct).ConfigureAwait(false);
            }
            // Overwrite lets an existing report at the same path be replaced.
            File.Move(tmp, outputPath, overwrite: true);
            return Result.Ok(outputPath);
        }
        catch (Exception ex)
        {
            // Cleanup is best effort, and only an IOException from the delete is swallowed.
            try { File.Delete(tmp); } catch (IOException) { }
            return Result.Fail<string>(ex.Message);
        }
    }

    internal sealed record ReportDocument(
        int SchemaVersion,
        GeneratorInfo Generator,
        DateTimeOffset GeneratedUtc,
        ScanInfo Scan,
        SummaryInfo Summary,
        IReadOnlyList<string> Warnings,
        IEnumerable<ArtifactEntry> Artifacts);

    internal sealed record GeneratorInfo(string Product, string Version);

    internal sealed record ScanInfo(
        string DeviceId,
        ScanMode Mode,
        DateTimeOffset StartedUtc,
        DateTimeOffset CompletedUtc,
        double DurationSeconds,
        bool Completed,
        bool Cancelled,
        string? FatalError,
        string? ResumedFromCheckpointId,
        string? CheckpointId);

    internal sealed record SummaryInfo(int Total, int Deleted, Dictionary<string, int> ByType);

    internal sealed record IntegrityInfo(
        IntegrityLevel Level,
        double Confidence,
        string Reason,
        ArtifactQuality Quality);

    internal sealed record ArtifactEntry(
        Guid Id,
        ArtifactType Type,
        ArtifactSource Source,
        RecoveryMethod Method,
        bool Deleted,
        string? Title,
        string? TextContent,
        string? SourceApp,
        string? OriginalPath,
        string? OutputPath,
        long SizeBytes,
        string? Sha256,
        DateTimeOffset? ContentTimestampUtc,
        IntegrityInfo Integrity,
        Dictionary<string, string>? Metadata);

    /// <summary>
    /// GeneratedUtc is taken at call time. Duration is rounded to three decimals, so 12.34567 s
    /// becomes 12.346. Type counts are keyed by enum name and inserted in ordinal name order. The
    /// artifact projection is lazy and runs during serialization.
    /// </summary>
    internal static ReportDocument ToDocument(RecoveryResult r, bool summaryOnly = false) => new(
        SchemaVersion,
        new GeneratorInfo("GalteNia Pro",
            typeof(JsonReportExporter).Assembly.GetName().Version?.ToString() ?? "unknown"),
        DateTimeOffset.UtcNow,
        new ScanInfo(r.DeviceId, r.Mode, r.StartedUtc, r.CompletedUtc,
            Math.Round(r.Duration.TotalSeconds, 3), r.Completed, r.Cancelled,
            r.FatalError, r.ResumedFromCheckpointId, r.CheckpointId),
        new SummaryInfo(r.TotalCount, r.DeletedCount,
            r.ByType().OrderBy(g => g.Key.ToString(), StringComparer.Ordinal)
                .ToDictionary(g => g.Key.ToString(), g => g.Count())),
        r.Warnings,
        (summaryOnly ? new List<RecoveredArtifact>() : r.Artifacts).Select(a => new ArtifactEntry(
            a.Id, a.Type, a.Source, a.Method, a.WasDeleted,
            a.Title, a.TextContent, a.SourceApp, a.OriginalPath, a.OutputPath,
            a.SizeBytes, a.Sha256, a.ContentTimestampUtc,
            new IntegrityInfo(a.Integrity.Level, a.Integrity.Confidence, a.Integrity.Reason, a.Quality()),
            PublicMetadata(a.Metadata))));

    // Internal provenance keys (e.g. the exporter's disk-path hint) must not
    // leak into a report a support engineer or customer will read.
    private static Dictionary<string, string>? PublicMetadata(Dictionary<string, string> m)
    {
        // Only the key "Attachment file" is dropped. An empty remainder yields null, so the
        // property is omitted from the JSON.
        var pub = m.Where(kv => kv.Key != "Attachment file")
                   .ToDictionary(kv => kv.Key, kv => kv.Value);
        return pub.Count > 0 ? pub : null;
    }
}
