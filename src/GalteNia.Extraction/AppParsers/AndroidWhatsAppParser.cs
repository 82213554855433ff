/*
 * Reads an Android WhatsApp message store in SQLite and yields one WhatsAppRecord per listed
 * message and per call, each paired with a key string built from chat, direction and message or
 * call id. Parse works out which table layout is present, streams rows from Modern or Legacy into
 * one shared Row shape, and skips status, system and empty rows. It builds a body and metadata for
 * each remaining row and resolves attachments through a callback from the caller. Call rows come
 * next, from call_log. Contact names come from wa.db through Names, with User as the phone-number
 * fallback. Because Parse is an iterator, nothing runs until it is enumerated, and the summary
 * notes are added only once enumeration reaches the end.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using GalteNia.Core;
using GalteNia.Core.Recovery;
using static GalteNia.Extraction.AppParsers.IosAppParsers;

namespace GalteNia.Extraction.AppParsers;

/// <summary>
/// WhatsApp for Android: messages and calls from msgstore.db, with contact names taken from
/// wa.db when it is available.
///
/// Two layouts are read: the long-standing one (messages with key_remote_jid, media_wa_type,
/// latitude/longitude columns) and the current one (message/jid/chat with message_media and
/// message_location side tables). Optional columns are read only if they exist.
/// </summary>
public static class AndroidWhatsAppParser
{
    /// <summary>
    /// Messages whose chat is this JID are counted as status updates and never listed, whatever
    /// their type.
    /// </summary>
    private const string StatusBroadcast = "status@broadcast";

    /// <summary>
    /// WhatsApp's message_type codes. System rows (key changed, group created, missed call, …)
    /// are left out of the listing and only counted.
    /// </summary>
    public static string Kind(long type) => type switch
    {
        0 => "Text",
        1 => "Photo",
        2 => "Voice message",
        3 => "Video",
        4 => "Contact card",
        5 => "Location",
        7 => "System",
        9 => "Document",
        13 => "GIF",
        15 => "Deleted by sender",
        16 => "Live location",
        20 => "Sticker",
        42 => "View once photo",
        43 => "View once video",
        _ => "Other",
    };

    /// <summary>
    /// The attachment callback maps the path WhatsApp recorded to a locator; a null callback leaves
    /// every attachment unresolved. The notes collection receives one summary line per non-zero
    /// counter.
    /// </summary>
    public static IEnumerable<WhatsAppRecord> Parse(string msgstore, string app, string originalPath, string? waDb,
        Func<string, ContentLocator?>? attachment, ICollection<string> notes)
    {
        // Names are loaded once, before msgstore is opened, and every later Who lookup shares
        // them.
        var names = Names(waDb);
        string? Who(string? jid) => jid is null ? null : names.GetValueOrDefault(jid) ?? User(jid);

        using var cn = Open(msgstore);
        // The current layout is recognised by message.chat_row_id, the older one by
        // messages.key_remote_jid. Since this is an iterator, the exception surfaces on the first
        // MoveNext, not when Parse is called.
        var modern = Columns(cn, "message").Contains("chat_row_id");
        if (!modern && !Columns(cn, "messages").Contains("key_remote_jid"))
            throw new InvalidOperationException("WhatsApp: database layout not recognised (no message table).");

        int system = 0, status = 0, deleted = 0, attachments = 0, unattached = 0;
        foreach (var r in modern ? Modern(cn) : Legacy(cn))
        {
            // The status check comes before Kind, so status posts never reach the system counter.
            if (r.ChatJid == StatusBroadcast) { status++; continue; }
            var kind = Kind(r.Type);
            // A null ChatJid comes from a legacy "-1" JID or an unmatched join; such rows are
            // treated as system entries.
            if (kind == "System" || r.ChatJid is null) { system++; continue; }
            // A text row with no text has nothing to show, so it is counted as a system entry.
            if (kind == "Text" && string.IsNullOrEmpty(r.Text)) { system++; continue; }

            var group = r.ChatJid.EndsWith("@g.us", StringComparison.Ordinal);
            // The title falls back from group subject to contact name to the raw JID.
            var conversation = r.Subject ?? Who(r.ChatJid) ?? r.ChatJid;
            // In a one-to-one chat, an incoming message's sender is the other party, so the
            // conversation name is reused.
            var who = r.FromMe ? "Me" : group ? Who(r.SenderJid) ?? r.SenderJid ?? "Group member" : conversation;

            string body;
            switch (kind)
            {
                case "Text":
                    body = r.Text!;
                    break;
                case "Deleted by sender":
                    body = "This message was deleted by its sender (WhatsApp keeps only this mark, not the text).";
                    break;
                case "Location" or "Live location":
                    // Coordinates use the invariant culture with up to five decimals, so 51.50000
                    // prints as "51.5"; the place name is appended only when present.
                    body = $"{kind} {r.Latitude.ToString("0.#####", CultureInfo.InvariantCulture)}, {r.Longitude.ToString("0.#####", CultureInfo.InvariantCulture)}"
                           + (string.IsNullOrEmpty(r.Place) ? "" : $" — {r.Place}");
                    break;
                default:
                    // For example, a Photo with media name "a.jpg" and caption "hi" gives "Photo:
                    // a.jpg — hi".
                    body = $"{kind}{(string.IsNullOrEmpty(r.MediaName) ? "" : $": {r.MediaName}")}{(string.IsNullOrEmpty(r.Text) ? "" : $" — {r.Text}")}";
                    break;
            }

            if (kind == "Deleted by sender") deleted++;

            var metadata = new Dictionary<string, string>
            {
                ["App"] = app,
                ["Conversation"] = conversation,
                ["Kind"] = kind,
                ["Direction"] = r.FromMe ? "Sent" : "Received",
                ["From"] = who,
                ["Chat ID"] = r.ChatJid,
            };
            if (group) metadata["Group"] = "Yes";
            // For example, 75 seconds formats as "1:15"; a zero or negative duration adds no
            // entry.
            if (r.Duration > 0) metadata["Duration"] = TimeSpan.FromSeconds(r.Duration).ToString(@"m\:ss", CultureInfo.InvariantCulture);

            ContentLocator? locator = null;
            if (!string.IsNullOrEmpty(r.FilePath))
            {
                // Backslashes are turned into slashes first, so paths recorded with either
                // separator yield just the file name.
                metadata["Attachment"] = Path.GetFileName(r.FilePath.Replace('\\', '/'));
                metadata["Attachment on the phone"] = r.FilePath;     // the path WhatsApp recorded
                // A null callback or a null result both count as unattached.
                locator = attachment?.Invoke(r.FilePath);
                if (locator is null)
                {
                    unattached++;
                    metadata["Attachment status"] = "Not found with this scan (not downloaded, deleted, or kept outside the storage that was read)";
                }
                else attachments++;
            }

            // Only type 15 rows, the deletion marks, get a partial score, since their content is
            // gone.
            var artifact = new RecoveredArtifact
            {
                Type = ArtifactType.Message, Source = ArtifactSource.AppDatabase, Method = RecoveryMethod.RelationalParse,
                Title = $"{conversation}: {Snip(body)}",
                TextContent = body,
                SourceApp = app,
                OriginalPath = originalPath,
                ContentTimestampUtc = Millis(r.Timestamp),
                Integrity = r.Type != 15 ? IntegrityScore.Verified("message record") : IntegrityScore.Partial(0.3, "only WhatsApp's deletion mark is left"),
                AttachmentLocator = locator,
                Metadata = metadata,
            };
            // The key has the form "m|chat|0 or 1|key_id". When key_id is null, the timestamp
            // stands in for it.
            yield return new WhatsAppRecord(artifact, $"m|{r.ChatJid}|{(r.FromMe ? 1 : 0)}|{r.KeyId ?? r.Timestamp.ToString(CultureInfo.InvariantCulture)}");
        }

        // Calls — `call_log` in the same database, when it has one.
        var callCols = Columns(cn, "call_log");
        // Calls are read only when both call_log and jid report columns, because the peer is found
        // through jid.
        if (callCols is { Count: > 0 } && Columns(cn, "jid").Count > 0)
        {
            foreach (var c in Rows(cn, $"""
                SELECT c.timestamp, c.from_me, {C(callCols, "c.video_call")}, {C(callCols, "c.duration")}, {C(callCols, "c.call_id")}, {Jid("j")}, {C(callCols, "c.call_result")}
                FROM call_log c LEFT JOIN jid j ON j._id = c.jid_row_id
                """))
            {
                var peerJid = Str(c[5]);
                var peer = Who(peerJid) ?? peerJid ?? "Unknown";
                // The indexes follow the SELECT order: timestamp, from_me, video_call, duration,
                // call_id, peer JID, call_result.
                bool fromMe = Long(c[1]) == 1, video = Long(c[2]) == 1;
                // Negative durations are clamped to zero, so they read as not connected.
                long secs = Math.Max(0, Long(c[3]));
                // Outgoing calls are labelled "Outgoing" whatever their length; only incoming
                // calls of zero seconds are marked not connected.
                var direction = fromMe ? "Outgoing" : secs == 0 ? "Incoming, not connected" : "Incoming";
                var span = TimeSpan.FromSeconds(secs);
                var metadata = new Dictionary<string, string> { ["App"] = app, ["Direction"] = direction, ["Call type"] = video ? "Video" : "Voice", ["With"] = peer, ["Duration"] = span.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) };
                // The raw result code is stored as is, without interpretation.
                if (c[6] is not null) metadata["Call result code"] = Long(c[6]).ToString(CultureInfo.InvariantCulture);
                var artifact = new RecoveredArtifact
                {
                    Type = ArtifactType.CallLog, Source = ArtifactSource.AppDatabase, Method = RecoveryMethod.RelationalParse,
                    Title = $"{app} {(video ? "video" : "voice")} call · {peer}",
                    TextContent = $"{direction} {(video ? "video" : "voice")} call with {peer}" + (secs > 0 ? $", {span:h\\:mm\\:ss}" : ""),
                    SourceApp = app,
                    OriginalPath = originalPath,
                    ContentTimestampUtc = Millis(Long(c[0])),
                    Integrity = IntegrityScore.Verified("call record"),
                    Metadata = metadata,
                };
                // Call keys use call_id, falling back to the timestamp, plus the peer JID.
                yield return new WhatsAppRecord(artifact, $"c|{Str(c[4]) ?? Long(c[0]).ToString(CultureInfo.InvariantCulture)}|{peerJid}");
            }
        }

        // These notes are added only after both loops finish, so a consumer that stops early gets
        // none of them.
        if (system > 0) notes.Add($"{app}: {system:N0} system or event entries (no text or attachment) are not listed.");
        if (status > 0) notes.Add($"{app}: {status:N0} status updates are not listed as chat messages.");
        if (deleted > 0) notes.Add($"{app}: {deleted:N0} messages were deleted by their sender before the backup; only WhatsApp's mark is left for them.");
        // The linked count is reported only when at least one attachment was missing.
        if (unattached > 0) notes.Add($"{app}: {attachments:N0} attachments linked to their files on the phone; {unattached:N0} were not found with this scan.");
    }

    // -- the two known message-store layouts --------------------------------------------

    private sealed record Row(string? KeyId, bool FromMe, long Timestamp, long Type, string? Text,
        string? ChatJid, string? Subject, string? SenderJid, string? FilePath, string? MediaName, double Duration,
        double Latitude, double Longitude, string? Place);

    /// <summary>
    /// Side tables are joined only when they have message_row_id. Otherwise NULL placeholders keep
    /// positions 8 to 14 fixed, so the Row mapping below never shifts.
    /// </summary>
    private static IEnumerable<Row> Modern(SqliteConnection cn)
    {
        var m = Columns(cn, "message");
        var med = Columns(cn, "message_media");
        var loc = Columns(cn, "message_location");
        var chat = Columns(cn, "chat");
        bool hasMedia = med.Contains("message_row_id"), hasLoc = loc.Contains("message_row_id");
        foreach (var r in Rows(cn, $"""
            SELECT m.key_id, m.from_me, m.timestamp, {C(m, "m.message_type")}, {C(m, "m.text_data")}, {Jid("cj")}, {C(chat, "c.subject")}, {Jid("sj")},
                   {(hasMedia ? C(med, "mm.file_path") : "NULL")}, {(hasMedia ? C(med, "mm.media_name") : "NULL")}, {(hasMedia ? C(med, "mm.media_caption") : "NULL")},
                   {(hasMedia ? C(med, "mm.media_duration") : "NULL")},
                   {(hasLoc ? C(loc, "ml.latitude") : "NULL")}, {(hasLoc ? C(loc, "ml.longitude") : "NULL")}, {(hasLoc ? C(loc, "ml.place_name") : "NULL")}
            FROM message m
            LEFT JOIN chat c ON c._id = m.chat_row_id
            LEFT JOIN jid cj ON cj._id = c.jid_row_id
            LEFT JOIN jid sj ON sj._id = m.sender_jid_row_id
            {(hasMedia ? "LEFT JOIN message_media mm ON mm.message_row_id = m._id" : "")}
            {(hasLoc ? "LEFT JOIN message_location ml ON ml.message_row_id = m._id" : "")}
            """))
            yield return new Row(Str(r[0]), Long(r[1]) == 1, Long(r[2]), Long(r[3]), Str(r[4]) ?? Str(r[10]),
                Str(r[5]), Str(r[6]), Str(r[7]), Str(r[8]), Str(r[9]), Dbl(r[11]), Dbl(r[12]), Dbl(r[13]), Str(r[14]));
    }

    /// <summary>The original layout, where the JIDs are plain strings ("-1" means broadcast).</summary>
    private static IEnumerable<Row> Legacy(SqliteConnection cn)
    {
        // Group subjects come from chat_list, keyed by the raw JID string, and are read only when
        // that table has a subject column.
        var cols = Columns(cn, "messages");
        var subjects = new Dictionary<string, string>(StringComparer.Ordinal);
        var chatList = Columns(cn, "chat_list");
        if (chatList.Contains("subject"))
            foreach (var c in Rows(cn, "SELECT key_remote_jid, subject FROM chat_list WHERE subject IS NOT NULL AND subject <> ''"))
                if (Str(c[0]) is { } j) subjects[j] = Str(c[1])!;
        foreach (var r in Rows(cn, $"""
            SELECT key_id, key_from_me, timestamp, {C(cols, "media_wa_type")}, {C(cols, "data")}, key_remote_jid, {C(cols, "remote_resource")},
                   {C(cols, "media_name")}, {C(cols, "media_caption")}, {C(cols, "media_duration")}, {C(cols, "latitude")}, {C(cols, "longitude")}
            FROM messages
            """))
        {
            // "-1" becomes null, so these rows are later counted as system entries. The legacy
            // layout supplies no file path or place name, and when data is empty the text falls
            // back to media_caption.
            var jid = Str(r[5]); if (jid == "-1") jid = null;
            yield return new Row(Str(r[0]), Long(r[1]) == 1, Long(r[2]), Long(r[3]), Str(r[4]) ?? Str(r[8]),
                jid, jid is null ? null : subjects.GetValueOrDefault(jid), Str(r[6]), null, Str(r[7]), Dbl(r[9]), Dbl(r[10]), Dbl(r[11]), null);
        }
    }

    // -- JIDs and contact names ----------------------------------------------------------

    private static string Jid(string alias) => $"COALESCE({alias}.raw_string, {alias}.user || '@' || {alias}.server)";

    /// <summary>raw JID → contact name, from wa.db's wa_contacts.</summary>
    private static Dictionary<string, string> Names(string? waDb)
    {
        // A missing or absent wa.db yields an empty map, and every name then comes from User or
        // the raw JID.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (waDb is null || !File.Exists(waDb)) return names;
        using var cn = Open(waDb);
        var cols = Columns(cn, "wa_contacts");
        if (!cols.Contains("jid")) return names;
        foreach (var r in Rows(cn, $"SELECT jid, {C(cols, "display_name")}, {C(cols, "wa_name")} FROM wa_contacts"))
            if (Str(r[0]) is { } jid && (Str(r[1]) ?? Str(r[2])) is { } name) names[jid] = name;
        return names;
    }

    /// <summary>+phone from an «N@s.whatsapp.net» individual JID that has no stored name.</summary>
    private static string? User(string? jid) =>
        jid is not null && jid.EndsWith("@s.whatsapp.net", StringComparison.Ordinal)
            ? "+" + jid[..jid.IndexOf('@')] : null;

    /// <summary>
    /// Non-positive values and results outside the years 2009 to 2099 return null. For example, a
    /// seconds value such as 1600000000 read as milliseconds lands in 1970 and is dropped.
    /// </summary>
    private static DateTimeOffset? Millis(long ms)
    {
        if (ms <= 0) return null;
        var t = DateTimeOffset.FromUnixTimeMilliseconds(ms);
        return t.Year is > 2008 and < 2100 ? t : null;
    }
}
