/*
 * Builds one self-contained HTML recovery report from a RecoveryResult in a StringBuilder and
 * writes it to outputPath. The page holds an inline stylesheet, an optional trial watermark and
 * logo, a fact strip and count cards, per-category cards and warnings. Unless summaryOnly is set,
 * a per-artifact table follows. The static LogoDataUri and IsTrial hooks are shared by every
 * instance and read on each export. Small helpers build HTML-encoded fragments, and every failure
 * comes back as a failed Result instead of an exception.
 */
using System.IO.Compression;
using System.Text;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.Reporting;

/// <summary>Exports the recovery report as a clean, self-contained HTML summary (open in any browser / print to PDF).</summary>
public sealed class HtmlReportExporter : IReportExporter
{
    // Packaging / licence hooks (set once at app start so the Engine project stays free of App types):
    //   LogoDataUri — "data:image/png;base64,…" stamped into the report header.
    //   IsTrial     — when true the report is full-page diagonally watermarked ("FREE TRIAL").
    public static string? LogoDataUri { get; set; }
    /// <summary>
    /// Held as a delegate, so the trial state is checked at each export rather than fixed once;
    /// leaving it null means no watermark.
    /// </summary>
    public static Func<bool>? IsTrial { get; set; }

    public string Format => "HTML";

    /// <summary>
    /// The interface entry point always produces the full report, including the per-item table.
    /// </summary>
    public Task<Result<string>> ExportAsync(RecoveryResult result, string outputPath, CancellationToken ct = default)
        => ExportAsync(result, outputPath, summaryOnly: false, ct);

    /// <summary>Exports the report; <paramref name="summaryOnly"/> omits the per-item table (counts only) for a shorter document.</summary>
    public async Task<Result<string>> ExportAsync(RecoveryResult result, string outputPath, bool summaryOnly, CancellationToken ct = default)
    {
        // Any exception is caught and returned as Result.Fail with its message, so callers must
        // check the Result. This covers I/O errors and a cancelled ct.
        try
        {
            var b = new StringBuilder();
            // The stylesheet is written inline so the saved file needs no other resources. Its
            // print rules keep table headers as a header group and stop cards, facts and warnings
            // from splitting across pages.
            b.Append(@"<!doctype html><html><head><meta charset=""utf-8"">
<title>Mobile Recovery Pro — Recovery Report</title>
<style>
  :root{--brand:#0E9F6E;--brand-dark:#0A7A54;--ink:#14211C;--sub:#5B6862;--line:#DCE6E1;--soft:#F3F8F5;--warn:#B45309}
  *{box-sizing:border-box}
  body{font:13px/1.5 ""Segoe UI"",""Nirmala UI"",system-ui,sans-serif;margin:0;background:#EEF3F0;color:var(--ink)}
  .page{max-width:980px;margin:24px auto;background:#fff;border:1px solid var(--line);border-top:5px solid var(--brand)}
  header{display:flex;align-items:center;gap:16px;padding:22px 32px 18px;border-bottom:1px solid var(--line)}
  header img{width:58px;height:58px}
  .brand{font-size:19px;font-weight:700;letter-spacing:-.2px}
  .brand b{display:inline-block;margin-left:6px;padding:1px 7px;font-size:12px;font-style:italic;color:#fff;background:var(--brand);vertical-align:3px}
  .brand .muted{font-size:12px;font-weight:400}
  .doc{margin-left:auto;text-align:right}
  .doc h1{margin:0;font-size:22px;font-weight:700}
  .doc .muted{font-size:12px}
  .muted{color:var(--sub)}
  .wrap{padding:22px 32px 28px}
  .label{font-size:10.5px;letter-spacing:.09em;text-transform:uppercase;color:var(--sub);font-weight:600}
  .facts{display:grid;grid-template-columns:repeat(4,1fr);border:1px solid var(--line);margin-bottom:18px}
  .facts div{padding:10px 14px;border-right:1px solid var(--line)}
  .facts div:last-child{border-right:0}
  .facts div div{padding:0;border:0}
  .facts .v{font-weight:600;margin-top:2px;word-break:break-word}
  h3{font-size:14px;margin:22px 0 8px;padding-bottom:6px;border-bottom:2px solid var(--brand);display:inline-block}
  .stats{display:grid;grid-template-columns:repeat(auto-fill,minmax(140px,1fr));gap:10px;margin:8px 0 4px}
  .card{border:1px solid var(--line);border-top:3px solid var(--brand);padding:10px 14px;background:#fff}
  .card .n{font-size:22px;font-weight:700;line-height:1.2}
  .card.cat{border-top-color:#9DB8AB}
  .note{margin-top:10px;font-size:12px}
  .warn{border-left:4px solid var(--warn);background:#FFF8EB;padding:10px 14px;margin-top:8px}
  .warn ul{margin:4px 0 0;padding-left:18px}
  table{width:100%;border-collapse:collapse;margin-top:6px;font-size:12.5px}
  th,td{text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:top}
  th{background:var(--soft);color:var(--sub);font-weight:600;font-size:11px;letter-spacing:.05em;text-transform:uppercase}
  tbody tr:nth-child(even) td{background:#FAFCFB}
  .tag{font-size:11px;padding:2px 8px;border:1px solid var(--line);background:#fff;white-space:nowrap}
  .q:before{content:"""";display:inline-block;width:8px;height:8px;border-radius:50%;margin-right:6px;vertical-align:1px;background:currentColor}
  .del{color:var(--warn)}.ok{color:var(--brand-dark)}
  footer{display:flex;justify-content:space-between;gap:12px;padding:12px 32px;border-top:1px solid var(--line);font-size:11px;color:var(--sub);background:var(--soft)}
  @page{size:A4;margin:12mm}
  @media print{
    body{background:#fff;font-size:11px}
    .page{margin:0;border:0;border-top:4px solid var(--brand);max-width:none}
    header,.wrap,footer{padding-left:0;padding-right:0}
    thead{display:table-header-group}
    tr{break-inside:avoid}
    .card,.facts,.warn{break-inside:avoid}
    *{-webkit-print-color-adjust:exact;print-color-adjust:exact}
  }
  .wm{position:fixed;left:0;top:0;right:0;bottom:0;pointer-events:none;z-index:5;overflow:hidden}
  .wm-grid{position:absolute;left:-30%;top:-22%;width:160%;height:144%;display:flex;flex-direction:column;justify-content:space-between;transform:rotate(-30deg)}
  .wm-row{display:flex;justify-content:space-around;white-space:nowrap}
  .wm-row:nth-child(even){padding-left:11%}
  .wm-row span{font:800 19pt ""Segoe UI"",Arial,sans-serif;letter-spacing:.10em;line-height:1;color:#9AA4AB;opacity:.22}
</style></head><body><div class=""page"">");
            // A null IsTrial gives null, which is not equal to true, so no watermark is drawn.
            if (IsTrial?.Invoke() == true)
            {   // Full-page diagonal banner, tiled corner-to-corner.
                b.Append(@"<div class=""wm"" aria-hidden=""true""><div class=""wm-grid"">");
                // 12 rows of 5 labels make 60 spans; the rotated grid is 160% wide and offset past
                // the edges, so it still reaches the corners after rotation.
                for (int r = 0; r < 12; r++)
                {
                    b.Append(@"<div class=""wm-row"">");
                    for (int c = 0; c < 5; c++) b.Append(@"<span>FREE TRIAL</span>");
                    b.Append(@"</div>");
                }
                b.Append(@"</div></div>");
            }
            b.Append("<header>");
            // The img element is emitted only when a logo value is set; otherwise the header shows
            // only the text brand.
            if (!string.IsNullOrEmpty(LogoDataUri)) b.Append("<img alt=\"\" src=\"" + LogoDataUri + "\">");   // real logo when staged
            b.Append(@"<div class=""brand"">Mobile Recovery<b>PRO</b><div class=""muted"">Phone data recovery</div></div>")
             .Append(@"<div class=""doc""><h1>Recovery Report</h1><div class=""muted"">")
             .Append(Enc(result.StartedUtc.ToString("dd MMM yyyy, HH:mm"))).Append(" UTC</div></div></header>");
            b.Append(@"<div class=""wrap"">");

            // Only artifacts that have an OutputPath are counted, and negative sizes count as 0.
            // For example, sizes 2048 and -1 plus a 500-byte item with no path total 2048, which
            // shows as "2 KB".
            long totalSized = result.Artifacts.Where(a => a.OutputPath != null).Sum(a => Math.Max(0, a.SizeBytes));
            // The device name falls back to DeviceId when it is null.
            b.Append(@"<div class=""facts"">").Append(Fact("Device", result.DeviceName ?? result.DeviceId))
             .Append(Fact("Scan", $"{result.Mode} scan"))
             .Append(Fact("Duration", $"{result.Duration.TotalMinutes:F1} min"))
             .Append(Fact("Files Saved", FormatBytes(totalSized)))
             .Append("</div>");

            b.Append(@"<span class=""label"">Recovered</span><div class=""stats"">");
            b.Append(Card("Total", result.TotalCount));
            b.Append(Card("Verified", result.VerifiedCount)); b.Append(Card("Reconstructed", result.ReconstructedCount));
            // Partial and Damaged are recounted from each artifact's Quality(), while Total,
            // Verified and Reconstructed come from the result's own counters.
            b.Append(Card("Partial", result.Artifacts.Count(a => a.Quality() == ArtifactQuality.Partial)));
            b.Append(Card("Damaged", result.Artifacts.Count(a => a.Quality() == ArtifactQuality.Damaged)));
            b.Append(@"</div>");

            // Categories are sorted by ResultCategories.Order, and the second card row is left out
            // when there are none.
            var byCat = result.ByCategory().OrderBy(g => ResultCategories.Order(g.Key)).ToList();
            if (byCat.Count > 0)
            {
                b.Append(@"<div class=""stats"">");
                foreach (var g in byCat) b.Append(Card(ResultCategories.Name(g.Key), g.Count(), "card cat"));
                b.Append(@"</div>");
            }
            // GetFullPath resolves a relative outputPath against the current directory; a null
            // directory (a root path) prints as empty text.
            b.Append(@"<div class=""note muted"">Saved to ").Append(Enc(Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? ""))
             .Append(summaryOnly ? " · Summary report (no item list)" : "").Append("</div>");

            if (result.Warnings.Count > 0)
            {
                b.Append(@"<h3>Warnings (honest limitations)</h3><div class=""warn""><ul>");
                // Each warning is HTML-encoded before it goes into the list.
                foreach (var w in result.Warnings) b.Append($"<li>{Enc(w)}</li>");
                b.Append("</ul></div>");
            }

            if (!summaryOnly)
            {
                b.Append(@"<h3>Recovered Items</h3><table><thead><tr><th>Category</th><th>Title</th><th>Source</th><th>Quality</th><th>Method</th></tr></thead><tbody>");
                // OrderBy is a stable sort, so items within one category keep their order from
                // Artifacts.
                foreach (var a in result.Artifacts.OrderBy(x => ResultCategories.Order(ResultCategories.Of(x))))
                {
                    // Title and the text preview are encoded, while Source and Method are inserted
                    // through their string form. Qualities at or below Reconstructed get the "ok"
                    // colour and higher ones get "del". Confidence uses P0, so 0.873 shows as
                    // about 87 percent.
                    b.Append($"<tr><td><span class=\"tag\">{Enc(ResultCategories.Name(ResultCategories.Of(a)))}</span></td>" +
                             $"<td>{Enc(a.Title)}{(a.TextContent == null ? "" : "<br><span class=\"muted\">" + Enc(Trim(a.TextContent)) + "</span>")}</td>" +
                             $"<td class=\"muted\">{a.Source}</td>" +
                             $"<td class=\"q {(a.Quality() <= ArtifactQuality.Reconstructed ? "ok" : "del")}\">{a.Quality().Label()} <span class=\"muted\">({a.Integrity.Confidence:P0})</span></td>" +
                             $"<td class=\"muted\">{a.Method}</td></tr>");
                }
                b.Append("</tbody></table>");
            }

            b.Append(@"</div><footer><span>Mobile Recovery Pro · Made in India</span>")
             .Append("<span>Generated ").Append(Enc(DateTime.UtcNow.ToString("dd MMM yyyy, HH:mm"))).Append(" UTC</span></footer>")
             .Append(@"</div></body></html>");
            // Folders are created only when outputPath has a directory part; a bare file name is
            // written to the current directory.
            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir)) Directory.CreateDirectory(outputDir);
            // WriteAllTextAsync writes UTF-8 by default, which matches the charset declared in the
            // head.
            await File.WriteAllTextAsync(outputPath, b.ToString(), ct).ConfigureAwait(false);
            return Result.Ok(outputPath);
        }
        catch (Exception ex) { return Result.Fail<string>(ex.Message); }
    }

    /// <summary>
    /// Each threshold picks a unit in turn. For example, 1,572,864 gives "1.5 MB", 3000 gives "3
    /// KB" because KB has no decimals, and 900 gives "900 bytes".
    /// </summary>
    private static string FormatBytes(long b) => b switch
    {
        >= 1024L * 1024 * 1024 => $"{b / (1024.0 * 1024 * 1024):N1} GB",
        >= 1024L * 1024 => $"{b / (1024.0 * 1024):N1} MB",
        >= 1024L => $"{b / 1024.0:N0} KB",
        _ => $"{b:N0} bytes"
    };

    /// <summary>
    /// The count uses thousands separators and the label is encoded; category cards pass "card cat"
    /// for a lighter top border.
    /// </summary>
    private static string Card(string label, int n, string css = "card") =>
        $"<div class=\"{css}\"><div class=\"n\">{n:N0}</div><div class=\"muted\">{Enc(label)}</div></div>";

    /// <summary>
    /// Both label and value are encoded, so device names with markup characters show as plain text.
    /// </summary>
    private static string Fact(string label, string value) =>
        $"<div><div class=\"label\">{Enc(label)}</div><div class=\"v\">{Enc(value)}</div></div>";

    /// <summary>
    /// Null is turned into empty text, so callers can pass nullable values straight in.
    /// </summary>
    private static string Enc(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Text longer than 160 characters keeps its first 160 and gains an ellipsis, so a
    /// 200-character preview becomes 161 characters.
    /// </summary>
    private static string Trim(string s) => s.Length <= 160 ? s : s[..160] + "…";
}
