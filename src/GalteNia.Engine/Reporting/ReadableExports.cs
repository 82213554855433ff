/*
 * Turns recovered artifacts into files a person can open directly in an output directory. Contacts
 * become one vCard 3.0 file, calendar events become one iCalendar file, and messages and call logs
 * become one HTML transcript per app and conversation inside a Conversations subfolder. WriteAsync
 * sorts the rows into these groups and writes a file only for a group that is not empty. VCard and
 * ICalendar build their text through Line and Escape, and Transcript passes every inserted value
 * through Q.
 */
using System.Globalization;
using System.Text;
using GalteNia.Core;
using GalteNia.Core.Recovery;
namespace GalteNia.Engine.Reporting;
internal static class ReadableExports
{
    /// <summary>
    /// Passing false leaves out the byte-order mark, so each exported file starts directly with its
    /// first text line.
    /// </summary>
    private static readonly UTF8Encoding Utf8=new(false);
    internal const string ConversationsFolder="Conversations";
    public static async Task WriteAsync(string outputDirectory,IReadOnlyList<(RecoveredArtifact,string)> rows,CancellationToken ct)
    {
        var contacts=rows.Where(r=>r.Item1.Type==ArtifactType.Contact).Select(r=>r.Item1).ToList();
        if(contacts.Count>0) await File.WriteAllTextAsync(Path.Combine(outputDirectory,"Contacts.vcf"),VCard(contacts),Utf8,ct).ConfigureAwait(false);
        var events=rows.Where(r=>r.Item1.Type==ArtifactType.CalendarEvent).Select(r=>r.Item1).ToList();
        if(events.Count>0) await File.WriteAllTextAsync(Path.Combine(outputDirectory,"Calendar.ics"),ICalendar(events),Utf8,ct).ConfigureAwait(false);
        var messages=rows.Where(r=>ResultCategories.Of(r.Item1) is ArtifactType.Message or ArtifactType.CallLog).ToList();
        if(messages.Count==0) return;
        // The set of used names ignores letter case, so two conversations whose names differ only
        // in case get numbered names instead of one overwriting the other on a case-insensitive
        // file system.
        var folder=Path.Combine(outputDirectory,ConversationsFolder);Directory.CreateDirectory(folder);var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Groups are keyed by app, falling back to "Messages", and by conversation. They are
        // sorted by app and then by conversation, so the same input always gives the same
        // numbering of duplicate names.
        foreach(var g in messages.GroupBy(m=>(m.Item1.SourceApp??"Messages",Conversation(m.Item1))).OrderBy(g=>g.Key.Item1,StringComparer.CurrentCulture).ThenBy(g=>g.Key.Item2,StringComparer.CurrentCulture))
        {
            ct.ThrowIfCancellationRequested();
            // A name that is already taken gets a counter. If "Chat - Ann.html" is used, the next
            // group gets "Chat - Ann (2).html", then "(3)". The 80-character limit in Safe applies
            // before the suffix.
            var name=Safe($"{g.Key.Item1} - {g.Key.Item2}");var file=name+".html";for(var n=2;!used.Add(file);n++)file=$"{name} ({n}).html";
            await File.WriteAllTextAsync(Path.Combine(folder,file),Transcript(g.Key.Item1,g.Key.Item2,[.. g]),Utf8,ct).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Tries Conversation, then From, then To, and skips empty values, so a message with only a To
    /// value is grouped under its recipient.
    /// </summary>
    private static string Conversation(RecoveredArtifact a)=>a.Metadata.GetValueOrDefault("Conversation")is {Length:>0} c?c:a.Metadata.GetValueOrDefault("From")is {Length:>0} f?f:a.Metadata.GetValueOrDefault("To")is {Length:>0} t?t:"Unknown conversation";
    /// <summary>
    /// Uses the Name value and falls back to Title. N is written with escape off because the name
    /// is escaped here and the bare semicolons must stay as component separators.
    /// </summary>
    internal static string VCard(IEnumerable<RecoveredArtifact> contacts){var sb=new StringBuilder();foreach(var c in contacts){string M(string v)=>c.Metadata.GetValueOrDefault(v)??"";var name=M("Name")is {Length:>0}n?n:c.Title;sb.Append("BEGIN:VCARD\r\nVERSION:3.0\r\n");Line(sb,"FN",name);Line(sb,"N",";"+Escape(name)+";;;",false);
            // A trailing label in brackets becomes a TEL type. For example "555 0100 (Mobile)"
            // gives TYPE=CELL with value "555 0100". An unknown label is still removed but gives
            // no type, and p>0 keeps a number made of the label alone.
            foreach(var ph in Split(M("Phone"))){var type="";var real=ph;var p=ph.LastIndexOf(" (",StringComparison.Ordinal);if(p>0&&ph.EndsWith(')')){var label=ph[(p+2)..^1].Trim().ToUpperInvariant();type=label switch{"MOBILE"=>"CELL","HOME"=>"HOME","WORK"=>"WORK","MAIN"=>"PREF",_=>""};real=ph[..p];}
                Line(sb,type.Length>0?$"TEL;TYPE={type}":"TEL",real);}
            // Values from both the Email and E-mail keys are merged, and each semicolon-separated
            // part becomes its own EMAIL line.
            foreach(var e in Split(M("Email")).Concat(Split(M("E-mail")))) Line(sb,"EMAIL;TYPE=INTERNET",e);
            // The whole address goes into the street component, the third of ADR's seven
            // components, and the other components stay empty.
            foreach(var a in Split(M("Address"))) Line(sb,"ADR",";;"+Escape(a)+";;;;",false);
            if(M("Organization").Length>0)Line(sb,"ORG",M("Organization"));if(M("Job title").Length>0)Line(sb,"TITLE",M("Job title"));
            if(M("Birthday").Length>0)Line(sb,"BDAY",M("Birthday"));
            // Joins the note and the deletion notice with a newline. Escape later writes that
            // newline as a literal \n.
            var note=string.Join("\n",new[]{M("Note"),c.WasDeleted?"Recovered by GalteNia Pro: this contact had been deleted.":""}.Where(x=>x.Length>0));
            if(note.Length>0)Line(sb,"NOTE",note);
            sb.Append("END:VCARD\r\n");}return sb.ToString();}
    /// <summary>
    /// Splits a semicolon-separated value into trimmed parts and drops empty ones, so an empty
    /// value gives no lines.
    /// </summary>
    private static IEnumerable<string> Split(string s)=>s.Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Where(x=>x.Length>0);
    internal static string ICalendar(IEnumerable<RecoveredArtifact> events)
    {
        var sb=new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//DravoVia//GalteNia Pro//EN\r\nCALSCALE:GREGORIAN\r\n");
        // One DTSTAMP, the export time, is shared by every event in the file.
        var stamp=DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'",CultureInfo.InvariantCulture);
        foreach(var e in events)
        {
            string M(string m)=>e.Metadata.GetValueOrDefault(m)??"";
            // Every event must have ContentTimestampUtc, because reading .Value on a missing one
            // throws InvalidOperationException.
            var s=e.ContentTimestampUtc!.Value.ToUniversalTime();
            var all=M("All day")=="Yes";
            sb.Append("BEGIN:VEVENT\r\n");
            Line(sb,"UID",e.Id.ToString("N")+"@galtenia");
            sb.Append("DTSTAMP:").Append(stamp).Append("\r\n");
            // An all-day event gets a date-only DTSTART taken from the UTC date and no DTEND.
            if(all)sb.Append("DTSTART;VALUE=DATE:").Append(s.ToString("yyyyMMdd",CultureInfo.InvariantCulture)).Append("\r\n");
            else
            {
                sb.Append("DTSTART:").Append(s.ToString("yyyyMMdd'T'HHmmss'Z'",CultureInfo.InvariantCulture)).Append("\r\n");
                // DTEND is written only when End parses and falls after the start. An end that is
                // missing, unreadable or not later leaves the event with its start only.
                if(ParseUtc(M("End"))is {} end&&end>s)sb.Append("DTEND:").Append(end.ToString("yyyyMMdd'T'HHmmss'Z'",CultureInfo.InvariantCulture)).Append("\r\n");
            }
            Line(sb,"SUMMARY",e.Title);
            if(M("Location").Length>0)Line(sb,"LOCATION",M("Location"));
            // The recurrence rule is written as it is stored, with line endings removed, and
            // without escaping or folding.
            if(M("Repeats").Length>0)sb.Append("RRULE:").Append(M("Repeats").ReplaceLineEndings("")).Append("\r\n");
            var desc=string.Join("\n",new[]{e.TextContent??"",M("Calendar").Length>0?"Calendar: "+M("Calendar"):"",e.WasDeleted?"Recovered by GalteNia Pro: this event had been deleted.":""}.Where(x=>x.Length>0));
            if(desc.Length>0)Line(sb,"DESCRIPTION",desc);
            sb.Append("END:VEVENT\r\n");
        }
        return sb.Append("END:VCALENDAR\r\n").ToString();
    }
    /// <summary>
    /// Removes a " UTC" suffix and reads text that has no offset as UTC. Empty or unreadable text
    /// gives null.
    /// </summary>
    private static DateTimeOffset? ParseUtc(string s){s=s.Replace(" UTC","",StringComparison.Ordinal).Trim();return s.Length>0&&DateTimeOffset.TryParse(s,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out var d)?d:null;}
    private static void Line(StringBuilder sb,string name,string value,bool escape=true)
    {
        var s=name+":"+(escape?Escape(value):value);
        // Folds the line into pieces of 74 characters, and each continuation piece starts with a
        // space. A 100-character line becomes 74 characters, then a space and the other 26. A
        // piece is shortened by one character so that a surrogate pair is not split, and i is
        // pulled back so the next piece starts right after it.
        for(var i=0;i<s.Length;i+=74){var len=Math.Min(74,s.Length-i);if(len<s.Length-i&&char.IsHighSurrogate(s[i+len-1]))len--;if(i>0)sb.Append(' ');sb.Append(s,i,len).Append("\r\n");if(len<74)i-=74-len;}
    }
    /// <summary>
    /// Backslashes are doubled first so that the backslashes added for semicolons and commas are
    /// not doubled again. Any line ending becomes a literal \n.
    /// </summary>
    internal static string Escape(string s)=>s.Replace("\\","\\\\",StringComparison.Ordinal).Replace(";","\\;",StringComparison.Ordinal).Replace(",","\\,",StringComparison.Ordinal).ReplaceLineEndings("\\n");
    private static string Transcript(string app,string conversation,List<(RecoveredArtifact A,string Path)> rows)
    {
        var sb=new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">")
          .Append("<title>").Append(Q(conversation)).Append(" · ").Append(Q(app)).Append("</title><style>")
          .Append("body{font-family:'Segoe UI','Nirmala UI',system-ui,sans-serif;background:#f3f4f6;margin:0;color:#111827}")
          .Append("header{background:#0f766e;color:#fff;padding:16px 20px}header h1{font-size:18px;margin:0}header p{margin:4px 0 0;font-size:13px;opacity:.85}")
          .Append("main{max-width:760px;margin:0 auto;padding:16px}.m{display:flex;margin:6px 0}.m.out{justify-content:flex-end}")
          .Append(".b{max-width:75%;padding:8px 12px;border-radius:12px;background:#fff;box-shadow:0 1px 2px rgba(0,0,0,.08);white-space:pre-wrap;overflow-wrap:anywhere}")
          .Append(".out .b{background:#ccfbf1}.del .b{border:1px dashed #dc2626}.meta{font-size:11px;color:#6b7280;margin-top:4px}")
          .Append(".tag{color:#dc2626;font-weight:600}a{color:#0f766e}")
          .Append("</style></head><body><header><h1>").Append(Q(conversation)).Append("</h1><p>").Append(Q(app)).Append(" · ").Append(rows.Count.ToString("N0",CultureInfo.InvariantCulture)).Append(rows.Count==1?" message":" messages").Append(" · saved by GalteNia Pro. Times are this PC's local time.</p></header><main>");
        // Messages without a timestamp are sorted to the end.
        foreach(var (a,saved)in rows.OrderBy(r=>r.A.ContentTimestampUtc??DateTimeOffset.MaxValue))
        {
            var dir=a.Metadata.GetValueOrDefault("Direction")??"";
            // The listed Direction values and anything starting with "Sent" count as outgoing, and
            // only outgoing bubbles are aligned to the right.
            bool outgoing=dir is "Sent" or "Outgoing" or "Sending" or "Queued" or "Draft" or "Failed to send"||dir.StartsWith("Sent",StringComparison.OrdinalIgnoreCase)||dir.Equals("outgoing",StringComparison.OrdinalIgnoreCase);
            // An outgoing message names its recipient. An incoming one uses Sender and falls back
            // to From.
            var who=outgoing?a.Metadata.GetValueOrDefault("To"):a.Metadata.GetValueOrDefault("Sender")??a.Metadata.GetValueOrDefault("From");
            sb.Append("<div class=\"m").Append(outgoing?" out":"").Append(a.WasDeleted?" del":"").Append("\"><div class=\"b\">");
            sb.Append(Q(a.TextContent is {Length:>0}?a.TextContent:a.Title));
            // Backslashes become slashes and each path segment is percent-escaped, so spaces or #
            // in a saved path do not break the link. The result is then HTML-encoded for the
            // attribute.
            if(saved.Length>0)sb.Append("<br><a href=\"../").Append(Q(string.Join('/',saved.Replace('\\','/').Split('/').Select(Uri.EscapeDataString))))     // "../" escapes Conversations/
              .Append("\">📎 ").Append(Q(Path.GetFileName(saved))).Append("</a>");
            else if(a.Metadata.GetValueOrDefault("Attachments") is {Length:>0} att)sb.Append("<br>📎 ").Append(Q(att));
            sb.Append("<div class=\"meta\">");
            if(a.WasDeleted)sb.Append("<span class=\"tag\">Deleted</span> · ");
            // Shows the sender only for incoming messages whose sender differs from the
            // conversation name, which already appears in the heading.
            if(!outgoing&&who is {Length:>0}&&who!=conversation)sb.Append(Q(who)).Append(" · ");
            sb.Append(Q(dir.Length>0?dir:""));
            // Times are converted to the local time zone of the machine running the export.
            if(a.ContentTimestampUtc is {} ts)sb.Append(dir.Length>0?" · ":"").Append(Q(ts.ToLocalTime().ToString("yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture)));
            sb.Append("</div></div></div>");
        }
        return sb.Append("</main></body></html>").ToString();
    }
    /// <summary>
    /// Null is encoded as an empty string.
    /// </summary>
    internal static string Q(string s)=>System.Net.WebUtility.HtmlEncode(s??"");
    /// <summary>
    /// Replaces characters that are invalid in file names with '_', trims the result and removes
    /// trailing dots. An empty result becomes "_", and longer names are cut to 80 characters.
    /// </summary>
    private static string Safe(string s){var r=new string(s.Select(c=>Array.IndexOf(Path.GetInvalidFileNameChars(),c)>=0?'_':c).ToArray()).Trim().TrimEnd('.');return r.Length==0?"_":r.Length>80?r[..80]:r;}
}
