using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Xml;
using GalteNia.Core;
using GalteNia.Core.Recovery;

namespace GalteNia.Engine.Reporting;

/// <summary>
/// The recovered records as tables, one per kind (Messages, Chats, Call log, Contacts and so
/// on): written together as one workbook, one worksheet per table, and one by one as printable
/// pages.
/// </summary>
internal static class RecordTables
{
    /// <summary>One table: its name (sheet and page name) and its rows, oldest first.</summary>
    internal sealed record Table(string Name, IReadOnlyList<string[]> Rows);

    private static readonly string[] Columns =
        ["Time (UTC)", "App", "Conversation", "Direction", "From / with", "To", "Duration", "Title", "Content", "Deleted", "Integrity"];

    /// <summary>The records grouped by their result category, in the order the categories are shown.</summary>
    public static IReadOnlyList<Table> Build(IEnumerable<RecoveredArtifact> records) =>
        records.GroupBy(ResultCategories.Of)
            .OrderBy(g => ResultCategories.Order(g.Key))
            .Select(g => new Table(
                // "Call log" is the name the app looks for beside the case folder's other pages.
                g.Key == ArtifactType.CallLog ? "Call log" : ResultCategories.Name(g.Key),
                // Undated rows go last; OrderBy is stable, so they keep their order.
                g.OrderBy(a => a.ContentTimestampUtc ?? DateTimeOffset.MaxValue).Select(Row).ToList()))
            .ToList();

    private static string[] Row(RecoveredArtifact a)
    {
        string Meta(string key) => a.Metadata.GetValueOrDefault(key) ?? "";
        return
        [
            a.ContentTimestampUtc?.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "",
            a.SourceApp ?? "", Meta("Conversation"), Meta("Direction"),
            Meta("From").Length > 0 ? Meta("From") : Meta("With"), Meta("To"), Meta("Duration"),
            a.Title, a.TextContent ?? "", a.WasDeleted ? "Yes" : "No", a.Integrity.Level.ToString(),
        ];
    }

    /// <summary>The file name (without extension) of a table's page and PDF.</summary>
    public static string PageName(Table table) => table.Name;

    /// <summary>
    /// Writes the tables as an Office Open XML workbook: one worksheet per table, every cell an
    /// inline string, so no shared-string table or styles are needed.
    /// </summary>
    public static void WriteXlsx(string path, IReadOnlyList<Table> sheets)
    {
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        var types = new StringBuilder("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
        var list = new StringBuilder();
        var rels = new StringBuilder();
        for (int i = 1; i <= sheets.Count; i++)
        {
            types.Append($"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            // Excel refuses sheet names over 31 characters.
            var name = sheets[i - 1].Name;
            list.Append($"<sheet name=\"{X(name.Length > 31 ? name[..31] : name)}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>");
            rels.Append($"<Relationship Id=\"rId{i}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>");
        }
        Part(zip, "[Content_Types].xml", $"<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">{types}</Types>");
        Part(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Part(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" "
            + $"xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>{list}</sheets></workbook>");
        Part(zip, "xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">{rels}</Relationships>");

        for (int i = 1; i <= sheets.Count; i++)
        {
            // Streamed row by row, so a long table is never one string in memory.
            using var w = new StreamWriter(zip.CreateEntry($"xl/worksheets/sheet{i}.xml").Open(), new UTF8Encoding(false));
            w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            foreach (var row in sheets[i - 1].Rows.Prepend(Columns))
            {
                w.Write("<row>");
                // A cell holds at most 32,767 characters in Excel.
                foreach (var cell in row)
                    w.Write($"<c t=\"inlineStr\"><is><t xml:space=\"preserve\">{X(cell.Length > 32767 ? cell[..32767] : cell)}</t></is></c>");
                w.Write("</row>");
            }
            w.Write("</sheetData></worksheet>");
        }
    }

    private static void Part(ZipArchive zip, string name, string xml)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
    }

    /// <summary>Escaped for XML; characters XML cannot hold at all (most control characters) are dropped.</summary>
    private static string X(string s) =>
        SecurityElement.Escape(new string(s.Where(c => XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)).ToArray()));

    /// <summary>A table as a printable page: a heading naming the device, then every row.</summary>
    public static string Html(Table table, string deviceName)
    {
        var q = ReadableExports.Q;
        var sb = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><title>")
            .Append(q(table.Name)).Append(" · ").Append(q(deviceName)).Append("</title><style>")
            .Append("@page{size:A4 landscape;margin:12mm}body{font-family:'Segoe UI','Nirmala UI',system-ui,sans-serif;color:#111827;margin:16px}")
            .Append("h1{font-size:18px;margin:0}p{font-size:12px;color:#6b7280;margin:4px 0 12px}")
            .Append("table{border-collapse:collapse;width:100%;font-size:11px}th,td{border:1px solid #d1d5db;padding:3px 5px;text-align:left;vertical-align:top;white-space:pre-wrap;overflow-wrap:anywhere}")
            .Append("th{background:#0f766e;color:#fff}thead{display:table-header-group}tr{page-break-inside:avoid}")
            .Append("</style></head><body><h1>").Append(q(table.Name)).Append("</h1><p>").Append(q(deviceName))
            .Append(deviceName.Length > 0 ? " · " : "").Append(table.Rows.Count.ToString("N0", CultureInfo.InvariantCulture))
            .Append(table.Rows.Count == 1 ? " record" : " records").Append(" · saved by GalteNia Pro</p><table><thead><tr>");
        foreach (var c in Columns) sb.Append("<th>").Append(q(c)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var row in table.Rows)
        {
            sb.Append("<tr>");
            foreach (var cell in row) sb.Append("<td>").Append(q(cell)).Append("</td>");
            sb.Append("</tr>");
        }
        return sb.Append("</tbody></table></body></html>").ToString();
    }
}
