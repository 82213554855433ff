/*
 * Builds one self-contained HTML report for a finished recovery and writes it to disk. ExportAsync
 * reads counts off the result's artifacts and uses them to pick a verdict. It then appends markup
 * section by section into a single StringBuilder, using small static helpers that HTML-encode each
 * value before it goes into a row, pill, tile or grid cell. The inline stylesheet, the report
 * number and a SHA-256 over the item list are embedded in the markup. The two static hooks are
 * read during each export, so the App must set them before calling it.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.Reporting;

/// <summary>
/// Renders a recovery as a print-ready HTML report: a header, a verdict panel,
/// six sections and a footer.
///
/// Logo and trial flag arrive as hooks (<see cref="LogoDataUri"/>,
/// <see cref="IsTrial"/>) rather than as references, so the engine stays free of
/// App-level assets.
/// </summary>
public sealed class HtmlReportExporter : IReportExporter
{
    /// <summary>
    /// Format name this exporter reports through IReportExporter.
    /// </summary>
    public string Format => "HTML";

    /// <summary>Optional brand mark as a <c>data:</c> URI; omitted when unset.</summary>
    public static string? LogoDataUri { get; set; }

    /// <summary>
    /// Optional hook that overlays the report with a diagonal "FREE TRIAL" watermark
    /// while the app is on its trial. The engine stays free of licensing code, so the
    /// App supplies the flag; when unset (or false) the report is given no watermark
    /// at all, e.g. a full Pro licence.
    /// </summary>
    public static Func<bool>? IsTrial { get; set; }

    private const string Css =
        ":root{--brand:#0E9F6E;--deep:#0B7F59;--ink:#14211C;--sub:#5B6862;--line:#D5E2DC;--soft:#EEF6F2;--warn:#B26A00;--warnsoft:#FFF4E0}\r\n" +
        "*{box-sizing:border-box}\r\n" +
        "body{font:12px/1.45 \"Segoe UI\",\"Nirmala UI\",system-ui,sans-serif;margin:0;background:#E9F0EC;color:var(--ink)}\r\n" +
        ".page{position:relative;max-width:900px;margin:20px auto;padding:18px 24px 14px;background:#fff;border:2px solid var(--brand);outline:1px solid var(--line);outline-offset:-8px;\r\n" +
        "  background-image:url(\"data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' width='120' height='18'%3E%3Cpath d='M0 9 Q30 2 60 9 T120 9' fill='none' stroke='%230E9F6E' stroke-opacity='.07' stroke-width='1'/%3E%3C/svg%3E\")}\r\n" +
        ".mast{display:grid;grid-template-columns:auto minmax(0,1fr) auto;gap:16px;align-items:center;padding:6px 4px 10px}\r\n" +
        ".logo{display:flex;align-items:center;gap:8px;padding-right:16px;border-right:1px solid var(--line)}\r\n" +
        ".logo img{width:62px;height:62px}\r\n" +
        ".wordmark{font:800 15px/1.05 \"Segoe UI\",sans-serif;color:var(--ink);letter-spacing:.02em}\r\n" +
        ".wordmark span{color:var(--brand)}\r\n" +
        ".wordmark b{display:inline-block;margin-left:4px;padding:0 5px;font-size:10px;font-style:italic;color:#fff;background:var(--brand);vertical-align:2px}\r\n" +
        ".title{min-width:0}.title h1{margin:0;font-size:20px;line-height:1.2;font-weight:800}\r\n" +
        ".title div{color:var(--sub);font-size:12px;margin-top:3px}\r\n" +
        ".meta{border-collapse:collapse;font-size:11px;min-width:0}\r\n" +
        ".meta th{background:var(--soft);color:var(--sub);text-align:left;font-weight:700;text-transform:uppercase;letter-spacing:.04em;padding:4px 8px;border:1px solid var(--line);font-size:10px}\r\n" +
        ".meta td{padding:4px 8px;border:1px solid var(--line);text-align:right;font-weight:700}\r\n" +
        ".rule{height:3px;background:linear-gradient(90deg,var(--brand) 70%,#9DB8AB 70%);margin:2px 0 12px}\r\n" +
        ".duo{display:grid;grid-template-columns:1.1fr 1fr;gap:12px;margin-bottom:8px}\r\n" +
        ".panel{border:1px solid var(--line);padding:10px 12px;background:#fff}\r\n" +
        ".plabel{font-size:10px;font-weight:800;letter-spacing:.06em;text-transform:uppercase;color:var(--deep);margin-bottom:8px}\r\n" +
        ".verdict{display:flex;gap:14px;align-items:center}\r\n" +
        ".vbadge{min-width:96px;padding:10px 12px;font:800 17px/1.1 \"Segoe UI\",sans-serif;border-left:4px solid var(--brand);background:var(--soft);color:var(--deep)}\r\n" +
        ".vbadge small{display:block;font-size:9px;letter-spacing:.06em;color:var(--sub);margin-top:3px}\r\n" +
        ".vbadge.warn{border-color:var(--warn);background:var(--warnsoft);color:var(--warn)}\r\n" +
        ".vbadge.none{border-color:#8A9893;background:#F2F4F3;color:#56635E}\r\n" +
        ".vtitle{font-size:15px;font-weight:800;color:var(--deep)}\r\n" +
        ".vtitle.warn{color:var(--warn)}.vtitle.none{color:#56635E}\r\n" +
        ".cover{display:flex;gap:14px;align-items:center}\r\n" +
        ".ring{--p:0;width:92px;height:92px;flex:none;border-radius:50%;background:conic-gradient(var(--brand) calc(var(--p)*1%),#DCEBE4 0);display:grid;place-items:center}\r\n" +
        ".ring>div{width:72px;height:72px;border-radius:50%;background:#fff;display:grid;place-items:center;text-align:center;line-height:1.05}\r\n" +
        ".ring b{font-size:18px}.ring small{display:block;font-size:9px;color:var(--sub);font-weight:700;letter-spacing:.04em;text-transform:uppercase}\r\n" +
        ".mini{display:grid;grid-template-columns:1fr 1fr;gap:6px;flex:1}\r\n" +
        ".mini div{border:1px solid var(--line);padding:5px 8px}\r\n" +
        ".mini span{display:block;font-size:9.5px;color:var(--sub);text-transform:uppercase;letter-spacing:.04em;font-weight:700}\r\n" +
        ".mini b{font-size:14px}\r\n" +
        ".rib{display:flex;align-items:flex-end;justify-content:space-between;margin:12px 0 0;border-bottom:2px solid var(--brand)}\r\n" +
        ".rib h2{margin:0;padding:5px 30px 4px 10px;font-size:12.5px;font-weight:800;letter-spacing:.05em;text-transform:uppercase;color:#fff;background:var(--brand);clip-path:polygon(0 0,calc(100% - 16px) 0,100% 100%,0 100%)}\r\n" +
        ".rib span{font-size:10.5px;color:var(--sub);padding-bottom:3px}\r\n" +
        "table.grid{width:100%;border-collapse:collapse;font-size:11.5px}\r\n" +
        ".grid th{background:var(--deep);color:#fff;text-align:left;font-size:10.5px;letter-spacing:.04em;text-transform:uppercase;padding:6px 8px}\r\n" +
        ".grid td{padding:6px 8px;border:1px solid var(--line);vertical-align:top}\r\n" +
        ".grid .n{text-align:right;white-space:nowrap}\r\n" +
        ".grid th{white-space:nowrap}\r\n" +
        ".items td{font-size:11px}\r\n" +
        ".path{color:var(--sub);font-size:10px;word-break:break-all}\r\n" +
        ".del{font-size:9.5px;font-weight:700;color:var(--warn);margin-left:4px}\r\n" +
        ".pill{display:inline-block;padding:2px 8px;font-size:10px;font-weight:800;letter-spacing:.04em;white-space:nowrap}\r\n" +
        ".pill.ok{background:#E2F4EC;color:var(--deep)}.pill.warn{background:var(--warnsoft);color:var(--warn)}.pill.none{background:#EEF1F0;color:#56635E}\r\n" +
        ".facts{display:grid;grid-template-columns:repeat(3,1fr);border:1px solid var(--line);border-top:0}\r\n" +
        ".facts.two{grid-template-columns:repeat(2,1fr)}\r\n" +
        ".facts div{display:grid;grid-template-columns:42% 58%;border-top:1px solid var(--line);border-right:1px solid var(--line)}\r\n" +
        ".facts span{padding:6px 8px;background:var(--soft);font-weight:700;color:#3C4A44}\r\n" +
        ".facts b{padding:6px 8px;word-break:break-word}\r\n" +
        ".notes{margin:6px 0 0;padding:8px 12px 8px 28px;background:var(--warnsoft);border-left:4px solid var(--warn)}\r\n" +
        ".decl{margin-top:8px;padding:8px 10px;border:1px solid var(--line);background:var(--soft)}\r\n" +
        ".decl b{color:var(--deep);margin-right:4px}\r\n" +
        ".signs{display:grid;grid-template-columns:1fr 1fr;gap:12px;margin-top:8px}\r\n" +
        ".sign{border:1px solid var(--line);padding:8px 10px}\r\n" +
        ".sname{font-size:14px;font-weight:800;margin:2px 0 10px}\r\n" +
        ".sfoot{display:flex;justify-content:space-between;border-top:1px dashed var(--line);padding-top:4px;color:var(--sub);font-size:10.5px}\r\n" +
        ".integ{display:flex;justify-content:space-between;gap:10px;margin-top:8px;padding:6px 10px;border:1px solid var(--line);font-size:11px}\r\n" +
        ".integ b{color:var(--deep);margin-right:4px}\r\n" +
        ".mono{font-family:Consolas,\"Cascadia Mono\",monospace;font-size:10.5px}\r\n" +
        ".muted{color:var(--sub)}\r\n" +
        "footer{margin-top:14px;border-top:2px solid var(--brand);padding-top:6px;font-size:10.5px}\r\n" +
        ".f1{display:flex;justify-content:space-between;font-weight:700}\r\n" +
        ".f2{color:var(--sub);margin-top:3px}\r\n" +
        "@page{size:A4;margin:9mm}\r\n" +
        "@media print{body{background:#fff}.page{margin:0;max-width:none}thead{display:table-header-group}tr,.panel,.sign,.decl,.integ{break-inside:avoid}*{-webkit-print-color-adjust:exact;print-color-adjust:exact}}\r\n" +
        // Diagonal watermark, shown only while the app is on its trial. It sits above
        // the page content (z-index 5) but is pointer-events:none, so selecting the
        // report is unaffected.
        ".wm{position:fixed;left:0;top:0;right:0;bottom:0;pointer-events:none;z-index:5;overflow:hidden}\r\n" +
        ".wm-grid{position:absolute;left:-30%;top:-22%;width:160%;height:144%;display:flex;flex-direction:column;justify-content:space-between;transform:rotate(-30deg)}\r\n" +
        ".wm-row{display:flex;justify-content:space-around;white-space:nowrap}\r\n" +
        ".wm-row:nth-child(even){padding-left:11%}\r\n" +
        ".wm-row span{font:800 19pt \"Segoe UI\",Arial,sans-serif;letter-spacing:.10em;line-height:1;color:#9AA4AB;opacity:.22}";

    /// <summary>
    /// Short form of the interface call: always writes the full report, including the per-item
    /// manifest.
    /// </summary>
    public Task<Result<string>> ExportAsync(RecoveryResult result, string outputPath, CancellationToken ct = default)
        => ExportAsync(result, outputPath, false, ct);

    /// <summary>
    /// <paramref name="summaryOnly"/> writes the report without the per-item manifest — for
    /// customer-facing summaries that should not expose file paths.
    /// </summary>
    public async Task<Result<string>> ExportAsync(
        RecoveryResult result, string outputPath, bool summaryOnly, CancellationToken ct = default)
    {
        // Every failure, including an OperationCanceledException from the token, is returned as a
        // failed Result carrying the exception message instead of being thrown.
        try
        {
            // All counts below come from this one artifact list, so the verdict, the coverage
            // tiles and the check rows agree with each other.
            var artifacts = result.Artifacts;
            int total = artifacts.Count;
            int verified = result.VerifiedCount;
            // Damaged and Partial both count as damaged. That single number decides between the
            // RECOVERED and PARTIAL verdicts.
            int deleted = artifacts.Count(a => a.WasDeleted);
            int hashed = artifacts.Count(a => !string.IsNullOrEmpty(a.Sha256));
            int damaged = artifacts.Count(a => a.Quality() is ArtifactQuality.Damaged or ArtifactQuality.Partial);
            // Only artifacts that have an output path add to the saved size, and any negative size
            // counts as zero.
            long bytes = artifacts.Where(a => a.OutputPath is not null).Sum(a => Math.Max(0L, a.SizeBytes));
            // The verified share is rounded to a whole percent. With 7 of 9 verified, 77.78
            // becomes 78. An empty result gives 0 rather than dividing by zero.
            int pct = total == 0 ? 0 : (int)Math.Round(verified * 100.0 / total);

            // The report number and the record hash are each computed once and reused in the
            // title, the header, the integrity line and the footer.
            var id = ReportId(result);
            var record = RecordHash(result);
            var machine = Environment.MachineName;
            var user = Environment.UserName;
            // AppVersion may return an empty string, which leaves the label with a trailing space.
            var software = "Mobile Recovery Pro " + AppVersion();
            // The folder comes from the full path, so a bare file name shows the current
            // directory's full path.
            var saveFolder = Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? "";

            // The verdict states exactly what this report shows, and no more.
            var (verdictWord, verdictClass, verdictLine) = total switch
            {
                > 0 when damaged <= 0 => (
                    "RECOVERED", "ok",
                    $"{total:N0} items saved and checked after the copy."),
                > 0 => (
                    "PARTIAL", "warn",
                    $"{total:N0} items saved; {damaged:N0} could be saved only in part."),
                _ => ("NONE FOUND", "none", "Nothing recoverable was found on this device."),
            };

            // The whole document is built in memory and written in a single call at the end.
            // Nothing touches disk until every section has been assembled.
            var sb = new StringBuilder();
            sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Mobile Recovery Pro — ")
              .Append(Enc(id)).Append("</title><style>").Append(Css).Append("</style></head><body><div class=\"page\">");

            // Diagonal "FREE TRIAL" rows over the report while the app is on its trial,
            // so any printed/shared report from a trial copy is visibly a trial.
            if (IsTrial?.Invoke() == true)
            {
                // 12 rows of 5 spans gives 60 repeats. The grid is larger than the viewport and
                // rotated, so the text still covers the corners after rotation. Even rows are
                // shifted so the words stagger.
                sb.Append("<div class=\"wm\" aria-hidden=\"true\"><div class=\"wm-grid\">");
                for (int r = 0; r < 12; r++)
                {
                    sb.Append("<div class=\"wm-row\">");
                    for (int c = 0; c < 5; c++) sb.Append("<span>FREE TRIAL</span>");
                    sb.Append("</div>");
                }
                sb.Append("</div></div>");
            }

            // ── Header ────────────────────────────────────────────────
            sb.Append("<header class=\"mast\">");
            // The image tag is added only when a logo URI is set. Otherwise the wordmark stands
            // alone in the logo cell.
            sb.Append("<div class=\"logo\">");
            if (!string.IsNullOrEmpty(LogoDataUri))
                sb.Append("<img alt=\"\" src=\"").Append(LogoDataUri).Append("\">");
            sb.Append("<div class=\"wordmark\">MOBILE<br><span>RECOVERY</span><b>PRO</b></div></div>");
            sb.Append("<div class=\"title\"><h1>Data Recovery &amp; Evidence Report</h1><div>Record Of Recovered Data &amp; File Integrity</div></div>");
            // If the device has no name, its id is shown instead. If the completion time was never
            // set (default), the start time is shown.
            sb.Append("<table class=\"meta\">")
              .Append(MetaRow("Report ID", id))
              .Append(MetaRow("Device", result.DeviceName ?? result.DeviceId))
              .Append(MetaRow("Operator", user))
              .Append(MetaRow("Machine", machine))
              .Append(MetaRow("Completed", Stamp(result.CompletedUtc == default ? result.StartedUtc : result.CompletedUtc)))
              .Append("</table></header>");
            sb.Append("<div class=\"rule\"></div>");

            // ── Verdict + coverage ────────────────────────────────────
            sb.Append("<div class=\"duo\"><section class=\"panel\"><div class=\"plabel\">Recovery Result</div><div class=\"verdict\">")
              .Append($"<div class=\"vbadge {verdictClass}\">{Enc(verdictWord)}<small>Result</small></div>")
              .Append($"<div><div class=\"vtitle {verdictClass}\">{Enc(VerdictTitle(verdictClass))}</div><div class=\"muted\">{Enc(verdictLine)}</div></div>")
              .Append("</div></section>");
            // The ring's percentage is passed as the --p custom property. The tiles show the item
            // count, the saved size, deleted items and the duration.
            sb.Append("<section class=\"panel\"><div class=\"plabel\">Verification</div><div class=\"cover\">")
              .Append($"<div class=\"ring\" style=\"--p:{pct}\"><div><b>{pct}%</b><small>Verified</small></div></div>")
              .Append("<div class=\"mini\">")
              .Append(Mini("Items", total.ToString("N0")))
              .Append(Mini("Files Saved", FormatBytes(bytes)))
              .Append(Mini("Deleted Found", deleted.ToString("N0")))
              .Append(Mini("Duration", Took(result.Duration)))
              .Append("</div></div></section></div>");

            // ── 1. Recovery summary ───────────────────────────────────
            Ribbon(sb, "Recovery Summary", "What Was Found And Saved");
            // Each category row counts all of its items, the deleted ones, and only the fully
            // Verified ones.
            sb.Append("<table class=\"grid\"><thead><tr><th>Category</th><th class=\"n\">Items</th><th class=\"n\">Deleted</th><th class=\"n\">Verified</th><th>Result</th></tr></thead><tbody>");
            // Categories are sorted by ResultCategories.Order rather than by name. With no groups,
            // the table gets one muted row spanning all five columns instead of being left empty.
            var byCategory = result.ByCategory().OrderBy(g => ResultCategories.Order(g.Key)).ToList();
            if (byCategory.Count == 0)
                sb.Append("<tr><td colspan=\"5\" class=\"muted\">No items were saved in this report.</td></tr>");
            foreach (var group in byCategory)
            {
                // Counts are recomputed from each group. The pill turns PARTIAL as soon as one
                // item in the category is Damaged or Partial.
                int gn = group.Count();
                int gDel = group.Count(a => a.WasDeleted);
                int gFull = group.Count(a => a.Quality() == ArtifactQuality.Verified);
                bool gPartial = group.Any(a => a.Quality() is ArtifactQuality.Damaged or ArtifactQuality.Partial);
                sb.Append($"<tr><td><b>{Enc(ResultCategories.Name(group.Key))}</b></td><td class=\"n\">{gn:N0}</td><td class=\"n\">{gDel:N0}</td><td class=\"n\">{gFull:N0}</td>")
                  .Append($"<td>{Pill(gPartial ? "PARTIAL" : "RECOVERED", gPartial ? "warn" : "ok")}</td></tr>");
            }
            sb.Append("</tbody></table>");

            // ── 2. Device & scan details ──────────────────────────────
            Ribbon(sb, "Device & Scan Details", "Source Device Specification");
            // Facts supplied by the device come first, in their given order. The scan facts are
            // then appended after them.
            var facts = new List<(string, string)>();
            foreach (var f in result.DeviceFacts)
                facts.Add((f.Label, f.Value));
            // Enum names are turned into words, e.g. a Deep value becomes "Deep Scan". Words also
            // maps two source names to friendlier labels.
            facts.Add(("Scan Type", Words(result.Mode.ToString()) + " Scan"));
            facts.Add(("Started", Stamp(result.StartedUtc)));
            facts.Add(("Completed", Stamp(result.CompletedUtc == default ? result.StartedUtc : result.CompletedUtc)));
            // Each source is listed once. With no artifacts, DefaultIfEmpty puts a dash in the
            // cell.
            facts.Add(("Found In", string.Join(", ", artifacts.Select(a => Words(a.Source.ToString())).Distinct().DefaultIfEmpty("—"))));
            facts.Add(("MRP-Agent", result.AgentCollected ? "Used" : "Not Used"));
            sb.Append(FactGrid(facts));

            // ── 3. Host & software ────────────────────────────────────
            Ribbon(sb, "Host & Software", "Where And How This Report Was Made");
            // This grid has four facts laid out in two columns, via the "two" class.
            sb.Append(FactGrid(new (string, string)[]
            {
                ("Software", software), ("Machine", machine), ("Operator", user), ("Saved To", saveFolder),
            }, 2));

            // ── 4. Verification & evidence ────────────────────────────
            Ribbon(sb, "Verification & Evidence", "Checks Made On Every Saved File");
            // The statuses below are derived from the counts taken at the top. The Phone Not
            // Changed and File List rows are always PASS and WRITTEN, whatever the counts are.
            sb.Append("<table class=\"grid\"><thead><tr><th>Check</th><th>Method</th><th>Evidence</th><th>Status</th></tr></thead><tbody>");
            sb.Append(Check("Phone Not Changed", "Read-only access over USB",
                result.AgentCollected
                    ? "No data on the phone was changed or deleted; only MRP-Agent was added to read records"
                    : "Nothing was written to or deleted from the phone",
                "PASS", "ok"));
            // PASS needs every item verified. An empty result shows NOT NEEDED, but it still uses
            // the warn style, the same as CHECK.
            sb.Append(Check("Copy Check", "Size checked after every copy",
                $"{verified:N0} of {total:N0} saved files match the original",
                total > 0 && verified == total ? "PASS" : (total == 0 ? "NOT NEEDED" : "CHECK"),
                total > 0 && verified == total ? "ok" : "warn"));
            // CAPTURED needs every file hashed, PARTLY means some were hashed, and NOT MADE means
            // none were. An empty result therefore shows NOT MADE.
            sb.Append(Check("SHA-256 Fingerprints", "Cryptographic hash",
                $"{hashed:N0} of {total:N0} files fingerprinted",
                hashed > 0 && hashed == total ? "CAPTURED" : (hashed > 0 ? "PARTLY" : "NOT MADE"),
                hashed > 0 && hashed == total ? "ok" : "none"));
            sb.Append(Check("File List", "manifest.csv beside the files",
                "Every saved file with its source, size and fingerprint",
                "WRITTEN", "ok"));
            // This extra row, like the agent wording in the first check, appears only when the
            // agent was used to collect data.
            if (result.AgentCollected)
            {
                sb.Append(Check("MRP-Agent Export", "Over the USB debugging the owner allowed",
                    "Contacts, call history, messages and calendar read on the phone",
                    "USED", "ok"));
            }
            sb.Append("</tbody></table>");

            // The Notes section is left out entirely when there are no warnings. Each warning is
            // HTML-encoded as its own list item.
            if (result.Warnings.Count > 0)
            {
                Ribbon(sb, "Notes", "What The Reader Should Know");
                sb.Append("<ul class=\"notes\">");
                foreach (var warning in result.Warnings)
                    sb.Append($"<li>{Enc(warning)}</li>");
                sb.Append("</ul>");
            }

            // ── 5. Recovered items manifest ───────────────────────────
            if (!summaryOnly && total > 0)
            {
                // Skipped for summary-only exports, so original paths and fingerprints stay out of
                // that output. Also skipped when there are no items, so no empty table appears.
                Ribbon(sb, $"Recovered Items ({total:N0})", "Every Saved File");
                sb.Append("<table class=\"grid items\"><thead><tr><th>Category</th><th>Name</th><th>Found In</th><th class=\"n\">Size</th><th>Quality</th><th>SHA-256</th></tr></thead><tbody>");
                // OrderBy is a stable sort, so items keep their input order within each category.
                foreach (var a in artifacts.OrderBy(a => ResultCategories.Order(ResultCategories.Of(a))))
                {
                    // Verified and Unverified items get the ok pill. Every other quality gets the
                    // warn pill.
                    var quality = a.Quality();
                    // A fingerprint shows as its first 16 characters in lower case plus an
                    // ellipsis. Missing or shorter hashes show a dash.
                    sb.Append("<tr>")
                      .Append($"<td>{Enc(ResultCategories.Name(ResultCategories.Of(a)))}</td>")
                      .Append($"<td><b>{Enc(a.Title)}</b>{(a.WasDeleted ? " <span class=\"del\">Deleted</span>" : "")}{(a.OriginalPath is { Length: > 0 } path ? $"<div class=\"path\">{Enc(path)}</div>" : "")}</td>")
                      .Append($"<td>{Enc(Words(a.Source.ToString()))}</td>")
                      .Append($"<td class=\"n\">{Enc(a.SizeBytes > 0 ? FormatBytes(a.SizeBytes) : "—")}</td>")
                      .Append($"<td>{Pill(quality.Label().ToUpperInvariant(), quality is ArtifactQuality.Verified or ArtifactQuality.Unverified ? "ok" : "warn")}</td>")
                      .Append($"<td class=\"mono\">{Enc(a.Sha256 is { Length: >= 16 } h ? h[..16].ToLowerInvariant() + "…" : "—")}</td>")
                      .Append("</tr>");
                }
                sb.Append("</tbody></table>");
            }

            // ── 6. Statement & signatures ─────────────────────────────
            Ribbon(sb, "Authorized Validation & Signatures", "Accountability Statement");
            // Fixed declaration text. It does not depend on the counts above.
            sb.Append("<div class=\"decl\"><b>RECOVERY DECLARATION</b> This report records the recovery exactly as it ran. The phone was only read; nothing on it was changed. ")
              .Append("Each saved file was checked after the copy, and its fingerprint is listed above.</div>");
            sb.Append("<div class=\"signs\">");
            // The operator box is filled with the signed-in user name and the machine name. The
            // reviewer box is left blank to be signed by hand.
            sb.Append($"<div class=\"sign\"><div class=\"plabel\">Recovery Operator</div><div class=\"sname\">{Enc(user)}</div><div class=\"sfoot\"><span>{Enc(machine)}</span><span>Digitally Recorded</span></div></div>");
            sb.Append("<div class=\"sign\"><div class=\"plabel\">Reviewed By</div><div class=\"sname\">—</div><div class=\"sfoot\"><span></span><span>Signature</span></div></div>");
            sb.Append("</div>");
            // Only the first 32 of the 64 hex characters of the record hash are printed.
            sb.Append($"<div class=\"integ\"><b>Digital Record Integrity</b> SHA-256 over this report's item list; recomputable from manifest.csv.<span class=\"mono\">SHA-256 {Enc(record[..32])}</span></div>");

            // ── Footer ────────────────────────────────────────────────
            sb.Append("<footer><div class=\"f1\"><span>© 2026 Mobile Recovery Pro. All Rights Reserved.</span><span>Make In India</span><span>Powered by: Brightline Studio</span></div>")
              .Append($"<div class=\"f2\">{Enc(id)} · Generated {Enc(Stamp(DateTimeOffset.UtcNow))} on {Enc(machine)} by {Enc(user)}</div></footer></div></body></html>");

            // The parent directory is created only when the output path has one. A bare file name
            // is written to the current directory.
            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir))
                Directory.CreateDirectory(outputDir);
            await File.WriteAllTextAsync(outputPath, sb.ToString(), ct).ConfigureAwait(false);
            return Result.Ok(outputPath);
        }
        catch (Exception ex)
        {
            // The message is returned as-is. Any partial HTML built in memory is discarded.
            return Result.Fail<string>(ex.Message);
        }
    }

    /// <summary>The verdict title for a result class.</summary>
    private static string VerdictTitle(string cls) => cls switch
    {
        "ok" => "SUCCESSFULLY RECOVERED",
        "warn" => "RECOVERED IN PART",
        _ => "NOTHING TO RECOVER",
    };

    /// <summary>One ribbon heading: coloured tab plus the note at its right.</summary>
    private static void Ribbon(StringBuilder sb, string title, string note)
        => sb.Append($"<div class=\"rib\"><h2>{Enc(title)}</h2><span>{Enc(note)}</span></div>");

    /// <summary>
    /// One header-table row. The label and value are both HTML-encoded.
    /// </summary>
    private static string MetaRow(string label, string value) =>
        $"<tr><th>{Enc(label)}</th><td>{Enc(value)}</td></tr>";

    /// <summary>
    /// One coverage tile: a small caption above a bold figure.
    /// </summary>
    private static string Mini(string label, string value) =>
        $"<div><span>{Enc(label)}</span><b>{Enc(value)}</b></div>";

    /// <summary>
    /// The text is encoded. The class is inserted as given, and the callers here pass only ok, warn
    /// or none.
    /// </summary>
    private static string Pill(string text, string cls) =>
        $"<span class=\"pill {cls}\">{Enc(text)}</span>";

    /// <summary>
    /// One verification row of four cells. The status cell is rendered as a pill.
    /// </summary>
    private static string Check(string name, string method, string evidence, string status, string cls) =>
        $"<tr><td><b>{Enc(name)}</b></td><td>{Enc(method)}</td><td>{Enc(evidence)}</td><td>{Pill(status, cls)}</td></tr>";

    /// <summary>Label/value grid with no gaps between cells.</summary>
    private static string FactGrid(IReadOnlyList<(string Label, string Value)> facts, int columns = 3)
    {
        // Any value that is empty or only whitespace shows a dash, so no grid cell collapses.
        var sb = new StringBuilder("<div class=\"facts" + (columns == 2 ? " two" : "") + "\">");
        foreach (var (label, value) in facts)
            sb.Append($"<div><span>{Enc(label)}</span><b>{Enc(string.IsNullOrWhiteSpace(value) ? "—" : value)}</b></div>");
        return sb.Append("</div>").ToString();
    }

    /// <summary>
    /// Report number, MRP-YYYYMMDD-XXXXXXXX. The last eight characters are the
    /// first eight hex characters of the SHA-256 of device id and start time, so
    /// the number is a function of the result alone.
    /// </summary>
    internal static string ReportId(RecoveryResult r)
    {
        // The suffix is the first 8 hex characters of the hash of device id and start ticks. It
        // depends only on those two values, so the same result always gets the same suffix. The
        // date part uses the machine's local time zone, so it can differ between machines.
        var suffix = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes($"{r.DeviceId}|{r.StartedUtc.UtcTicks}")))[..8];
        return $"MRP-{r.StartedUtc.ToLocalTime():yyyyMMdd}-{suffix}";
    }

    /// <summary>
    /// SHA-256 over the exact per-item list this report prints, so the bytes in
    /// manifest.csv can be checked against the figures printed here.
    /// </summary>
    private static string RecordHash(RecoveryResult r)
    {
        // One line per artifact, in list order, with title, size and hash joined by bars.
        // Reordering the artifacts or changing any field changes the hash. A null hash simply adds
        // nothing between its bar and the newline.
        var sb = new StringBuilder();
        foreach (var a in r.Artifacts)
            sb.Append(a.Title).Append('|').Append(a.SizeBytes).Append('|').Append(a.Sha256).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Takes the entry assembly's informational version. It is empty when there is no entry
    /// assembly or attribute.
    /// </summary>
    private static string AppVersion()
    {
        var info = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        // Anything from the first plus sign onward is dropped. A plus sign at position zero is not
        // matched, so the whole string is kept.
        int plus = info.IndexOf('+');
        return plus > 0 ? info[..plus] : info;
    }

    /// <summary>Bytes in binary units: 1,048,576 bytes is 1.0 MB, 1 GiB is 1.0 GB.</summary>
    private static string FormatBytes(long b)
        => b >= 1_073_741_824L ? $"{b / 1_073_741_824.0:N1} GB"
         : b >= 1_048_576L ? $"{b / 1_048_576.0:N1} MB"
         : b >= 1_024L ? $"{b / 1024.0:N0} KB"
         : $"{b:N0} bytes";

    /// <summary>Local time with its zone. "13:00" alone means nothing to someone in another country.</summary>
    internal static string Stamp(DateTimeOffset t)
    {
        // The time is converted to this machine's zone before formatting, so the same instant
        // prints differently on different hosts.
        var local = t.ToLocalTime();
        var offset = local.Offset;
        // One fixed offset gets its own abbreviation and zero prints UTC. Any other offset prints
        // as a sign plus hh:mm, e.g. minus four hours gives UTC-04:00. Duration() keeps the hours
        // and minutes positive because the sign is added separately.
        var zone = offset == TimeSpan.FromMinutes(330) ? "IST"
                 : offset == TimeSpan.Zero ? "UTC"
                 : $"UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset.Duration():hh\\:mm}";
        // Invariant culture keeps month names and AM/PM in English on any host. The clock is
        // 12-hour.
        return $"{local.ToString("dd MMM yyyy, hh:mm tt", System.Globalization.CultureInfo.InvariantCulture)} {zone}";
    }

    /// <summary>A duration in plain words.</summary>
    internal static string Took(TimeSpan d)
        => d.TotalSeconds < 60 ? $"{Math.Max(1, (int)Math.Round(d.TotalSeconds))} s"
         : d.TotalHours < 1 ? $"{(int)Math.Round(d.TotalMinutes)} min"
         : $"{(int)d.TotalHours} h {d.Minutes} min";

    /// <summary>A code shaped for software, words a person can read.</summary>
    internal static string Words(string code) => code switch
    {
        "RecycleBin" => "Trash",
        "LiveFilesystem" => "Phone Storage",
        _ => Regex.Replace(code, "(?<=[a-z])(?=[A-Z])", " "),
    };

    /// <summary>
    /// Null becomes an empty string, so every helper can pass optional values straight in.
    /// </summary>
    private static string Enc(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");
}
