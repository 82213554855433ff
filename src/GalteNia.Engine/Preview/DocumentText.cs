using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using GalteNia.Core.Common;

namespace GalteNia.Engine.Preview;

/// <summary>
/// Reads the human-readable text out of documents.
///
/// Text preview means READING what is in a file, never the interpreter drawing it — so
/// there is no Word or Excel, no font engine, no scripting running on recovered data, and
/// a hostile document can at worst say wrong words, never run code. What comes out is
/// plain text: the words, the cells, the lines, in document order; formatting, pictures,
/// charts and colours are not what you are looking at this for.
///
/// The OOXML formats (docx/xlsx/pptx) are real archives of real XML. Reading them would be
/// easy; meeting a malformed one is the ordinary case — a section truncated by losing it,
/// an entry overwritten with scribble. Every wrong turn is "no text, and say how", and the
/// XML is read with external entities and DTDs refused, the part's declared size bounded,
/// and the reply's length capped, so a malformed or overwritten archive can only produce a
/// truncated preview, never a blow-up.
/// </summary>
public static class DocumentText
{
    /// <summary>
    /// The set ignores case; Extract lowercases the extension for its switch.
    /// </summary>
    private static readonly HashSet<string> Supported = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".xltx",
        ".pptx", ".pptm", ".ppsx", ".potx",
        ".odt", ".ott", ".ods", ".ots", ".odp", ".otp", ".rtf",
    };

    /// <summary>One part of an archive never needs more memory to read than this: the text has
    /// its own cap, but a part that says it is gigabytes must not be believed enough to try.</summary>
    private const long MaxPartBytes = 64L * 1024 * 1024;

    public static bool CanExtract(string extension) => Supported.Contains(extension);

    public static Result<string> Extract(string path, int maxChars = 300_000)
    {
        var extension = Path.GetExtension(path);
        try
        {
            // All formats write through the same cap.
            var text = new Limited(maxChars);
            if (extension.Equals(".rtf", System.StringComparison.OrdinalIgnoreCase))
            {
                Rtf(File.ReadAllBytes(path), text);
            }
            else
            {
                // A file that is not a zip throws InvalidDataException here and gets the
                // damaged-structure message.
                using var zip = ZipFile.OpenRead(path);
                switch (extension.ToLowerInvariant())
                {
                    case ".docx" or ".docm" or ".dotx":
                        Word(zip, text);
                        break;
                    case ".xlsx" or ".xlsm" or ".xltx":
                        Excel(zip, text);
                        break;
                    case ".pptx" or ".pptm" or ".ppsx" or ".potx":
                        PowerPoint(zip, text);
                        break;
                    case ".odt" or ".ott" or ".ods" or ".ots" or ".odp" or ".otp":
                        OpenDocument(zip, text);
                        break;
                    default:
                        return Result.Fail<string>(extension + " documents are not read here.");
                }
            }
            return Result.Ok(text.ToString());
        }
        catch (System.Exception e) when (e is InvalidDataException or XmlException or IOException
            or System.UnauthorizedAccessException or System.InvalidOperationException
            or System.ArgumentException or System.FormatException)
        {
            // The container opened but the structure within will not read — a truncated
            // tail, an overwritten part. The recovered bytes are not damaged; the text
            // simply cannot be offered from them intact.
            return Result.Fail<string>("The document's structure is damaged or not what its type says: " + e.Message);
        }
    }

    // ---------------------------------------------------------------
    // the oxml house rules, applied to every part of every format
    // ---------------------------------------------------------------

    private static XmlReader Open(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new InvalidDataException("the part " + name + " is missing");
        // Length is the size the archive declares. MaxCharactersInDocument bounds the reading
        // again in case that declaration is wrong.
        if (entry.Length > MaxPartBytes) throw new InvalidDataException("the part " + name + " is too large to preview");
        // A DOCTYPE makes the reader throw an XmlException, which Extract reports as damage.
        // CloseInput lets disposing the reader close the entry's stream.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            CloseInput = true,
            MaxCharactersInDocument = MaxPartBytes,
        };
        return XmlReader.Create(entry.Open(), settings);
    }

    // ---------------------------------------------------------------
    // docx / docm / dotx — WordprocessingML
    // ---------------------------------------------------------------

    private static void Word(ZipArchive zip, Limited text)
    {
        using var reader = Open(zip, "word/document.xml");
        // The body's runs hold the words; breaks, tabs, cells and paragraph ends return
        // the shape of the page. Nothing interprets — a character is a character.
        while (!reader.EOF && !text.Full)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "t")
            {
                // ReadElementContentAsString leaves the reader on the node after the end tag. The
                // continue skips the Read below, which would otherwise pass over that node.
                text.Add(reader.ReadElementContentAsString());
                continue;
            }
            if (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.LocalName)
                {
                    case "tab": text.Add('\t'); break;
                    case "br" or "cr": text.Add('\n'); break;
                }
            }
            else if (reader.NodeType == XmlNodeType.EndElement)
            {
                switch (reader.LocalName)
                {
                    case "p": text.Line(); break;
                    case "tc": text.Add('\t'); break;
                }
            }
            // Every path that has not already advanced the reader moves it exactly once here.
            reader.Read();
        }
    }

    // ---------------------------------------------------------------
    // xlsx / xlsm / xltx — SpreadsheetML
    // ---------------------------------------------------------------

    private static void Excel(ZipArchive zip, Limited text)
    {
        // Cell text lives in one shared table in every workbook with any text in it;
        // cells without it hold their own (inline strings), numbers or the formulae of
        // either. Reading against the true table — never by guess — so the words come out
        // in the order the sheet has them.
        var shared = new List<string>();
        if (zip.GetEntry("xl/sharedStrings.xml") is not null)
        {
            // The whole table is read regardless of the text cap, because a cell's index counts
            // every si from the start.
            using var reader = Open(zip, "xl/sharedStrings.xml");
            var item = new StringBuilder();
            while (!reader.EOF)
            {
                // Phonetic reading runs carry their own t elements, which are not the cell's text.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "rPh")
                {
                    reader.Skip();
                    continue;
                }
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "t")
                {
                    item.Append(reader.ReadElementContentAsString());
                    continue;
                }
                // A rich-text item has several t runs; they are joined into one entry at the
                // closing si.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si")
                {
                    item.Clear();
                    // A self-closing si has no end node, so its empty entry is added here.
                    if (reader.IsEmptyElement) shared.Add(string.Empty);
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "si")
                    shared.Add(item.ToString());
                reader.Read();
            }
        }

        // The sheets, in the order the workbook lists them, named.
        foreach (var (name, part) in Sheets(zip))
        {
            if (text.Full) break;
            text.Blank();
            text.Add("— Sheet: " + name + " —\n");
            using var reader = Open(zip, part);
            string? kind = null;     // the cell's t attribute: s shared, b boolean, inlineStr…
            bool first = true;
            while (!reader.EOF && !text.Full)
            {
                // && binds tighter than ||: any v counts, but a t counts only in an inline-string
                // cell. A formula's f text is never shown, only its cached v.
                if (reader.NodeType == XmlNodeType.Element && (reader.LocalName == "v" || reader.LocalName == "t" && kind == "inlineStr"))
                {
                    bool value = reader.LocalName == "v";
                    var inner = reader.ReadElementContentAsString();
                    // Values are tab-separated within a row. An empty cell writes nothing, so the
                    // values after it move left.
                    if (!first) text.Add('\t');
                    first = false;
                    text.Add(value
                        ? kind switch
                        {
                            "s" when int.TryParse(inner, out var i) && i >= 0 && i < shared.Count => shared[i],
                            "b" => inner == "1" ? "TRUE" : "FALSE",
                            _ => inner,
                        }
                        : inner);
                    continue;
                }
                if (reader.NodeType == XmlNodeType.Element)
                    switch (reader.LocalName)
                    {
                        case "row": first = true; break;
                        // kind is reset at every cell. A cell with no t attribute gets null, so
                        // its value is written as it stands.
                        case "c": kind = reader.GetAttribute("t"); break;
                    }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "row")
                    text.Line();
                reader.Read();
            }
        }
    }

    /// <summary>The sheets of an .xlsx, in the order the workbook lists them, with the part each
    /// is in. The relationship table of the workbook tells which part is which sheet; when it
    /// is missing or stripped, the parts themselves are the fallback — still every sheet, still
    /// readable, just without the names the file would have showed. Never "I did not read this"
    /// over a name missing; the part's own name stands in for it.</summary>
    private static IEnumerable<(string Name, string Part)> Sheets(ZipArchive zip)
    {
        const string office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        var targets = new Dictionary<string, string>(System.StringComparer.Ordinal);
        if (zip.GetEntry("xl/_rels/workbook.xml.rels") is not null)
        {
            using var reader = Open(zip, "xl/_rels/workbook.xml.rels");
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "Relationship") continue;
                var id = reader.GetAttribute("Id");
                var target = reader.GetAttribute("Target");
                if (id is not null && target is not null)
                    targets[id] = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            }
        }

        var listed = new List<(string Name, string Part)>();
        if (zip.GetEntry("xl/workbook.xml") is not null)
        {
            using var reader = Open(zip, "xl/workbook.xml");
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "sheet") continue;
                // The sheet's r:id lives in the relationships namespace. A plain "id" lookup would
                // find nothing.
                var id = reader.GetAttribute("id", office);
                // A sheet whose relationship or part is missing is left out rather than failing
                // the workbook.
                if (id is null || !targets.TryGetValue(id, out var part) || zip.GetEntry(part) is null) continue;
                listed.Add((reader.GetAttribute("name") ?? Path.GetFileNameWithoutExtension(part), part));
            }
        }
        // The scan of the parts is used only when not one listed sheet resolved.
        if (listed.Count > 0) return listed;

        // No usable listing — the parts in their own order are still every sheet.
        return zip.Entries
            .Where(e => e.FullName.StartsWith("xl/worksheets/sheet", System.StringComparison.Ordinal)
                     && e.FullName.EndsWith(".xml", System.StringComparison.Ordinal))
            .OrderBy(e => Number(e.FullName))
            .Select(e => (Path.GetFileNameWithoutExtension(e.FullName), e.FullName));
    }

    // ---------------------------------------------------------------
    // pptx / pptm / ppsx / potx — PresentationML
    // ---------------------------------------------------------------

    private static readonly Regex SlidePart = new(@"^ppt/slides/slide\d+\.xml$");

    private static void PowerPoint(ZipArchive zip, Limited text)
    {
        // Slide parts in their own order: slide1, slide2, … — never guessed from the
        // relationships, which a damaged presentation may no longer have.
        var slides = zip.Entries.Where(e => SlidePart.IsMatch(e.FullName))
                                .OrderBy(e => Number(e.FullName))
                                .ToList();
        // Slides are numbered as shown, so a missing slide3.xml leaves no gap in the numbering.
        int n = 0;
        foreach (var slide in slides)
        {
            if (text.Full) break;
            text.Blank();
            text.Add($"— Slide {++n} —\n");
            using var reader = Open(zip, slide.FullName);
            while (!reader.EOF && !text.Full)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "t")
                {
                    text.Add(reader.ReadElementContentAsString());
                    continue;
                }
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "br")
                    text.Add('\n');
                else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "p")
                    text.Line();
                reader.Read();
            }
        }
    }

    /// <summary>
    /// The digits of the file name give the order, so slide10 follows slide2 where an ordinal sort
    /// would not. A name without digits, or with too many to parse, sorts last.
    /// </summary>
    private static int Number(string part) =>
        int.TryParse(new string(System.IO.Path.GetFileNameWithoutExtension(part).Where(char.IsAsciiDigit).ToArray()), out var n)
            ? n : int.MaxValue;

    // ---------------------------------------------------------------
    // odt / ods / odp — OpenDocument
    // ---------------------------------------------------------------

    private static void OpenDocument(ZipArchive zip, Limited text)
    {
        using var reader = Open(zip, "content.xml");
        bool inBody = false;
        // How many table cells are open, and whether the current cell has had a paragraph yet.
        int cells = 0;
        bool cellFirst = false;
        // This loop reads before it looks at each node and never reads element content in one go,
        // so each node is seen once.
        while (reader.Read() && !text.Full)
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // Once the body is entered the flag stays set. Styles and declarations that
                    // come before it are never shown.
                    if (reader.LocalName == "body") inBody = true;
                    if (!inBody) break;
                    switch (reader.LocalName)
                    {
                        case "s":
                            // Runs of several spaces are written as one element with a count.
                            int extra = int.TryParse(reader.GetAttribute("c", reader.NamespaceURI), out var c) ? c : 1;
                            text.Add(new string(' ', System.Math.Clamp(extra, 1, 64)));
                            break;
                        case "tab": text.Add('\t'); break;
                        case "line-break": text.Add('\n'); break;
                        case "table-cell" when reader.IsEmptyElement: text.Add('\t'); break;
                        case "table-cell": cells++; cellFirst = true; break;
                        case "p" or "h" when cells > 0:
                            if (!cellFirst) text.Add(' ');
                            cellFirst = false;
                            break;
                        case "table" when reader.GetAttribute("name", reader.NamespaceURI) is { } sheet:
                            text.Blank();
                            text.Add("— " + sheet + " —\n");
                            break;
                        case "page" when reader.GetAttribute("name", reader.NamespaceURI) is { } page:
                            text.Blank();
                            text.Add("— " + page + " —\n");
                            break;
                    }
                    break;
                // Only text and significant whitespace count. Indentation between elements is
                // plain whitespace and adds nothing.
                case XmlNodeType.Text or XmlNodeType.SignificantWhitespace:
                    if (inBody) text.Add(reader.Value);
                    break;
                case XmlNodeType.EndElement when inBody:
                    switch (reader.LocalName)
                    {
                        case "p" or "h": if (cells == 0) text.Line(); break;
                        case "table-cell": text.Add('\t'); if (cells > 0) cells--; break;
                        case "table-row": text.Line(); break;
                    }
                    break;
            }
        }
    }

    // ---------------------------------------------------------------
    // rtf — written in the clear
    // ---------------------------------------------------------------

    /// <summary>Destinations whose content is not running text — fonts, styles, embedded
    /// pictures, the header and the rest. They are skipped whole, never interpreted.</summary>
    private static readonly HashSet<string> SkippedDestinations = new(System.StringComparer.Ordinal)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "themedata",
        "colorschememapping", "latentstyles", "datastore", "xmlnstbl", "listtable",
        "listoverridetable", "rsidtbl", "generator", "filetbl", "revtbl", "header", "footer",
        "headerl", "headerr", "headerf", "footerl", "footerr", "footerf", "fldinst",
        "bkmkstart", "bkmkend",
    };

    /// <summary>The encoding of a codepage, or Latin-1 when that codepage is not known.</summary>
    private static System.Text.Encoding Latin1Or(int codePage)
    {
        // An unknown codepage gives null, and an out-of-range number throws. Both fall back to
        // Latin-1.
        try { return CodePagesEncodingProvider.Instance.GetEncoding(codePage) ?? System.Text.Encoding.Latin1; }
        catch (System.ArgumentException) { return System.Text.Encoding.Latin1; }
    }

    /// <summary>
    /// RTF read in the clear — no control word runs anything. Body text in the file's
    /// codepage, the \u unicode escapes (with their replacement-character count skipped),
    /// \'hh bytes, and the shape words (\par, \tab…). Every brace closes what the control
    /// opened with it; a destination skipped never leaks into the body.
    /// </summary>
    private static void Rtf(byte[] data, Limited text)
    {
        // A file without the five-byte {\rtf opening is refused before any parsing.
        if (data.Length < 5 || System.Text.Encoding.ASCII.GetString(data, 0, 5) != "{\\rtf")
            throw new InvalidDataException("the file does not start like an RTF document");
        // Codepage 1252 applies until an \ansicpg names another one.
        var ansi = Latin1Or(1252);

        var groups = new Stack<(bool Skip, int Uc)>();
        bool skip = false;
        int uc = 1, skipChars = 0;
        var bytes = new List<byte>();
        void Flush()
        {
            // Bytes are gathered and decoded together, so a multi-byte character in the codepage
            // is decoded whole. Inside a skipped group they are discarded.
            if (bytes.Count > 0 && !skip) text.Add(ansi.GetString(bytes.ToArray()));
            bytes.Clear();
        }

        for (int i = 0; i < data.Length && !text.Full; i++)
        {
            byte b = data[i];
            switch (b)
            {
                case (byte)'{':
                    Flush();
                    groups.Push((skip, uc));
                    break;
                case (byte)'}':
                    Flush();
                    // A stray closing brace with nothing open leaves the state as it is rather
                    // than failing.
                    if (groups.Count > 0) (skip, uc) = groups.Pop();
                    break;
                case (byte)'\r' or (byte)'\n':
                    // Newlines in the source are just wrapping — the content carries
                    // nothing until a \par says it does.
                    break;
                case (byte)'\\':
                    if (++i >= data.Length) break;
                    byte e = data[i];
                    if (e == (byte)'\'' && i + 2 < data.Length)
                    {
                        var hex = System.Text.Encoding.ASCII.GetString(data, i + 1, 2);
                        i += 2;
                        if (skipChars > 0) { skipChars--; break; }
                        // A pair that is not two hex digits adds nothing.
                        if (byte.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v)) bytes.Add(v);
                        break;
                    }
                    // An escaped backslash or brace is literal text.
                    if (e is (byte)'\\' or (byte)'{' or (byte)'}')
                    {
                        if (skipChars > 0) skipChars--;
                        else bytes.Add(e);
                        break;
                    }
                    if (e == (byte)'*') { Flush(); skip = true; break;      /* \* ignorable */ }
                    if (e == (byte)'~') { Flush(); text.Add('\u00A0'); break; /* non-breaking space */ }
                    // Any other control symbol, such as \- or \_, is dropped.
                    if (!char.IsAsciiLetter((char)e)) break;
                    int start = i;
                    while (i < data.Length && char.IsAsciiLetter((char)data[i])) i++;
                    var word = System.Text.Encoding.ASCII.GetString(data, start, i - start);
                    int sign = 1, value = 0; bool hasValue = false;
                    if (i < data.Length && data[i] == (byte)'-') { sign = -1; i++; }
                    // Digits stop accumulating once the value passes a million, so value * 10
                    // stays well inside int however long the digit run is.
                    while (i < data.Length && char.IsAsciiDigit((char)data[i])) { value = value * 10 + (data[i] - (byte)'0'); hasValue = true; i++; if (value > 1_000_000) break; }
                    value *= sign;
                    // When the character after a control word is a space, the space belongs to the
                    // word and is consumed. Any other delimiter is stepped back over, so the
                    // loop's i++ lands on it and it is read as the next byte.
                    if (i < data.Length && data[i] != (byte)' ') i--;   // the space delimiter is the word's
                    // Pending bytes are decoded before the control word acts, so text already read
                    // keeps the codepage it was written in and stays ahead of any break the word
                    // adds.
                    Flush();
                    // This test comes before the skip check so that a nested skipped destination
                    // still marks its own group. Words inside a skipped group, \ansicpg included,
                    // do nothing.
                    if (SkippedDestinations.Contains(word)) { skip = true; break; }
                    if (skip) break;
                    switch (word)
                    {
                        case "par" or "row" or "line" or "sect" or "page": text.Line(); break;
                        case "tab" or "cell": text.Add('\t'); break;
                        case "emdash": text.Add('—'); break;
                        case "endash": text.Add('–'); break;
                        case "bullet": text.Add('•'); break;
                        case "lquote": text.Add('‘'); break;
                        case "rquote": text.Add('’'); break;
                        case "ldblquote": text.Add('“'); break;
                        case "rdblquote": text.Add('”'); break;
                        // The fallback count is kept between 0 and 8.
                        case "uc": if (hasValue) uc = System.Math.Clamp(value, 0, 8); break;
                        case "ansicpg": if (hasValue) ansi = Latin1Or(value); break;
                        case "u":
                            if (hasValue)
                            {
                                text.Add(value < 0 ? (char)(value + 65536) : (char)value);
                                skipChars = uc;
                            }
                            break;
                    }
                    break;
                default:
                    if (skipChars > 0) skipChars--;
                    else bytes.Add(b);
                    break;
            }
        }
        Flush();
    }

    /// <summary>
    /// The text, capped: a bound on what one document can make the preview hold, so a preposterous
    /// or hostile file only means a truncated view — always announced, never a blow-up. Paragraph
    /// breaks are written as blank lines, so the words of different paragraphs never run together.
    /// </summary>
    private sealed class Limited(int max)
    {
        private readonly StringBuilder _sb = new();
        /// <summary>
        /// Length reaches max but never passes it: Add(char) appends only below max, and
        /// Add(string) trims to what is left.
        /// </summary>
        public bool Full => _sb.Length >= max;
        public void Add(string s)
        {
            if (string.IsNullOrEmpty(s) || Full) return;
            // With max 10 and 7 characters held, "hello" adds only "hel".
            _sb.Append(s.Length <= max - _sb.Length ? s : s[..(max - _sb.Length)]);
        }
        public void Add(char c) { if (!Full) _sb.Append(c); }
        /// <summary>
        /// No break is written into empty text or after another break.
        /// </summary>
        public void Line() { if (!Full && _sb.Length > 0 && _sb[^1] != '\n') _sb.Append('\n'); }
        /// <summary>
        /// One empty line separates headings from what came before, but none is added at the very
        /// start.
        /// </summary>
        public void Blank() { Line(); if (!Full && _sb.Length > 0) _sb.Append('\n'); }
        /// <summary>
        /// When the cap was hit, the marker is appended so truncation is always visible.
        /// </summary>
        public override string ToString() =>
            Full ? _sb.ToString().TrimEnd() + "\n\n[… the rest of the document is not shown in the preview]"
                 : _sb.ToString().Trim();
    }
}
