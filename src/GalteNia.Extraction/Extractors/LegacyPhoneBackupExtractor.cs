/*
 * Turns a feature-phone backup into contacts, messages and calendar entries: the imported path is
 * taken as one file or searched for backup files, each file is read whole and opened as a zip when
 * it starts with the zip signature, and every payload is scanned for vMessage, vCard and vCalendar
 * text blocks. One set of already-seen block texts is shared by all files and block kinds, so
 * repeated text is reported once. The public record builders turn parsed items into artifacts, and
 * all of them end in one helper that sets the integrity label and trims empty metadata.
 */
using System.Runtime.CompilerServices;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Extraction.Parsers;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// A feature phone's backup: either a zip container or a raw file holding vMessage, vCard and
/// vCalendar blocks, which are read into messages, contacts and calendar entries.
/// </summary>
public sealed class LegacyPhoneBackupExtractor : IArtifactExtractor
{
    public string Name => "Feature-phone backup";

    public IReadOnlyCollection<ArtifactType> Produces { get; } =
        [ArtifactType.Contact, ArtifactType.Message, ArtifactType.CalendarEvent];

    public bool CanHandle(ExtractionContext ctx) => ctx.Session.Device.ImportedKind == ImportedSourceKind.LegacyPhoneBackup;

    /// <summary>Whether a member of the archive carries media rather than vNote data.</summary>
    public static bool HoldsMedia(string path)
    {
        // The extension is lowercased first, so upper- and mixed-case names match the three listed
        // extensions.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".nbu" or ".nfb" or ".nfc";
    }

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The imported path may be a directory or a single file; the check below handles both.
        var root = ctx.Session.Device.ImportedPath!;

        // For a directory, every file at any depth whose lowercase extension is in the detector's
        // legacy set is read; otherwise the path itself is the only archive.
        var archives = Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(f => ImportedSourceDetector.LegacyExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToList()
            : [root];

        // The counters serve only the closing warning.
        int contacts = 0, messages = 0, events = 0;

        // A backup of a phone often holds the same store twice, so each block of text is
        // read only once.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var file in archives)
        {
            ct.ThrowIfCancellationRequested();
            ctx.Progress?.Report(new ScanProgress
            {
                DeviceId = ctx.Request.DeviceId, Stage = "Reading the phone backup",
                CurrentItem = Path.GetFileName(file), Fraction = -1,
            });

            // Each file's payloads are fully read into memory before any of its blocks are parsed.
            foreach (var (member, raw) in await PayloadsAsync(file, ctx, ct).ConfigureAwait(false))
            {
                // Listed once because the message blocks are used twice: parsed as messages, and
                // searched for embedded vCards when contacts are wanted.
                var blocks = PimParsers.FindBlocks(raw, "VMSG").ToList();

                if (ctx.Request.Wants(ArtifactType.Message))
                    foreach (var vmsg in blocks)
                    {
                        // The text is marked as seen before parsing, so a block that fails to
                        // parse is not tried again under another member.
                        if (!seen.Add(vmsg)) continue;
                        if (PimParsers.Message(vmsg) is not { } message) continue;
                        messages++;
                        yield return MessageRecord(message, member);
                    }

                if (ctx.Request.Wants(ArtifactType.Contact))
                {
                    // vCards folded into a message belong to that message, so they are not
                    // recorded as contacts of their own.
                    var planted = new HashSet<string>(
                        blocks.SelectMany(VCardsIn), StringComparer.Ordinal);

                    foreach (var vcard in PimParsers.FindBlocks(raw, "VCARD"))
                    {
                        // The embedded check runs first, so an embedded vCard is never added to
                        // the seen set and cannot block an identical standalone card.
                        if (planted.Contains(vcard) || !seen.Add(vcard)) continue;
                        if (PimParsers.Contact(vcard) is not { } contact) continue;
                        contacts++;
                        yield return ContactRecord(contact, "Phone contacts",
                            ArtifactSource.CommandLine, member);
                    }
                }

                if (ctx.Request.Wants(ArtifactType.CalendarEvent))
                    foreach (var vcal in PimParsers.FindBlocks(raw, "VCALENDAR"))
                    {
                        if (!seen.Add(vcal)) continue;
                        // One vCalendar block can give several items, and each one is counted and
                        // yielded.
                        foreach (var item in PimParsers.CalendarItems(vcal))
                        {
                            events++;
                            yield return CalendarRecord(item, "Phone calendar", null,
                                ArtifactSource.CommandLine, member);
                        }
                    }
            }
        }

        // The counts cover only the requested types, so asking for contacts alone from a backup
        // holding only messages still gives this warning.
        if (contacts + messages + events == 0)
            ctx.Warnings.Add($"No contacts, messages or calendar entries were found in " +
                $"'{Path.GetFileName(root)}'. Backups made with a password, or only of photos and " +
                "settings, hold none.");
    }

    /// <summary>Every piece of raw bytes worth parsing inside a container (or the file itself, raw).</summary>
    private static async Task<List<(string Member, byte[] Raw)>> PayloadsAsync(
        string file, ExtractionContext ctx, CancellationToken ct)
    {
        var found = new List<(string Member, byte[] Raw)>();
        try
        {
            var bytes = await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false);
            // The two bytes are the zip signature; anything else, including a file of four bytes
            // or fewer, is kept whole as one raw payload.
            if (bytes.Length > 4 && bytes[0] == 0x50 && bytes[1] == 0x4B)
            {
                using var zip = ExportSource.Open(file);
                foreach (var member in zip.Files())
                {
                    // Members of 64 MB or more are skipped.
                    if (member.Size >= 64L * 1024 * 1024) continue;
                    // Member names take the form "backup file name/relative path", which is what
                    // records later show as the backup location.
                    found.Add((Path.GetFileName(file) + "/" + member.RelativePath,
                        await zip.ReadAllAsync(member, ct).ConfigureAwait(false)));
                }
            }
            else found.Add((Path.GetFileName(file), bytes));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            ctx.Warnings.Add($"'{Path.GetFileName(file)}' could not be read ({e.Message}).");
        }
        return found;
    }

    /// <summary>The vCards folded into a vNote message.</summary>
    private static IEnumerable<string> VCardsIn(string message)
    {
        int start = 0;
        while ((start = message.IndexOf("BEGIN:VCARD", start, StringComparison.Ordinal)) >= 0)
        {
            // The end marker is searched from the begin marker, so the slice below runs from BEGIN
            // through the whole END:VCARD text.
            int end = message.IndexOf("END:VCARD", start, StringComparison.Ordinal);
            if (end < 0) yield break;
            yield return message[start..(end + "END:VCARD".Length)];
            // Moving one past the end marker's start keeps the next search from finding the same
            // card again.
            start = end + 1;
        }
    }

    /// <summary>
    /// The title is the name, and the text joins name, phones and e-mails with " · "; blank
    /// metadata fields are removed later in Record.
    /// </summary>
    public static RecoveredArtifact ContactRecord(VCardContact c, string app,
        ArtifactSource source, string file) => Record(ArtifactType.Contact, app,
        c.Name, string.Join(" · ", new[] { c.Name }.Concat(c.Phones).Concat(c.Emails)),
        null, new()
        {
            ["Name"] = c.Name, ["Phone"] = string.Join("; ", c.Phones),
            ["E-mail"] = string.Join("; ", c.Emails), ["Organization"] = c.Organization ?? "",
            ["Birthday"] = c.Birthday ?? "", ["Address"] = c.Address ?? "", ["Note"] = c.Note ?? "",
        }, source, file);

    public static RecoveredArtifact MessageRecord(VMessage m, string file)
    {
        // Known folder names decide the direction; otherwise a message with only a sender is
        // Received, one with only a recipient is Sent, and anything else is left blank.
        string direction = m.Box switch
        {
            "INBOX" => "Received",
            "SENDBOX" or "SENTBOX" or "SENT" or "OUTBOX" => "Sent",
            "DRAFT" or "DRAFTS" => "Draft",
            _ => m.From is not null && m.To is null ? "Received"
                : m.To is not null && m.From is null ? "Sent" : "",
        };
        // Sent messages are grouped by recipient, all others by sender, falling back to recipient.
        string? conversation = direction == "Sent" ? m.To : m.From ?? m.To;
        var meta = new Dictionary<string, string>
        {
            ["From"] = m.From ?? "", ["To"] = m.To ?? "", ["Direction"] = direction,
            ["Folder"] = m.Box, ["Status"] = m.Status ?? "", ["Conversation"] = conversation ?? "",
        };

        // Bodies over 60 characters become 57 characters plus an ellipsis, so a 100-character body
        // gives a 58-character subject; line breaks become spaces.
        string subject = m.Body.Length > 60 ? m.Body[..57].ReplaceLineEndings(" ") + "…"
            : m.Body.ReplaceLineEndings(" ");
        return Record(ArtifactType.Message, "SMS", $"{conversation ?? "SMS"} · {subject}",
            m.Body, m.When, meta, ArtifactSource.CommandLine, file);
    }

    public static RecoveredArtifact CalendarRecord(CalendarItem e, string app, string? calendar,
        ArtifactSource source, string file)
    {
        // All-day items show only the date, others date and minutes, both in the invariant
        // culture; a missing time gives an empty string.
        string When(DateTimeOffset? t) => t is null ? "" :
            e.AllDay ? t.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                     : t.Value.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        var meta = new Dictionary<string, string>
        {
            ["Title"] = e.Summary, ["Kind"] = e.Kind, ["Start"] = When(e.Start),
            ["End"] = When(e.End), ["All day"] = e.AllDay ? "Yes" : "No",
            ["Location"] = e.Location ?? "", ["Calendar"] = calendar ?? "",
        };
        // Blank parts are dropped, so an item with only a summary has just that line as its text.
        string text = string.Join("\n", new[] { e.Summary, When(e.Start), e.Location, e.Description }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        return Record(ArtifactType.CalendarEvent, app, e.Summary, text, e.Start, meta, source, file);
    }

    /// <summary>One e-mail message as a recovered artifact.</summary>
    public static RecoveredArtifact MailRecord(MailMessage m, string app,
        ArtifactSource source, string file)
    {
        var meta = new Dictionary<string, string>
        {
            ["From"] = m.From ?? "", ["To"] = m.To ?? "", ["Subject"] = m.Subject ?? "",
            ["Labels"] = m.Labels ?? "",
            ["Attachments"] = m.Attachments.Count == 0 ? ""
                : string.Join("; ", m.Attachments) + " (names only; open the export to get the files)",
            ["Conversation"] = m.From ?? "",
        };
        // Any label containing "Trash", in any case, marks the message as in the trash.
        if (m.Labels?.Contains("Trash", StringComparison.OrdinalIgnoreCase) == true) meta["In trash"] = "Yes";

        // Trim removes the blank tail left when the body is empty.
        var text = $"From: {m.From}\nTo: {m.To}\nSubject: {m.Subject}\n\n{m.Body}".Trim();
        return Record(ArtifactType.Email, app,
            string.IsNullOrWhiteSpace(m.Subject) ? "(no subject)" : m.Subject, text, m.Date, meta,
            source, file);
    }

    /// <summary>
    /// App and the backup path are added after empty values are filtered out, so both are always
    /// present; the integrity note depends only on whether the source is a vendor backup.
    /// </summary>
    private static RecoveredArtifact Record(ArtifactType type, string app, string title,
        string text, DateTimeOffset? when, Dictionary<string, string> meta,
        ArtifactSource source, string file) => new()
    {
        Type = type, Source = source, Method = RecoveryMethod.UserExport,
        Title = title, TextContent = text, SourceApp = app, ContentTimestampUtc = when,
        Integrity = IntegrityScore.Verified(source == ArtifactSource.VendorBackup
            ? "read from the owner's export" : "read from the phone backup"),
        Metadata = new Dictionary<string, string>(meta.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)))
            { ["App"] = app, ["In backup"] = file },
    };
}
