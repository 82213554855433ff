/*
 * Pulls personal-information records out of raw dumps: vCard contacts, vMessage SMS, iCalendar
 * events and tasks, and mbox mail. FindBlocks cuts BEGIN/END blocks out of raw bytes, matching the
 * markers in both UTF-8 and UTF-16LE byte form. Properties then unfolds each block into
 * NAME;PARAM:value entries, which Contact, Message and CalendarItems turn into records. Mbox
 * splits a text stream into raw messages for Mail, which separates headers, walks MIME parts
 * through BodyText and decodes encoded words, quoted-printable and base64 through shared helpers.
 * All methods are static and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalteNia.Extraction.Parsers;

/// <summary>
/// Parser untuk item PIM: vCard contacts, calendar events/tasks,
/// vMessage SMS, mbox mail.
/// </summary>
public static partial class PimParsers
{
    /// <summary>
    /// Picks the decoder from a byte-order mark, skipping the mark bytes; without a mark it guesses
    /// UTF-16LE from zero high bytes, otherwise UTF-8.
    /// </summary>
    public static string DecodeText(System.ReadOnlySpan<byte> data)
    {
        if (data.StartsWith<byte>([0xFF, 0xFE]))
            return Encoding.Unicode.GetString(data[2..]);
        if (data.StartsWith<byte>([0xFE, 0xFF]))
            return Encoding.BigEndianUnicode.GetString(data[2..]);
        if (data.StartsWith<byte>([0xEF, 0xBB, 0xBF]))
            return Encoding.UTF8.GetString(data[3..]);
        // ASCII text stored as UTF-16LE has a zero in every second byte, e.g. "AB" is 41 00 42 00,
        // so bytes 1 and 3 are zero while byte 0 is not; input shorter than 4 bytes without a mark
        // always decodes as UTF-8.
        if (data.Length >= 4 && data[1] == 0 && data[3] == 0 && data[0] != 0)
            return Encoding.Unicode.GetString(data);
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Cari blok BEGIN:X..END:X (ANSI atau UTF-16LE). Toleran blok yang
    /// terpotong (dump tanpa END) dan blok membungkus yang lebih besar.
    /// </summary>
    public static IEnumerable<string> FindBlocks(byte[] data, string kind)
    {
        // Each pass searches for the markers as that encoding's bytes, so ASCII/UTF-8 dumps and
        // UTF-16LE dumps are both covered.
        foreach (var enc in new[] { Encoding.UTF8, Encoding.Unicode })
        {
            byte[] begin = enc.GetBytes("BEGIN:" + kind),
                   end = enc.GetBytes("END:" + kind);
            int from = 0;
            while (from < data.Length)
            {
                // The index is relative to the slice starting at from, so it is shifted back to an
                // absolute offset.
                int b = data.AsSpan(from).IndexOf(begin);
                if (b < 0) break;
                b += from;
                // Walks END and nested BEGIN markers in order: a BEGIN that comes first raises
                // depth, an END lowers it, and the END reached at depth 0 closes the outer block.
                // Example: BEGIN, BEGIN, END, END gives depth 1, then 0, then the stop. Searching
                // from pos + 1 keeps the BEGIN at pos from matching itself.
                int depth = 0, pos = b, stop = -1;
                while (pos < data.Length)
                {
                    int nb = data.AsSpan(pos + 1).IndexOf(begin);
                    int ne = data.AsSpan(pos + 1).IndexOf(end);
                    // With no END left after pos, no later BEGIN can be closed either.
                    if (ne < 0) break;
                    if (nb >= 0 && nb < ne) { depth++; pos += 1 + nb; }
                    else { pos += 1 + ne; if (depth-- == 0) { stop = pos; break; } }
                }
                // Leaving here ends the search for this encoding.
                if (stop < 0) break;                // blok terpotong di ujung
                // stop points at the first byte of the END marker, so the marker length is added
                // to include it.
                int e = stop + end.Length;
                // A UTF-16LE match at an odd offset straddles two characters, so only one byte is
                // skipped and the search goes on without yielding.
                if (enc == Encoding.Unicode && (b & 1) != 0)
                    from = b + 1;                   // offset ganjil, bukan UTF-16 sejajar
                else { yield return enc.GetString(data, b, e - b); from = e; }
            }
        }
    }

    /// <summary>Definisi properti vCard/iCalendar: NAME;PARAM;PARAM:value
    /// dengan unfolding baris lanjutan. Param QUOTED-PRINTABLE didekode.</summary>
    public static List<PimProperty> Properties(string block)
    {
        var lines = new List<string>();
        foreach (var raw in block.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // A line that starts with a space or tab continues the previous one; its first
            // character is dropped and the rest is joined on.
            bool folded = raw.Length > 0 && (raw[0] is '\t' or ' ');
            if (folded && lines.Count > 0)            lines[^1] += raw[1..];
            else if (lines.Count > 0 && lines[^1].EndsWith('=')
                     && lines[^1].Contains("QUOTED-PRINTABLE", System.StringComparison.OrdinalIgnoreCase))
                lines[^1] = lines[^1][..^1] + raw;     // soft break QP
            else lines.Add(raw);
        }
        var res = new List<PimProperty>();
        foreach (var line in lines)
        {
            // Quotes are tracked so that a colon inside a quoted parameter does not end the name
            // part; a colon at index 0 or no colon skips the line.
            int colon = ColonOutsideQuotes(line);
            if (colon <= 0) continue;
            var head = line[..colon].Split(';');
            string name = head[0].Trim().ToUpperInvariant();
            // iCal X-APPLE group prefix seperti "item1.BDAY" -> BDAY
            if (name.Contains('.')) name = name[(name.LastIndexOf('.') + 1)..];
            var pars = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // A bare token such as QUOTED-PRINTABLE is stored as a key with an empty value; with
            // key=value, surrounding quotes are stripped and a repeated key keeps its last value.
            foreach (var p in head.Skip(1))
            {
                int eq = p.IndexOf('=');
                if (eq < 0) pars[p.Trim()] = "";
                else pars[p[..eq].Trim()] = p[(eq + 1)..].Trim('"');
            }
            string value = line[(colon + 1)..];
            // Both the bare vCard 2.1 form and ENCODING=QUOTED-PRINTABLE trigger decoding, using
            // the CHARSET parameter if present.
            if (pars.ContainsKey("QUOTED-PRINTABLE")
                || pars.TryGetValue("ENCODING", out var encP) && encP.Equals("QUOTED-PRINTABLE", System.StringComparison.OrdinalIgnoreCase))
                value = QuotedPrintable(value, pars.GetValueOrDefault("CHARSET"));
            else if (pars.TryGetValue("ENCODING", out var enc) && (enc == "b" || enc == "B" || enc == "BASE64"))
                value = "";                            // payload binary tak dipakai
            // Escapes are undone after transfer decoding, so escaped commas or semicolons that
            // came out of QP are resolved too.
            res.Add(new PimProperty(name, pars, Unescape(value)));
        }
        return res;
    }

    public static VCardContact? Contact(string block)
    {
        // Skip(1) drops the opening BEGIN:VCARD, and TakeWhile stops at any nested BEGIN so an
        // embedded card's properties are not merged in.
        var props = Properties(block).Skip(1).TakeWhile(x => x.Name != "BEGIN").ToList();
        var phones = props.Where(x => x.Name == "TEL" && x.Value.Trim().Length > 0)
                          .Select(x => x.Value.Trim()).Distinct().ToList();
        var emails = props.Where(x => x.Name == "EMAIL" && x.Value.Trim().Length > 0)
                          .Select(x => x.Value.Trim()).Distinct().ToList();

        // The display name falls back in order: FN, the reordered N, ORG, first phone, first
        // email.
        string? name = ContactValue("FN", props)?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            var n = ContactValue("N", props);
            if (n != null)
            {
                var parts = n.Split(';');
                // N holds family;given;additional;prefix;suffix, and the picked order 3,1,2,0,4
                // yields prefix given additional family suffix, e.g. "Doe;John;;Dr.;" becomes "Dr.
                // John Doe". parts[0] always exists because Split returns at least one element.
                name = string.Join(" ", new[] { parts.ElementAtOrDefault(3), parts.ElementAtOrDefault(1),
                    parts.ElementAtOrDefault(2), parts[0], parts.ElementAtOrDefault(4) }
                    .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
            }
        }
        if (string.IsNullOrEmpty(name))
            name = ContactValue("ORG", props)?.Replace(';', ' ').Trim()
                ?? phones.FirstOrDefault() ?? emails.FirstOrDefault();
        if (string.IsNullOrEmpty(name)) return null;   // entri tanpa identitas

        // Blank ADR components are dropped and the rest joined, e.g. ";;Main St 1;Town;;12345;"
        // becomes "Main St 1, Town, 12345".
        var adr = ContactValue("ADR", props)?.Split(';').Where(s => !string.IsNullOrWhiteSpace(s));
        return new VCardContact(name, phones, emails,
            ContactValue("ORG", props)?.Replace(';', ' ').Trim(),
            ContactValue("BDAY", props), ContactValue("NOTE", props),
            adr == null ? null : string.Join(", ", adr));
    }

    public static VMessage? Message(string block)
    {
        var props = Properties(block);
        string box = props.FirstOrDefault(x => x.Name == "X-IRMC-BOX")?.Value.Trim().ToUpperInvariant() ?? "";
        string? status = props.FirstOrDefault(x => x.Name == "X-IRMC-STATUS")?.Value.Trim();

        string? addr = null, envelopeAddr = null;
        bool isEnv = false, inBody = false;
        var bodyLines = new StringBuilder();
        // The date comes first from a Nokia date property; a Date: line in the body is used only
        // when that property is missing.
        var date = ParseDate(props.FirstOrDefault(x => x.Name is "X-NOK-DT" or "X-NOKIA-DT")?.Value);
        // The raw lines are walked again because body text between BEGIN:VBODY and END:VBODY is
        // not in property form.
        foreach (var rawLine in block.Replace("\r\n", "\n").Split('\n'))
        {
            string ln = rawLine.TrimEnd('\r');
            if (ln.Equals("BEGIN:VBODY", System.StringComparison.OrdinalIgnoreCase)) { inBody = true; continue; }
            if (ln.Equals("END:VBODY", System.StringComparison.OrdinalIgnoreCase)) { inBody = false; continue; }
            if (inBody)
            {
                // Only a Date: line that comes before any body text counts as a date, and it is
                // not copied into the body.
                if (ln.StartsWith("Date:", System.StringComparison.OrdinalIgnoreCase) && bodyLines.Length == 0)
                { date ??= ParseDate(ln[5..].Trim()); continue; }
                bodyLines.Append(bodyLines.Length > 0 ? "\n" : "").Append(ln);
                continue;
            }
            // Once BEGIN:VENV is seen, isEnv stays set for the rest of the block, so every later
            // TEL line counts as an envelope address.
            if (ln.Equals("BEGIN:VENV", System.StringComparison.OrdinalIgnoreCase)) { isEnv = true; continue; }
            if (ln.StartsWith("TEL", System.StringComparison.OrdinalIgnoreCase) && ln.Contains(':'))
            {
                var a = ln[(ln.IndexOf(':') + 1)..].Trim();
                if (a.Length == 0) continue;
                // Only the first non-empty address of each kind is kept.
                if (!isEnv) { addr ??= a; }
                else envelopeAddr ??= a;                    // alamat di dalam VENV
            }
        }
        string body = bodyLines.ToString().Trim();
        // A message with no body and no address of either kind yields null.
        if (body.Length == 0 && addr == null && envelopeAddr == null) return null;
        return new VMessage(box, addr, envelopeAddr, body, date, status);
    }

    public static IEnumerable<CalendarItem> CalendarItems(string block)
    {
        // All VEVENT items are produced before any VTODO item, whatever their order in the block.
        foreach (string kind in new[] { "VEVENT", "VTODO" })
        {
            int pos = 0;
            int at;
            while ((at = block.IndexOf("BEGIN:" + kind, pos, System.StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = block.IndexOf("END:" + kind, at, System.StringComparison.OrdinalIgnoreCase);
                if (end < 0) break;
                // The slice starts at BEGIN and stops before END, so the END line is not parsed as
                // a property.
                var props = Properties(block[at..end]);
                // Moving past the "END:" prefix makes the next search start after this item.
                pos = end + 4;
                // Tasks may carry only DUE, so whichever of DTSTART or DUE comes first is used as
                // the start. A start is all-day when VALUE=DATE is set or the value has the 8
                // characters of a bare yyyyMMdd.
                var startP = props.FirstOrDefault(x => x.Name is "DTSTART" or "DUE");
                bool allDay = startP != null && ((startP.Params.TryGetValue("VALUE", out var vt) && vt.Equals("DATE", System.StringComparison.OrdinalIgnoreCase))
                    || startP.Value.Trim().Length == 8);
                string? title = CalendarValue("SUMMARY", props) ?? CalendarValue("DESCRIPTION", props);
                // Items with neither a title nor a start are skipped; an untitled item with a
                // start gets the "(no title)" placeholder.
                if (string.IsNullOrEmpty(title) && startP == null) continue;
                yield return new CalendarItem(kind == "VTODO" ? "Task" : "Event",
                    string.IsNullOrEmpty(title) ? "(no title)" : title!,
                    ParseDate(startP?.Value), ParseDate(CalendarValue("DTEND", props)), allDay,
                    CalendarValue("LOCATION", props), CalendarValue("DESCRIPTION", props));
            }
        }
    }

    /// <summary>Pisahkan stream mbox menjadi pesan (delimiter From di awal
    /// pesan). Body HTML dirender ke teks biasa secara kasar.</summary>
    public static IEnumerable<MailMessage> Mbox(TextReader reader, int maxBody = 4000)
    {
        var current = new StringBuilder();
        // blankPrev starts true so a "From " line on the very first line counts as a delimiter.
        bool blankPrev = true, started = false;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // A "From " line is a delimiter only after a blank line or at the start; elsewhere it
            // is kept as body text.
            if (line.StartsWith("From ", System.StringComparison.Ordinal) && blankPrev)
            {
                if (started)
                {
                    var msg = Mail(current.ToString(), maxBody);
                    if (msg != null) yield return msg;
                }
                current.Clear();
                started = true;
                blankPrev = false;
                continue;
            }
            // Lines before the first delimiter are dropped but still update blankPrev.
            if (!started) { blankPrev = line.Length == 0; continue; }
            // Once a message passes 2,000,000 characters its further lines are dropped, while
            // delimiter detection goes on.
            if (current.Length < 2_000_000)
                current.Append(line.StartsWith(">From ", System.StringComparison.Ordinal) ? line[1..] : line).Append('\n');
            blankPrev = line.Length == 0;
        }
        if (started)
        {
            var last = Mail(current.ToString(), maxBody);
            if (last != null) yield return last;
        }
    }

    public static MailMessage? Mail(string raw, int maxBody = 4000)
    {
        var (headers, body) = SplitHeaders(raw);
        // Text without any header lines yields null.
        if (headers.Count == 0) return null;
        string? from = HeaderValue("From", headers), to = HeaderValue("To", headers),
            subject = HeaderValue("Subject", headers);
        var date = ParseMailDate(headers.GetValueOrDefault("Date"));
        var attachments = new List<string>();
        var text = BodyText(headers, body, attachments, 0);
        // The body is cut to maxBody characters plus an ellipsis, e.g. 5000 characters with the
        // default 4000 keeps the first 4000.
        if (text != null && text.Length > maxBody)
            text = text[..maxBody] + "…";
        string? labels = HeaderValue("X-Gmail-Labels", headers);
        return new MailMessage(from, to, subject, date, text?.Trim(), attachments, labels);
    }

    // ---------- MIME ----------

    private static string? BodyText(Dictionary<string, string> headers, string body,
        List<string> attachments, int depth)
    {
        // A part without Content-Type is treated as plain text.
        string ct = headers.GetValueOrDefault("Content-Type") ?? "text/plain";
        string cd = headers.GetValueOrDefault("Content-Disposition") ?? "";
        string? fileName = Param(cd, "filename") ?? Param(ct, "name");
        // A named part becomes an attachment when its disposition says attachment or it is not
        // text, so an inline text part with a file name still reaches the body.
        if (fileName != null && (cd.StartsWith("attachment", System.StringComparison.OrdinalIgnoreCase)
            || !ct.StartsWith("text/", System.StringComparison.OrdinalIgnoreCase)))
        {
            attachments.Add(DecodeWords(fileName));
            return null;
        }
        // Nesting is limited to 8 levels; a deeper multipart part is not text, so it falls to the
        // null return below.
        if (ct.StartsWith("multipart/", System.StringComparison.OrdinalIgnoreCase) && depth < 8)
        {
            var boundary = Param(ct, "boundary");
            if (boundary != null)
            {
                string? plain = null, html = null;
                // Text before the first boundary is a preamble and is skipped; a part starting
                // with "--" is the closing delimiter.
                foreach (var part in body.Split("--" + boundary).Skip(1))
                {
                    if (part.StartsWith("--", System.StringComparison.Ordinal)) break;
                    var (ph, pb) = SplitHeaders(part.TrimStart('\r', '\n'));
                    string? t = BodyText(ph, pb, attachments, depth + 1);
                    string pct = ph.GetValueOrDefault("Content-Type") ?? "text/plain";
                    // Within one multipart the first plain and first HTML result are kept, and
                    // plain wins; a nested multipart's text counts as plain because its type is
                    // not text/html.
                    if (t != null)
                    {
                        if (pct.StartsWith("text/html", System.StringComparison.OrdinalIgnoreCase))
                            html ??= t;
                        else plain ??= t;
                    }
                }
                return plain ?? html;
            }
        }
        if (!ct.StartsWith("text/", System.StringComparison.OrdinalIgnoreCase)) return null;
        // For quoted-printable, soft line breaks are removed first because QuotedPrintable only
        // drops a lone '=' at the very end of its input. Invalid base64 gives an empty string.
        string text = (headers.GetValueOrDefault("Content-Transfer-Encoding") ?? "").Trim().ToLowerInvariant() switch
        {
            "base64" => TryBase64(body, Param(ct, "charset")),
            "quoted-printable" => QuotedPrintable(body.Replace("=\n", "", System.StringComparison.Ordinal), Param(ct, "charset")),
            _ => body,
        };
        return ct.StartsWith("text/html", System.StringComparison.OrdinalIgnoreCase)
            ? HtmlToText(text) : text;
    }

    private static (Dictionary<string, string> Headers, string Body) SplitHeaders(string raw)
    {
        var headers = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        string norm = raw.Replace("\r\n", "\n");
        // Headers end at the first blank line; without one the whole text is headers and the body
        // is empty.
        int sep = norm.IndexOf("\n\n", System.StringComparison.Ordinal);
        string head = sep < 0 ? norm : norm[..sep];
        string? last = null;
        foreach (var line in head.Split('\n'))
        {
            bool folded = line.Length > 0 && (line[0] is '\t' or ' ');
            // A continuation line is joined to the previous header with one space.
            if (folded && last != null) headers[last] += " " + line.Trim();
            else
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    last = line[..colon].Trim();
                    // A repeated header keeps its first value, and clearing last makes the
                    // repeat's continuation lines be dropped.
                    if (!headers.ContainsKey(last))
                        headers[last] = line[(colon + 1)..].Trim();
                    else last = null;
                }
            }
        }
        return (headers, sep < 0 ? "" : norm[(sep + 2)..]);
    }

    /// <summary>Parse tanggal dari berbagai format PIM.</summary>
    public static System.DateTimeOffset? ParseDate(string? s)
    {
        // Zulu forms are tried first and read as UTC; the plain forms keep their wall-clock time
        // with a zero offset, and anything else falls back to a general parse that assumes UTC
        // when no offset is given.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // vCard/iCal: yyyyMMdd'T'HHmmss'Z' atau tanpa Z
        string[] zuluFormats = ["yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmm'Z'"];
        string[] plainFormats = ["yyyyMMdd'T'HHmmss", "yyyyMMdd", "dd.MM.yyyy HH:mm:ss",
            "dd.MM.yyyy HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd"];
        if (System.DateTime.TryParseExact(s, zuluFormats, CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var du))
            return new System.DateTimeOffset(du, System.TimeSpan.Zero);
        if (System.DateTime.TryParseExact(s, plainFormats, CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dp))
            return new System.DateTimeOffset(System.DateTime.SpecifyKind(dp, System.DateTimeKind.Unspecified), System.TimeSpan.Zero);
        return System.DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }

    public static System.DateTimeOffset? ParseMailDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Comments in parentheses are removed, then a weekday with its comma when the comma sits
        // at index 3, and GMT or UT become +0000.
        s = MailComment().Replace(s, "").Trim();
        if (s.Length > 4 && s[3] == ',') s = s[4..].Trim();   // buang "Tue, "
        s = s.Replace(" GMT", " +0000").Replace(" UT", " +0000");
        string[] formats = ["d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm zzz", "d MMM yy HH:mm:ss zzz"];
        // The "zzz" format needs a colon in the offset, so a trailing +0700 becomes +07:00.
        string norm = MailZone().Replace(s, m => m.Groups[1].Value + ":" + m.Groups[2].Value);
        // The fallback parses the string before that offset rewrite.
        return System.DateTimeOffset.TryParseExact(norm, formats, CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var d)
            ? d : (System.DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out d) ? d : null);
    }

    /// <summary>Dekode encoded-word =?charset?B|Q?...?=.</summary>
    public static string DecodeWords(string s) =>
        EncodedWord().Replace(s, m =>
        {
            // Groups are charset, B or Q, and payload; B payloads are base64, while Q payloads use
            // '_' for space before QP decoding. A malformed payload leaves the word unchanged.
            string charset = m.Groups[1].Value, enc = m.Groups[2].Value, payload = m.Groups[3].Value;
            try
            {
                return enc.Equals("B", System.StringComparison.OrdinalIgnoreCase)
                    ? Charset(charset).GetString(System.Convert.FromBase64String(payload))
                    : QuotedPrintable(payload.Replace('_', ' '), charset);
            }
            catch (System.FormatException) { return m.Value; }
        }).Replace("?= =?", "");

    public static string QuotedPrintable(string s, string? charset)
    {
        // Each "=XX" with two hex digits becomes that byte, a lone '=' at the end is dropped, and
        // other characters are added as their UTF-8 bytes; the whole byte list is then decoded in
        // the given charset, e.g. "=C3=A9" in UTF-8 gives "é".
        var bytes = new List<byte>(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            // An '=' not followed by two hex digits is kept as a literal character.
            if (s[i] == '=' && i + 2 < s.Length && IsHex(s[i + 1]) && IsHex(s[i + 2]))
            { bytes.Add(System.Convert.ToByte(s.Substring(i + 1, 2), 16)); i += 2; continue; }
            if (s[i] == '=' && i == s.Length - 1) continue;    // soft break
            foreach (var b in Encoding.UTF8.GetBytes(s[i].ToString()))
                bytes.Add(b);
        }
        return Charset(charset).GetString(bytes.ToArray());
    }

    private static string? TryBase64(string body, string? charset)
    {
        try
        {
            // Whitespace is removed first because base64 bodies are wrapped across lines.
            var bytes = System.Convert.FromBase64String(WhiteSpace().Replace(body, ""));
            return Charset(charset).GetString(bytes);
        }
        catch (System.FormatException) { return ""; }
    }

    private static Encoding Charset(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return Encoding.UTF8;
        // A blank charset, or a name Encoding.GetEncoding rejects, falls back to UTF-8.
        try { return Encoding.GetEncoding(name.Trim('"')); }
        catch (System.ArgumentException) { return Encoding.UTF8; }
    }

    private static string? Param(string header, string name)
    {
        // Matches name=value anywhere in the header, case-insensitively, allowing the "name*="
        // form; group 2 is a quoted value without its quotes, group 3 an unquoted token.
        var m = Regex.Match(header, name + @"\*?=\s*(""([^""]*)""|([^;\s]+))",
            RegexOptions.IgnoreCase);
        return m.Success ? (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
    }

    private static string HtmlToText(string html)
    {
        // Style and script blocks are removed with their contents first, since stripping tags
        // alone would leave their code as text.
        string t = StyleBlocks().Replace(html, " ");
        t = Tags().Replace(t, " ");
        t = System.Net.WebUtility.HtmlDecode(t).Replace('\u00A0', ' ');
        return WhiteSpaceRun().Replace(t, " ").Trim();
    }

    private static string Unescape(string v) =>
        v.Replace("\\n", "\n", System.StringComparison.OrdinalIgnoreCase)
         .Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\");

    private static int ColonOutsideQuotes(string line)
    {
        bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            // Each quote toggles the quoted state, so a colon counts only outside a quote pair.
            if (line[i] == '"') q = !q;
            else if (line[i] == ':' && !q) return i;
        }
        return -1;
    }

    private static bool IsHex(char c) => System.Char.IsAsciiHexDigit(c);

    [GeneratedRegex(@"=\?([^?]+)\?([BbQq])\?([^?]*)\?=")] private static partial Regex EncodedWord();
    [GeneratedRegex(@"\([^)]*\)")] private static partial Regex MailComment();
    [GeneratedRegex(@"([+-]\d{2})(\d{2})$")] private static partial Regex MailZone();
    [GeneratedRegex(@"\s+")] private static partial Regex WhiteSpace();
    [GeneratedRegex(@"[ \t\r\n]+")] private static partial Regex WhiteSpaceRun();
    [GeneratedRegex(@"<[^>]+>")] private static partial Regex Tags();
    [GeneratedRegex(@"<(style|script)[^>]*>.*?</\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex StyleBlocks();
    /// <summary>
    /// Returns the first property of that name with a non-empty value, so empty duplicates do not
    /// hide a filled one.
    /// </summary>
    private static string? ContactValue(string n, List<PimProperty> l) => l.FirstOrDefault(x => x.Name == n && x.Value.Length > 0)?.Value;
    private static string? CalendarValue(string n, List<PimProperty> l) => l.FirstOrDefault(x => x.Name == n && x.Value.Length > 0)?.Value;
    /// <summary>
    /// Header values are returned with encoded words decoded.
    /// </summary>
    private static string? HeaderValue(string n, Dictionary<string, string> h) =>
        h.GetValueOrDefault(n) is { } v ? DecodeWords(v) : null;
}
