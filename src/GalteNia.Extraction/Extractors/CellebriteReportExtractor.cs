using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Extraction.Parsers;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Reads a .ufdr (Cellebrite Universal Forensic Extraction Data) report.
///
/// A UFDR is just a zip: report.xml holds what Cellebrite decoded out of the phone's databases
/// (SMS, chats, contacts, calls, locations, web history...), and the files.* folders hold the
/// original files it extracted, with their device path, hashes and any deleted state spelled
/// out beside them in report.xml. Decoded records come out as artifacts marked as coming from
/// the Cellebrite decode, and each media file with an entry in the report comes out as a file
/// artifact pointing at its copy inside the report.
/// </summary>
public sealed class CellebriteReportExtractor : IArtifactExtractor
{
    /// <summary>Fields whose value names when something happened, earliest known wins.</summary>
    private static readonly string[] TimeFields =
    [
        "TimeStamp", "StartTime", "StartDate", "Date", "DateSent", "DateRead", "LastVisited",
        "Creation", "CreationTime", "TimeCreated", "LastActivity", "EndTime",
    ];

    public string Name => "Cellebrite report (.ufdr)";

    public IReadOnlyCollection<ArtifactType> Produces { get; } =
        Enum.GetValues<ArtifactType>().Where(t => t != ArtifactType.UnknownBinary).ToArray();

    public bool CanHandle(ExtractionContext ctx) =>
        ctx.Session.Device.ImportedKind == ImportedSourceKind.CellebriteReport;

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // ImportedPath is only expected to be set when ImportedKind is CellebriteReport, which
        // CanHandle checks before this runs.
        using var src = ExportSource.Open(ctx.Session.Device.ImportedPath!);
        var files = src.Files().ToList();
        var byPath = new Dictionary<string, ExportFile>(StringComparer.OrdinalIgnoreCase);
        // Keys use forward slashes and ignore case so "Local Path" values written with backslashes
        // still match; on a duplicate path the first file wins.
        foreach (var file in files) byPath.TryAdd(file.RelativePath.Replace('\\', '/'), file);

        if (!byPath.TryGetValue("report.xml", out var report))
        {
            ctx.Warnings.Add("This Cellebrite report has no report.xml: nothing could be read from it.");
            yield break;
        }

        // File id in report.xml → the extracted file, for records that refer to it.
        var byId = new Dictionary<string, ExportFile>(StringComparer.OrdinalIgnoreCase);
        var produced = new List<RecoveredArtifact>();
        var unresolved = 0;

        // ---- the extracted files themselves: real artifacts with real bytes ---------------
        await foreach (var el in ElementsAsync(src, report, "file", "taggedFiles", ct).ConfigureAwait(false))
        {
            // Local Path is the file's path inside the report. Entries without one, or naming a
            // file not in the archive, only add to the unresolved count.
            var localPath = Item(el, "Local Path")?.Replace('\\', '/');
            if (localPath is null || !byPath.TryGetValue(localPath, out var file))
            {
                unresolved++;
                continue;
            }

            // The id is recorded before the type filter, so a message can still resolve an
            // attachment to a file that is not listed as an artifact itself.
            var id = (string?)el.Attribute("id");
            if (id is not null) byId[id] = file;

            var type = FileTypes.Classify(file.Name);
            // Only photos, videos, audio and documents become file artifacts; other files are kept
            // for attachment lookup only.
            if (type is not (ArtifactType.Photo or ArtifactType.Video or ArtifactType.Audio or ArtifactType.Document)
                || !ctx.Request.Wants(type)) continue;

            var devicePath = (string?)el.Attribute("path");
            var meta = new Dictionary<string, string> { ["In report"] = file.RelativePath };
            var sha256 = Item(el, "SHA256");
            // Hashes are kept only when the length fits the hex form: 64 characters for SHA-256,
            // 32 for MD5. Anything else is dropped instead of being stored as a broken value.
            if (sha256 is { Length: 64 }) meta["SHA-256 (Cellebrite)"] = sha256;
            var md5 = Item(el, "MD5");
            if (md5 is { Length: 32 }) meta["MD5 (Cellebrite)"] = md5;
            if (IsDeleted((string?)el.Attribute("deleted"))) meta["Original deleted"] = "Marked deleted by Cellebrite";

            produced.Add(new RecoveredArtifact
            {
                Type = type,
                Source = ArtifactSource.CommandLine,
                Method = RecoveryMethod.UserExport,
                Title = devicePath is { Length: > 0 } ? Path.GetFileName(devicePath.Replace('\\', '/')) : file.Name,
                OriginalPath = devicePath ?? file.RelativePath,
                SizeBytes = file.Size,
                ContentTimestampUtc = Time(el.Descendants()
                    .FirstOrDefault(t => t.Name.LocalName == "timestamp" && (string?)t.Attribute("name") == "ModifyTime")?.Value),
                Integrity = new IntegrityScore(IntegrityLevel.Good, 0,
                    "file included in the Cellebrite report; copied and checked when saved"),
                Locator = file.Locator with { FileName = devicePath is { Length: > 0 } ? Path.GetFileName(devicePath.Replace('\\', '/')) : file.Name },
                Metadata = meta,
            });
        }

        // Files are held back until the whole files section is read, so byId is complete before
        // any record tries to resolve an attachment by id.
        foreach (var artifact in produced)
            yield return artifact;

        if (unresolved > 0)
            ctx.Warnings.Add($"{unresolved:N0} file entr{(unresolved == 1 ? "y" : "ies")} of report.xml point to no file inside the report (Cellebrite includes only the files chosen when the report was made).");

        // ---- the decoded records ----------------------------------------------------------
        // One per <model>: calls, messages, contacts, places, web visits, ... The decode
        // confidence attribute is kept as-is, nothing is invented around it.
        var done = 0;
        var deleted = 0;
        var secrets = 0;
        // The second pass streams report.xml again from the start. Records need byId, so they
        // cannot be read during the first pass.
        await foreach (var model in ElementsAsync(src, report, "model", "modelType", ct).ConfigureAwait(false))
        {
            var kind = (string?)model.Attribute("type") ?? "";
            // Secret-bearing record kinds are skipped before they are decoded, so their values
            // never reach an artifact; only their count is reported.
            if (kind is "Password" or "Cookie" or "Token")
            {
                secrets++;
                continue;
            }
            foreach (var artifact in Records(model, kind, byId))
            {
                // Counts cover only the records the request wants, so the summary matches what was
                // listed.
                if (!ctx.Request.Wants(artifact.Type)) continue;
                done++;
                if (artifact.WasDeleted) deleted++;
                yield return artifact;
            }
        }

        ctx.Warnings.Add(
            $"Cellebrite report: {done:N0} decoded records listed ({deleted:N0} marked deleted by Cellebrite), {produced.Count:N0} files. " +
            "Records are shown as Cellebrite decoded them and were not re-checked against the phone's databases.");
        if (secrets > 0)
            ctx.Warnings.Add($"{secrets:N0} password / cookie / token records in the report were not listed.");
    }

    // ---- decoded records -------------------------------------------------------------------

    /// <summary>One record as its own artifact. Messages get their own shape (chat / sender /
    /// attachments) because that is what is worth reading; everything else is a titled note
    /// whose fields are all preserved.</summary>
    private static IEnumerable<RecoveredArtifact> Records(
        XElement model, string kind, IReadOnlyDictionary<string, ExportFile> files)
    {
        // A chat is expanded into one artifact per line, and the chat record itself is never
        // listed. A chat with no Messages yields nothing.
        if (kind == "Chat")
        {
            // A chat holds its lines as Messages; each line comes out as its own message.
            var list = Fields(model);
            // The chat label falls back in order: Name, Id, up to four participants, then the
            // literal "Chat".
            var chat = Get(list, "Name") ?? Get(list, "Id") ?? Participants(model) ?? "Chat";
            var app = Get(list, "Source");
            foreach (var message in Children(model, "Messages"))
                yield return Message(message, ArtifactType.Message, app, chat, IsDeleted(model), files);
            yield break;
        }
        var type = TypeOf(kind);
        if (type is ArtifactType.Message)
        {
            yield return Message(model, type, null, null, false, files);
            yield break;
        }
        var fields = Fields(model);
        var text = Text(fields);
        // A record with no non-empty fields other than Source produces nothing.
        if (text.Length == 0) yield break;
        // Records with no name of their own fall back to a piece of their text; calls are
        // labelled by their direction and parties.
        var name = Get(fields, "Name") ?? Get(fields, "Title") ?? Get(fields, "Subject") ?? Get(fields, "Url")
            ?? Get(fields, "Value") ?? Get(fields, "Identifier") ?? Snip(text);
        // For example, Direction "Outgoing" and Parties "Bob" give "Outgoing Bob". With neither
        // present the name is "Call".
        if (type == ArtifactType.CallLog)
            name = ((Get(fields, "Direction") ?? Get(fields, "Type") ?? "Call") + " " + (Get(fields, "Parties") ?? Get(fields, "From") ?? Get(fields, "To") ?? "")).Trim();
        yield return Record(model, type, kind, name, text, fields);
    }

    /// <summary>A chat line: who said what, in which chat, where it was stored.</summary>
    private static RecoveredArtifact Message(
        XElement model, ArtifactType type, string? app, string? chat, bool chatDeleted, IReadOnlyDictionary<string, ExportFile> files)
    {
        var fieldList = Fields(model);
        var body = Get(fieldList, "Body") ?? Get(fieldList, "Subject") ?? "";
        var from = Get(fieldList, "From");
        var attachmentModels = Children(model, "Attachments").Concat(Children(model, "Attachment")).ToList();
        var attachments = attachmentModels
            .Select(a => Get(Fields(a), "Filename") ?? Get(Fields(a), "Title")).Where(n => n is not null).ToList();
        // A message with no body but with attachments is titled by its attachment names, so the
        // title is not empty.
        if (body.Length == 0 && attachments.Count > 0) body = "Attachment: " + string.Join(", ", attachments);
        var meta = new Dictionary<string, string>();
        if (chat is not null) meta["Conversation"] = chat;
        if (from is not null) meta["From"] = from;
        var to = Get(fieldList, "To");
        if (to is not null) meta["To"] = to;
        var status = Get(fieldList, "Status");
        if (status is not null) meta["Status"] = status;
        var folder = Get(fieldList, "Folder");
        if (folder is not null) meta["Direction"] = folder;
        if (attachments.Count > 0) meta["Attachment"] = string.Join(", ", attachments);
        var name = chat is not null ? $"{chat}: {Snip(body)}" : $"{from ?? Get(fieldList, "To") ?? "Message"}: {Snip(body)}";
        var artifact = Record(model, type, (string?)model.Attribute("type") ?? "Message", name, body.Length > 0 ? body : Text(fieldList),
            fieldList, app ?? Get(fieldList, "Source"), meta, chatDeleted);
        // An attachment points at its extracted file by <targetid>, the message itself by its
        // <jumptargets>; for a message with attachments, the first id that names a file in the
        // report is the attachment.
        var match = attachmentModels.SelectMany(a => a.Descendants().Where(d => d.Name.LocalName == "targetid"))
            .Select(t => t.Value.Trim())
            .Concat(model.Elements().Where(e => e.Name.LocalName == "jumptargets").SelectMany(j => j.Elements())
                .Select(t => t.Value.Trim()))
            .FirstOrDefault(files.ContainsKey);
        // The match always comes from files, so the indexer here cannot miss.
        return match is null || attachmentModels.Count == 0 ? artifact : artifact with { AttachmentLocator = files[match].Locator };
    }

    private static RecoveredArtifact Record(XElement model, ArtifactType type, string kind, string title, string text,
        List<(string Name, string Value)> f, string? app = null, Dictionary<string, string>? meta = null, bool parentDeleted = false)
    {
        // The caller's dictionary is written into directly, so keys set here overwrite any the
        // caller set under the same names.
        meta ??= new Dictionary<string, string>();
        meta["Record type"] = kind;
        var source = Get(f, "Source");
        if (source is not null) meta["App"] = source;
        var confidence = (string?)model.Attribute("decoding_confidence");
        if (confidence is { Length: > 0 }) meta["Cellebrite confidence"] = confidence;
        // Deleted when the record itself, or the chat it sits in, is marked deleted.
        if (IsDeleted(model) || parentDeleted) meta["Original deleted"] = "Marked deleted by Cellebrite";
        // Fields that mean something to the user are also kept as metadata.
        foreach (var key in (string[])["Latitude", "Longitude", "Url", "Duration", "Direction", "Account"])
        {
            var value = Get(f, key);
            if (value is not null) meta[key] = value;
        }
        return new RecoveredArtifact
        {
            Type = type,
            Source = ArtifactSource.CommandLine,
            Method = RecoveryMethod.UserExport,
            Title = title,
            TextContent = text,
            SourceApp = app ?? Get(f, "Source"),
            ContentTimestampUtc = TimeOf(f),
            Integrity = new IntegrityScore(IntegrityLevel.Good, 0,
                "as decoded by Cellebrite; not re-checked against the phone's database"),
            Metadata = meta,
        };
    }

    /// <summary>The model type sets the artifact kind so the lists can group meaningfully.</summary>
    private static ArtifactType TypeOf(string kind) => kind switch
    {
        "Contact" => ArtifactType.Contact,
        "Call" or "VoiceMail" => ArtifactType.CallLog,
        "SMS" or "MMS" => ArtifactType.Message,
        "InstantMessage" => ArtifactType.Message,
        "Email" => ArtifactType.Email,
        "Meeting" or "CalendarEntry" => ArtifactType.CalendarEvent,
        "Journey" or "CellTower" or "FixedLocation" or "Location" => ArtifactType.Location,
        "VisitedPage" or "WebBookmark" or "SearchedItem" => ArtifactType.Url,
        "Note" => ArtifactType.Note,
        "PoweringEvent" or "UserAccount" or "DeviceEvent" or "Notification" or "WirelessNetwork"
            or "DeviceInfoEntry" or "DeviceConnectivity" or "InstalledApplication" or "ApplicationUsage" => ArtifactType.ApplicationData,
        _ => ArtifactType.Note,
    };

    /// <summary>field → its values, in order. Values are the trimmed text inside.
    /// multiField children are <c>&lt;value&gt;</c>s; modelField / multiModelField children
    /// are decoded <c>&lt;model&gt;</c>s, summarised by what their own fields say.</summary>
    private static List<(string Name, string Value)> Fields(XElement model)
    {
        var output = new List<(string, string)>();
        foreach (var element in model.Elements())
        {
            var name = (string?)element.Attribute("name");
            if (name is null) continue;
            if (element.Name.LocalName is "field" or "multiField")
            {
                // Empty values are dropped before joining, and a field whose values are all empty
                // is left out completely, so Get never returns an empty string.
                string text = string.Join(", ", element.Elements().Where(v => v.Name.LocalName == "value")
                    .Select(v => v.Value.Trim()).Where(v => v.Length > 0));
                if (text.Length > 0) output.Add((name, text));
            }
            else if (element.Name.LocalName is "modelField" or "multiModelField")
            {
                string text = string.Join("; ", element.Elements().Where(m => m.Name.LocalName == "model")
                    .Select(Summary).Where(v => v.Length > 0));
                if (text.Length > 0) output.Add((name, text));
            }
        }
        return output;
    }

    /// <summary>What a nested related record says, in its own terms.</summary>
    private static string Summary(XElement model)
    {
        var f = Fields(model);
        var name = Get(f, "Name");
        var identifier = Get(f, "Identifier") ?? Get(f, "Value");
        var category = Get(f, "Category");
        // For example, Name "Ann" with Identifier "+15551234" gives "Ann <+15551234>". When the
        // two are equal, only the name is returned.
        if (name is not null && identifier is not null && name != identifier) return $"{name} <{identifier}>";
        if (category is not null && identifier is not null) return $"{category}: {identifier}";
        // The last fallback joins at most three field values and may be empty, which callers
        // filter out.
        return name ?? identifier ?? string.Join(", ", f.Take(3).Select(x => x.Value));
    }

    private static string? Participants(XElement chat)
    {
        var names = Children(chat, "Participants").Select(Summary).Where(s => s.Length > 0).Take(4).ToList();
        return names.Count == 0 ? null : string.Join(", ", names);
    }

    /// <summary>Child models of one named modelField, in order.</summary>
    private static IEnumerable<XElement> Children(XElement model, string field) =>
        model.Elements().Where(e => e.Name.LocalName is "multiModelField" or "modelField"
            && (string?)e.Attribute("name") == field)
            .SelectMany(e => e.Elements().Where(m => m.Name.LocalName == "model"));

    /// <summary>Every field of a record, as the record's own preview text.</summary>
    private static string Text(List<(string Name, string Value)> f) =>
        string.Join("\n", f.Where(x => x.Name != "Source").Select(x => $"{x.Name}: {x.Value}"));

    private static string? Get(List<(string Name, string Value)> f, string name) =>
        f.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).Value is { Length: > 0 } v ? v : null;

    /// <summary>The first of the record's own start/when fields that parses; null when none do.</summary>
    private static DateTimeOffset? TimeOf(List<(string Name, string Value)> f)
    {
        // The order of TimeFields sets priority: the first field that parses wins, whether or not
        // it is the earliest time.
        foreach (var field in TimeFields)
            if (Time(Get(f, field)) is { } value) return value;
        return null;
    }

    /// <summary>"2023-04-12 09:31:07Z" style values → UTC; null for anything not a date.</summary>
    private static DateTimeOffset? Time(string? s)
    {
        // Values without an offset are read as UTC. Years outside 1991–2099 are rejected, which
        // drops zero or epoch placeholder dates.
        if (s is { Length: > 0 } && DateTimeOffset.TryParse(s.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var t) && t.Year is > 1990 and < 2100) return t;
        return null;
    }

    private static bool IsDeleted(XElement model) => IsDeleted((string?)model.Attribute("deleted_state"));

    /// <summary>Cellebrite writes deleted state as "Deleted" / "Intact" / "Unknown" / "Other".</summary>
    private static bool IsDeleted(string? state) => string.Equals(state, "Deleted", StringComparison.OrdinalIgnoreCase);

    private static string? Item(XElement file, string name) =>
        file.Descendants().FirstOrDefault(i => i.Name.LocalName == "item" && (string?)i.Attribute("name") == name)
            ?.Value.Trim() is { Length: > 0 } v ? v : null;

    private static string Snip(string s)
    {
        var flat = s.ReplaceLineEndings(" ").Trim();
        // Output is at most 58 characters: 57 kept plus the ellipsis. Line breaks become spaces
        // first so titles stay on one line.
        return flat.Length <= 60 ? flat : flat[..57] + "…";
    }

    /// <summary>Every element called <paramref name="name"/> under a <paramref name="parent"/>,
    /// streamed; the report.xml files are the large ones and are never built in memory.</summary>
    private static async IAsyncEnumerable<XElement> ElementsAsync(
        ExportSource src, ExportFile report, string name, string parent, [EnumeratorCancellation] CancellationToken ct)
    {
        await using var stream = src.OpenRead(report);
        // DTDs are prohibited and there is no resolver, so the report cannot expand entities or
        // fetch external resources while it is parsed.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            Async = true,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreWhitespace = true,
            IgnoreComments = true,
        });
        // Depth of the open parent element, or -1 while outside one. Only direct children of the
        // first parent met are yielded; a nested element with the same parent name is not treated
        // as a new parent while one is open.
        var inside = -1;
        var more = await reader.ReadAsync().ConfigureAwait(false);
        while (more)
        {
            // Cancellation is checked once per node, so a long section can be stopped partway
            // through.
            ct.ThrowIfCancellationRequested();
            if (reader.NodeType != XmlNodeType.Element)
            {
                // The depth check matters because an element of the parent's name nested deeper
                // can close without ending the section being read.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == inside && reader.LocalName == parent)
                {
                    inside = -1;
                }
            }
            else if (reader.LocalName == parent && inside < 0)
            {
                inside = reader.Depth;
            }
            else if (inside >= 0 && reader.Depth == inside + 1 && reader.LocalName == name)
            {
                // Reading the element moves the reader past it, onto the next node.
                if (await XNode.ReadFromAsync(reader, ct).ConfigureAwait(false) is XElement element)
                {
                    yield return element;
                }
                // XNode.ReadFromAsync already left the reader on the next node, so calling
                // ReadAsync here would skip that node, which may be the next sibling to yield or
                // the parent's end tag.
                more = !reader.EOF;
                continue;
            }
            more = await reader.ReadAsync().ConfigureAwait(false);
        }
    }
}
