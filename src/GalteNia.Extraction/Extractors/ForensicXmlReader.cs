using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Reads a vendor's forensic XML export — TenorShare UltData's "SupportTool.xml", Cellebrite's
/// sibling format, or any vendor's record export — which carries one self-describing element per
/// artifact, and the artifact's type is a tag name or a <c>type</c>-like attribute drawn from a fixed
/// vocabulary.
///
/// The schema is undocumented even by the vendors that ship it, so the reader is schema-agnostic and
/// flat-scans.
///
/// An element whose name contains one of a fixed keyword stem marks a record wrapper
/// (e.g. <c>&lt;SmsMessage&gt;</c>, <c>&lt;CallLog_Record&gt;</c>, <c>&lt;Contacts&gt;</c>,
/// <c>&lt;CalendarEvents&gt;</c>). Generic tags (<c>&lt;Field&gt;</c>, <c>&lt;Value&gt;</c>, <c>&lt;Item&gt;</c>,
/// <c>&lt;Property&gt;</c>, <c>&lt;Fragment&gt;</c>, <c>&lt;Data&gt;</c>, <c>&lt;Entry&gt;</c>,
/// <c>&lt;Attribute&gt;</c>, <c>&lt;Param&gt;</c>…) carry the actual values as child elements; the
/// record's type comes from the MOST SPECIFIC ancestor whose element name carries a keyword stem, so
/// every value nested in that record is attributed to its real type.
/// </summary>
internal static partial class ForensicXmlReader
{
    /// <summary>Anything larger than this is refused rather than risk a parser disorder.</summary>
    private const long MaxBytes = 600L * 1024 * 1024;

    /// <summary>Ordered most-specific-first: the first keyword stem found in an element's name (or a
    /// related attribute) decides what that wrapper records. A stem that contains another stem
    /// precedes it (<c>calllog</c> before <c>call</c>, <c>instantmessage</c> before <c>message</c>), and
    /// a label's own kind precedes the generic <c>message</c> (<c>email</c>), so the right bucket wins
    /// when one vendor's label holds two words.</summary>
    private static readonly (string Stem, ArtifactType Type)[] Keywords =
    [
        ("contact", ArtifactType.Contact), ("addressbook", ArtifactType.Contact), ("phonebook", ArtifactType.Contact),
        ("calllog", ArtifactType.CallLog), ("call", ArtifactType.CallLog), ("voicemail", ArtifactType.CallLog),
        ("sms", ArtifactType.Message), ("mms", ArtifactType.Message), ("instantmessage", ArtifactType.Message),
        ("email", ArtifactType.Email), ("mail", ArtifactType.Email), ("message", ArtifactType.Message), ("text", ArtifactType.Message),
        ("chat", ArtifactType.Message), ("im", ArtifactType.Message),
        ("conversation", ArtifactType.Message),
        ("calendar", ArtifactType.CalendarEvent), ("appointment", ArtifactType.CalendarEvent),
        ("event", ArtifactType.CalendarEvent), ("meeting", ArtifactType.CalendarEvent), ("task", ArtifactType.CalendarEvent),
        ("note", ArtifactType.Note), ("memo", ArtifactType.Note),
        ("location", ArtifactType.Location), ("gps", ArtifactType.Location), ("geo", ArtifactType.Location), ("cell", ArtifactType.Location),
        ("web", ArtifactType.Url), ("url", ArtifactType.Url), ("bookmark", ArtifactType.Url), ("history", ArtifactType.Url), ("visited", ArtifactType.Url),
        ("device", ArtifactType.DeviceSystemInfo), ("account", ArtifactType.DeviceSystemInfo), ("network", ArtifactType.DeviceSystemInfo), ("wifi", ArtifactType.DeviceSystemInfo),
    ];

    /// <summary>Element names that are only generic scaffolding rather than a vendor property; a value
    /// held in one of them takes its field name from its <c>name</c>/<c>key</c>/<c>type</c> attribute.</summary>
    private static readonly HashSet<string> GenericTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "field", "value", "item", "data", "property", "prop", "fragment", "entry",
        "attribute", "attr", "param", "parameter", "cell", "col", "column", "node", "element",
        "tag", "kv", "pair",
    };

    public static async IAsyncEnumerable<RecoveredArtifact> RunAsync(
        ExtractionContext ctx, string vendor, [EnumeratorCancellation] CancellationToken ct = default)
    {
        string path = ctx.Session.Device.ImportedPath;
        long length = new FileInfo(path).Length;
        if (length > MaxBytes)
        {
            ctx.Warnings.Add($"This {vendor} XML export is very large ({length / (1024 * 1024):N0} MB). Export it in parts, or as a Cellebrite UFDR, and open that instead.");
            yield break;
        }

        XDocument? doc = null;
        try
        {
            await using FileStream s = File.OpenRead(path);
            using XmlReader r = XmlReader.Create(s, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, // an export is never expected to declare a DTD; prohibiting outright refuses external-entity-driven schema fetches for free
                XmlResolver = null,                     // no external entity or schema resolution at all
            });
            // Loading builds the whole tree in memory, which is why MaxBytes is checked before
            // anything is opened.
            doc = XDocument.Load(r, LoadOptions.None);
        }
        catch (XmlException e)
        {
            ctx.Warnings.Add($"{vendor} XML export '{Path.GetFileName(path)}' could not be read: {e.Message}");
        }
        // Both a failed parse and an empty document end the run here. A parse failure has already
        // left its warning, and no summary warning is added.
        if (doc?.Root is null) { yield break; }

        int emitted = 0;
        var perType = new Dictionary<ArtifactType, int>();
        foreach ((XElement element, ArtifactType type) in Records(doc.Root, inherited: null))
        {
            ct.ThrowIfCancellationRequested();
            // Records of types the request does not want are skipped before Build, so they are
            // neither counted nor included in the summary.
            if (!ctx.Request.Wants(type)) { continue; }
            RecoveredArtifact? rec = Build(type, element, vendor, path);
            if (rec is null) { continue; }
            emitted++;
            perType[type] = perType.GetValueOrDefault(type) + 1;
            yield return rec;
        }
        // Exactly one summary warning is added per successful parse, whether or not anything
        // matched.
        ctx.Warnings.Add(emitted == 0
            ? $"No records were recognised in this {vendor} XML export. If it holds data, send a copy so the reader can be matched to your {vendor} version — the schema is not published."
            : $"{vendor} XML export: {emitted:N0} record(s) read ({string.Join(", ", perType.OrderBy(k => k.Key).Select(k => $"{k.Value} {k.Key}"))}). Records are listed as {vendor} decoded them (fields read by their names and content) and were not re-verified.");
    }

    /// <summary>Walks the document, yielding every recognised record. <paramref name="inherited"/> is
    /// the type of the nearest enclosing keyword wrapper, so values carried in a generic
    /// <c>&lt;Field&gt;</c>/<c>&lt;Value&gt;</c> child are still attributed to the right record.</summary>
    private static IEnumerable<(XElement Element, ArtifactType Type)> Records(XElement e, ArtifactType? inherited)
    {
        // The element's own keyword beats the inherited one. So a Contacts list holding CallLog
        // children gives call-log records, and a generic child with no keyword keeps its wrapper's
        // type.
        ArtifactType? cat = CategoryOf(e) ?? inherited;
        List<XElement> kids = e.Elements().ToList();

        // A childless element never inherits a record of its own from its wrapper. Its type comes
        // from the inherited category, but it is only yielded when it carries a non-meta attribute
        // with a value.
        if (kids.Count == 0)
        {
            // A leaf is a record itself only when its own name or attributes say what it is — a bare
            // <CallType>0</CallType> label must not become a call-log entry of its own.
            if (cat is not null and not ArtifactType.Unknown && HasDataAttributes(e)) { yield return (e, cat.Value); }
            // An element with nothing to show is dropped here rather than becoming an empty
            // record.
            yield break;
        }

        // A wrapper of self-describing value fields is one record (a contact is its phones, emails,
        // name and URL together — splitting it would lose exactly what makes it searchable).
        int leafFields = kids.Count(IsLeafField);
        // Only a wrapper in which at least half the children are leaf values counts as one record.
        // With 3 children the bar is 1.5, so 2 leaves are needed. Otherwise the walk recurses and
        // each nested wrapper is judged on its own.
        if (cat is not null and not ArtifactType.Unknown && leafFields >= 1 && leafFields >= kids.Count / 2.0 && HasAnyValue(e))
        {
            yield return (e, cat.Value);
            yield break;
        }

        foreach (XElement child in kids)
        {
            // Cancellation is checked once per record in RunAsync.
            foreach ((XElement childRecord, ArtifactType childType) in Records(child, cat)) { yield return (childRecord, childType); }
        }
    }

    /// <summary>A child with no children of its own and a non-blank value — a data field, as opposed
    /// to a nested wrapper.</summary>
    private static bool IsLeafField(XElement e) => !e.HasElements && !string.IsNullOrWhiteSpace(e.Value);

    private static bool HasAnyValue(XElement e) =>
        e.Descendants().Any(d => !d.HasElements && !string.IsNullOrWhiteSpace(d.Value)) || HasDataAttributes(e);

    private static bool HasDataAttributes(XElement e) =>
        e.Attributes().Any(a => !IsMetaAttr(a.Name.LocalName) && !string.IsNullOrWhiteSpace(a.Value));

    /// <summary>
    /// These attribute names describe the record's kind rather than its content. Neither the data
    /// checks nor Fields count them as values.
    /// </summary>
    private static bool IsMetaAttr(string n) => n is "type" or "category" or "class" or "kind";

    /// <summary>The most specific record type this element names: its own name first, then its
    /// data-describing attributes. Null when no signal is present.</summary>
    private static ArtifactType? CategoryOf(XElement e)
    {
        foreach (string signal in Signals(e))
        {
            string lower = signal.ToLowerInvariant();
            foreach ((string stem, ArtifactType type) in Keywords)
            {
                // The first stem found in the Keywords order wins, and matching is by substring.
                // "Calllog" hits "calllog" before "call". A two-letter stem ("im") counts only as the
                // whole signal or its plural, so "Timestamp", "Image" or "SimCard" are not messages;
                // a longer stem such as "cell" still matches inside any name.
                if (stem.Length > 2 ? lower.Contains(stem, StringComparison.Ordinal) : lower == stem || lower == stem + "s") { return type; }
            }
        }
        return null;
    }

    /// <summary>The element's own name, then the attributes that usually name a record's kind
    /// (<c>type</c>, <c>kind</c>, <c>name</c>, <c>category</c>…). Deliberately NOT every attribute:
    /// a contact's numbers carry <c>type="phone"</c>, an email's carry <c>type="work"</c>, a URL's
    /// <c>type="bookmark"</c> — scanning every value would read those as the record's own type.</summary>
    private static IEnumerable<string> Signals(XElement e)
    {
        yield return e.Name.LocalName;
        foreach (XAttribute a in e.Attributes())
        {
            switch (a.Name.LocalName)
            {
                // Only these attributes feed the category. "name" and "model" are included, so a
                // record named after a keyword word is classified by that word too.
                case "type": case "kind": case "name": case "category": case "class": case "model": case "modeltype":
                    yield return a.Value; break;
            }
        }
    }

    /// <summary>One recognised record as an artifact, its fields read by their names and content.
    /// Null when the record holds no values.</summary>
    private static RecoveredArtifact? Build(ArtifactType type, XElement e, string vendor, string file)
    {
        List<(string Name, string Value)> f = Fields(e);
        if (f.Count == 0) { return null; }
        List<string> values = f.Select(x => x.Value).Where(v => v.Length > 0).ToList();
        List<string> phones = values.Where(ForensicText.IsPhone).Distinct().ToList();
        List<string> emails = values.Where(ForensicText.IsEmail).Distinct().ToList();
        string? when = Named(f, "time", "date", "when", "sent", "created", "start");
        // A field named like a time is tried first. If it is missing or does not parse, the first
        // value anywhere in the record that parses as a date is used instead, and that can be any
        // field.
        DateTimeOffset? stamp = (when is null ? null : ForensicText.ParseDate(when))
            ?? values.Select(ForensicText.ParseDate).FirstOrDefault(d => d.HasValue);

        var meta = new Dictionary<string, string> { ["App"] = vendor, ["In export"] = Path.GetFileName(file) };
        if (Named(f, "source", "app", "application", "account") is { } appSource) { meta["App source"] = appSource; }
        if (stamp is { } t)
        {
            meta[type switch { ArtifactType.CalendarEvent => "Start", ArtifactType.CallLog => "Time", _ => "Date" }] = Stamp(t);
        }
        // A record counts as deleted if a "delet…" field holds a yes-like value, or if its tag or
        // kind attributes mention deletion at all.
        if (f.Any(x => x.Name.Contains("delet", StringComparison.OrdinalIgnoreCase) && IsYes(x.Value))
            || Signals(e).Any(s => s.Contains("delet", StringComparison.OrdinalIgnoreCase)))
        {
            meta["Original deleted"] = $"Marked deleted in the {vendor} export";
        }

        string title;
        string? text = null;
        switch (type)
        {
            case ArtifactType.Contact:
            {
                // With no name-like field, the first value that is neither a phone number nor an
                // email is used as the name. That can be an ID or a date.
                string? name = Named(f, "name", "display") ?? values.FirstOrDefault(v => !ForensicText.IsPhone(v) && !ForensicText.IsEmail(v));
                if (name is not null) { meta["Name"] = name; }
                PutMany(meta, "Phone", phones);
                PutMany(meta, "Email", emails);
                title = name ?? phones.FirstOrDefault() ?? emails.FirstOrDefault() ?? "Contact";
                break;
            }
            case ArtifactType.CallLog:
            {
                string? number = Named(f, "number", "phone", "party", "from", "to") ?? phones.FirstOrDefault();
                string? direction = Named(f, "direction", "type", "status");
                if (number is not null) { meta["Number"] = number; }
                if (Named(f, "name", "contact") is { } name) { meta["Name"] = name; }
                if (Named(f, "duration") is { } duration) { meta["Duration"] = duration; }
                // IsCategoryWord keeps a direction field that only repeats the record kind out of
                // the metadata and the title.
                if (direction is not null && !IsCategoryWord(direction)) { meta["Direction"] = direction; }
                // If direction and both name and number are missing, the title falls back to plain
                // "Call" after Trim.
                title = $"Call {(direction is not null && !IsCategoryWord(direction) ? direction + " " : "")}{meta.GetValueOrDefault("Name") ?? number ?? ""}".Trim();
                text = Join(f);
                break;
            }
            case ArtifactType.Message:
            case ArtifactType.Email:
            {
                string? from = Named(f, "from", "sender", "number", "party") ?? phones.FirstOrDefault() ?? emails.FirstOrDefault();
                // When there is no body-like field, the longest value is taken as the text. The
                // empty string is the last resort, and TextContent later replaces it with the
                // joined fields.
                text = Named(f, "body", "text", "message", "content", "subject") ?? values.OrderByDescending(v => v.Length).FirstOrDefault() ?? "";
                if (from is not null) { meta[type == ArtifactType.Email ? "From" : "Number"] = from; }
                if (Named(f, "to", "recipient") is { } to) { meta["To"] = to; }
                string? direction = Named(f, "direction", "folder", "status");
                if (direction is not null && !IsCategoryWord(direction)) { meta["Direction"] = direction; }
                title = $"{from ?? "Message"}: {Snip(text)}";
                break;
            }
            case ArtifactType.CalendarEvent:
            {
                // The longest value stands in for a missing subject, the same guess used for
                // message bodies.
                string? subject = Named(f, "subject", "title", "summary") ?? values.OrderByDescending(v => v.Length).FirstOrDefault();
                if (subject is not null) { meta["Subject"] = subject; }
                if (Named(f, "location", "where") is { } place) { meta["Location"] = place; }
                title = subject ?? "Calendar entry";
                text = Join(f);
                break;
            }
            case ArtifactType.Location:
            case ArtifactType.Url:
            {
                string? label = Named(f, "url", "title", "name", "address") ?? values.FirstOrDefault();
                // An empty label falls back to the type name, so the title is never blank.
                title = label is { Length: > 0 } ? Snip(label) : type.ToString();
                text = Join(f);
                break;
            }
            default:
            {
                text = Join(f);
                string? first = values.FirstOrDefault();
                title = first is { Length: > 0 } ? Snip(first) : type.ToString();
                break;
            }
        }

        string? source = meta.GetValueOrDefault("App source");
        return new RecoveredArtifact
        {
            Type = type,
            Source = ArtifactSource.CommandLine,
            Method = RecoveryMethod.UserExport,
            Title = title,
            TextContent = text is { Length: > 0 } ? text : Join(f),
            SourceApp = source is not null ? $"{vendor} · {source}" : vendor,
            ContentTimestampUtc = stamp,
            Integrity = new IntegrityScore(IntegrityLevel.Unknown, 0, $"as decoded by {vendor}; read from the export's fields and not re-checked"),
            Metadata = meta,
        };
    }

    /// <summary>One record's flat field list: attributes plus every leaf value, in document order,
    /// with generic tag names (<c>&lt;Value&gt;</c>, <c>&lt;Field&gt;</c>, <c>&lt;Item&gt;</c>…)
    /// replaced by the name their attributes give.</summary>
    private static List<(string Name, string Value)> Fields(XElement e)
    {
        var f = new List<(string, string)>();
        foreach (XAttribute a in e.Attributes())
        {
            if (IsMetaAttr(a.Name.LocalName)) { continue; }
            string v = a.Value.Trim();
            if (v is { Length: > 0 }) { f.Add((a.Name.LocalName, v)); }
        }
        // Only leaves are read. Text sitting directly in an element that also has child elements
        // is skipped.
        foreach (XElement d in e.Descendants())
        {
            if (d.HasElements) { continue; }
            string v = d.Value.Trim();
            if (v.Length == 0) { continue; }
            // A generic tag takes its field name from name, then key, then type, checking both
            // cases of the first two. Without any of these it keeps its own tag name, so repeated
            // <Value> fields share that key.
            string key = IsGenericTag(d.Name.LocalName)
                ? (string?)d.Attribute("name") ?? (string?)d.Attribute("Name") ?? (string?)d.Attribute("key") ?? (string?)d.Attribute("Key") ?? (string?)d.Attribute("type") ?? d.Name.LocalName
                : d.Name.LocalName;
            f.Add((key, v));
        }
        return f;
    }

    /// <summary>
    /// Matching is by case-insensitive substring in field order, and the first field found wins
    /// even if later ones also match. With tokens "time","date", a field "UpdateDate" that comes
    /// before "SentTime" is the one chosen.
    /// </summary>
    private static string? Named(List<(string Name, string Value)> f, params string[] tokens) =>
        f.FirstOrDefault(x => tokens.Any(t => x.Name.Contains(t, StringComparison.OrdinalIgnoreCase))).Value is { Length: > 0 } v ? v : null;

    private static string? Join(List<(string Name, string Value)> f) =>
        string.Join("\n", f.Where(x => x.Value.Length > 0).Select(x => $"{x.Name}: {x.Value}"));

    private static bool IsGenericTag(string name) => GenericTags.Contains(name);

    /// <summary>
    /// Only these literal words count as true, after trimming and lowercasing. "Y" or "on" do not.
    /// </summary>
    private static bool IsYes(string s) =>
        s.Trim().ToLowerInvariant() is "1" or "true" or "yes" or "deleted";

    private static void PutMany(Dictionary<string, string> meta, string key, List<string> values)
    {
        // The first value takes the bare key and later ones are numbered from 2: Phone, Phone 2,
        // Phone 3.
        for (int i = 0; i < values.Count; i++) { meta[i == 0 ? key : $"{key} {i + 1}"] = values[i]; }
    }

    /// <summary>A 24-hour local timestamp with its UTC offset.</summary>
    private static string Stamp(DateTimeOffset t) => t.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    private static string Snip(string s)
    {
        string one = s.ReplaceLineEndings(" ").Trim();
        // Long text is cut to 57 characters plus an ellipsis, keeping the result at 58 characters.
        // Line breaks are flattened first so a title stays on one line.
        return one.Length <= 60 ? one : one[..57] + "…";
    }
}
