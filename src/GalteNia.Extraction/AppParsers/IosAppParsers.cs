/*
 * Turns the SQLite databases of an iPhone backup into RecoveredArtifact records, one per message,
 * contact, call, note, event, reminder, photo location or bookmark. Parse picks a reader by exact
 * logical path, and any other path goes to ParseMore, which uses MoreKind to choose a third-party
 * app reader or returns an empty sequence. Each reader is a lazy iterator: it opens its own
 * read-only connection through Open only when enumeration starts, queries through Rows, and
 * converts cells with Str, Long and Dbl. Optional columns are swapped for NULL by C, and Require
 * throws when a core table or column is absent. Counts of skipped rows go into the shared notes
 * collection after each loop, so they appear only once a sequence has been fully enumerated.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using GalteNia.Core;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.AppParsers;

/// <summary>
/// Structured readers for app databases found in iPhone backups: Messages,
/// WhatsApp chats and calls, contacts, notes, calendar, reminders, photo
/// locations, Safari bookmarks and several third-party chat apps. Each
/// database is opened read-only and read defensively: tables and columns are
/// looked up, and what cannot be read is reported in the notes.
/// </summary>
public static class IosAppParsers
{
    /// <summary>
    /// Parses a known app database; any other file yields nothing.
    /// </summary>
    public static IEnumerable<RecoveredArtifact> Parse(string logicalPath, string dbPath,
        BackupFileResolver resolve, ICollection<string> notes) => logicalPath switch
        {
            "HomeDomain/Library/SMS/sms.db" => Messages(dbPath, resolve, notes),
            "HomeDomain/Library/AddressBook/AddressBook.sqlitedb" => Contacts(dbPath),
            "AppDomainGroup-group.net.whatsapp.WhatsApp.shared/ChatStorage.sqlite" => WhatsAppChats(dbPath, resolve, notes),
            "AppDomainGroup-group.net.whatsapp.WhatsApp.shared/CallHistory.sqlite" =>
                WhatsAppCalls(dbPath, resolve(WhatsAppDomain + "/ChatStorage.sqlite"), notes),
            "AppDomainGroup-group.com.apple.notes/NoteStore.sqlite" => Notes(dbPath, notes),
            "HomeDomain/Library/Calendar/Calendar.sqlitedb" => Calendar(dbPath),
            PhotosDb => PhotoLocations(dbPath),
            _ => ParseMore(logicalPath, dbPath, resolve, notes),
        };

    // ---- Messages ---------------------------------------------------------

    public const string WhatsAppDomain = "AppDomainGroup-group.net.whatsapp.WhatsApp.shared";

    /// <summary>
    /// Logical path of the Photos library database; Parse uses it as a switch case, so it has to
    /// stay a compile-time constant.
    /// </summary>
    public const string PhotosDb = "CameraRollDomain/Media/PhotoData/Photos.sqlite";

    /// <summary>
    /// Matched by MoreKind with an exact, case-sensitive comparison, unlike the regex-matched
    /// paths, and also written out as the OriginalPath of every bookmark.
    /// </summary>
    public const string SafariBookmarksDb = "HomeDomain/Library/Safari/Bookmarks.db";

    /// <summary>
    /// Reads the attachments first into a map keyed by message ROWID, then yields one artifact per
    /// row of the joined message query. A message joined to several chats therefore comes out once
    /// per chat, and a message with no chat row still comes out once with null chat columns.
    /// </summary>
    private static IEnumerable<RecoveredArtifact> Messages(string db, BackupFileResolver resolve, ICollection<string> notes)
    {
        // The connection stays open across every yield and is closed when enumeration ends or the
        // enumerator is disposed.
        using var cn = Open(db);

        // Attachments per message.
        var attachments = new Dictionary<long, List<(string Name, string? File, long Size)>>();
        // Each attachment row is resolved to a file in the backup through the MediaDomain prefix.
        foreach (var r in Rows(cn, "SELECT j.message_id, a.filename, a.transfer_name, a.total_bytes\r\n" +
                                   "FROM message_attachment_join j JOIN attachment a ON a.ROWID = j.attachment_id"))
        {
            var raw = Str(r[1]);
            // Leading tildes and slashes are stripped before the domain is prefixed, so
            // "~/Library/SMS/Attachments/ab/x.jpg" becomes
            // "MediaDomain/Library/SMS/Attachments/ab/x.jpg"; a null result from resolve is
            // treated as a file that is not in the backup.
            var backup = raw == null ? null : resolve("MediaDomain/" + raw.TrimStart('~', '/'));
            // The list for a message is created on its first attachment; a null message_id folds
            // into key 0 because Long maps null to 0.
            if (!attachments.TryGetValue(Long(r[0]), out var list))
                attachments[Long(r[0])] = list = new();
            // The display name is the transfer name, else the file name of the stored path, else
            // "attachment" when both columns are null.
            list.Add((Str(r[2]) ?? Path.GetFileName(raw ?? "attachment"), backup, Long(r[3])));
        }

        // Rows with neither text nor attachments are skipped; only those that still carry an
        // attributedBody blob are counted here and reported in the notes.
        int reactions = 0;
        var rows = Rows(cn, "SELECT m.ROWID, m.text, m.attributedBody, m.is_from_me, m.date, m.service, h.id,\r\n" +
                            "       c.display_name, c.chat_identifier, m.is_audio_message\r\n" +
                            "FROM message m\r\n" +
                            "LEFT JOIN handle h ON h.ROWID = m.handle_id\r\n" +
                            "LEFT JOIN chat_message_join j ON j.message_id = m.ROWID\r\n" +
                            "LEFT JOIN chat c ON c.ROWID = j.chat_id");
        foreach (var r in rows)
        {
            var rowId = Long(r[0]);
            // Str maps an empty text column to null, so an empty text falls through to decoding
            // the archived attributedBody.
            var body = Str(r[1]) ?? TypedStreamText(r[2] as byte[]);
            attachments.TryGetValue(rowId, out var att);
            // Because body is never an empty string at this point, passing this test means body is
            // non-null or att is non-null, which makes the att! uses below safe.
            if (string.IsNullOrEmpty(body) && att == null)
            {
                if (r[2] is byte[]) reactions++;
                continue;
            }
            bool fromMe = Long(r[3]) == 1;
            var handle = Str(r[6]);
            var chat = Str(r[7]);
            // The conversation name is the chat display name, then the chat identifier, then the
            // sender handle, then a placeholder.
            var conversation = string.IsNullOrEmpty(chat) ? Str(r[8]) ?? handle ?? "Unknown conversation" : chat!;
            var service = Str(r[5]) ?? "SMS";
            var meta = new Dictionary<string, string>
            {
                ["App"] = service == "iMessage" ? "iMessage" : $"Messages ({service})",
                ["Conversation"] = conversation,
                ["Direction"] = fromMe ? "Sent" : "Received",
                [fromMe ? "To" : "From"] = handle ?? conversation,
            };
            var artifact = new RecoveredArtifact
            {
                Type = ArtifactType.Message,
                Source = ArtifactSource.AppDatabase,
                Method = RecoveryMethod.RelationalParse,
                Title = $"{conversation}: {Snip(body ?? AttachmentLabel(att!))}",
                TextContent = body ?? AttachmentLabel(att!),
                SourceApp = "Messages",
                OriginalPath = "HomeDomain/Library/SMS/sms.db",
                ContentTimestampUtc = AppleTime(r[4]),
                Integrity = IntegrityScore.Verified("message record"),
                Metadata = meta,
            };
            // Attachment metadata is added to the already built artifact before it is yielded.
            AddAttachments(artifact, att);
            yield return artifact;
        }
        // This note is written only when the caller enumerates the sequence to its end.
        if (reactions > 0)
            notes.Add($"Messages: {reactions:N0} entries are reactions or system events with no readable text.");
    }

    /// <summary>
    /// attributedBody holds an archived attributed string: the UTF-8 of the
    /// text follows the first '+' after the NSString class name, preceded by
    /// its length (one byte, 0x81 and two bytes, or 0x82 and four bytes).
    /// Returns null when no text is encoded.
    /// </summary>
    public static string? TypedStreamText(byte[]? blob)
    {
        if (blob == null) return null;
        // Finds the first occurrence of the ASCII class name; a blob without it has no text to
        // decode.
        int at = IndexOf(blob, "NSString"u8);
        if (at < 0) return null;
        // Searches for '+' starting just past the eight bytes of "NSString".
        at = Array.IndexOf(blob, (byte)'+', at + 8);
        // At least the '+' and one length byte must be present.
        if (at < 0 || at + 2 > blob.Length) return null;
        int length, start;
        if (blob[at + 1] == 0x81 && at + 4 <= blob.Length)
        {
            // A 0x81 marker is followed by a 16-bit little-endian length; bytes 2B 81 2C 01 give
            // 0x012C = 300, and the text starts four bytes after the '+'.
            length = blob[at + 2] | (blob[at + 3] << 8);
            start = at + 4;
        }
        else if (blob[at + 1] == 0x82 && at + 6 <= blob.Length)
        {
            // With a 0x82 marker, four length bytes are read through BitConverter and the text
            // starts six bytes after the '+'.
            length = BitConverter.ToInt32(blob, at + 2);
            start = at + 6;
        }
        else
        {
            // Otherwise the byte after '+' is the length itself: 2B 05 68 65 6C 6C 6F decodes to
            // "hello".
            length = blob[at + 1];
            start = at + 2;
        }
        // Negative or zero lengths, and lengths running past the blob, yield null rather than an
        // exception.
        if (length <= 0 || start + length > blob.Length) return null;
        // The decoder is created with throwOnInvalidBytes set, so malformed UTF-8 raises
        // DecoderFallbackException, which is turned into null.
        try { return new UTF8Encoding(false, true).GetString(blob, start, length); }
        catch (DecoderFallbackException) { return null; }
    }

    // ---- Contacts ---------------------------------------------------------

    private static IEnumerable<RecoveredArtifact> Contacts(string db)
    {
        // Phone numbers and emails are gathered into a map by record id first, then one artifact
        // is yielded per ABPerson row that ends up with a usable name.
        using var cn = Open(db);
        // Phone numbers and email addresses per contact, in one pass.
        var numbers = new Dictionary<long, (List<string> Phones, List<string> Emails)>();
        // Every non-null multi-value creates an entry for its record, but only property 3 values
        // go to Phones and property 4 values to Emails.
        foreach (var r in Rows(cn, "SELECT record_id, property, value FROM ABMultiValue WHERE value IS NOT NULL"))
        {
            if (!numbers.TryGetValue(Long(r[0]), out var x)) numbers[Long(r[0])] = x = (new(), new());
            if (Long(r[1]) == 3) x.Phones.Add(Str(r[2])!);
            else if (Long(r[1]) == 4) x.Emails.Add(Str(r[2])!);
        }
        foreach (var r in Rows(cn, "SELECT ROWID, First, Middle, Last, Organization, Nickname, ModificationDate FROM ABPerson"))
        {
            // Joins the non-blank first, middle and last names with single spaces, so "Ann", null,
            // "Lee" gives "Ann Lee".
            var name = string.Join(" ", new[] { Str(r[1]), Str(r[2]), Str(r[3]) }.Where(s => !string.IsNullOrWhiteSpace(s)));
            var org = Str(r[4]);
            // When the person has no multi-values, contact is the default tuple with null lists,
            // which is why the later reads use ?. operators.
            numbers.TryGetValue(Long(r[0]), out var contact);
            // A nameless person falls back to the organization, the nickname, the first phone and
            // then the first email; a record with only the phone "555" is titled "555".
            if (name.Length == 0) name = org ?? Str(r[5]) ?? contact.Phones?.FirstOrDefault() ?? contact.Emails?.FirstOrDefault() ?? "";
            // Persons with no name and no fallback at all are skipped without a note.
            if (name.Length == 0) continue;
            var meta = new Dictionary<string, string> { ["App"] = "Contacts", ["Name"] = name };
            if (contact.Phones?.Count > 0) meta["Phone"] = string.Join("; ", contact.Phones);
            if (contact.Emails?.Count > 0) meta["Email"] = string.Join("; ", contact.Emails);
            if (!string.IsNullOrWhiteSpace(org)) meta["Organization"] = org!;
            yield return new RecoveredArtifact
            {
                Type = ArtifactType.Contact,
                Source = ArtifactSource.AppDatabase,
                Method = RecoveryMethod.RelationalParse,
                Title = name,
                TextContent = string.Join(" · ", new[] { name, meta.GetValueOrDefault("Phone"), meta.GetValueOrDefault("Email"), org }
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
                SourceApp = "Contacts",
                OriginalPath = "HomeDomain/Library/AddressBook/AddressBook.sqlitedb",
                ContentTimestampUtc = AppleTime(r[6]),
                Integrity = IntegrityScore.Verified("contact record"),
                Metadata = meta,
            }
            ;
        }
    }

    // ---- WhatsApp chats ---------------------------------------------------

    private static IEnumerable<RecoveredArtifact> WhatsAppChats(string db, BackupFileResolver resolve, ICollection<string> notes)
    {
        // Yields one artifact per ZWAMESSAGE row, joined with its chat session, group member and
        // media item; rows with no content are counted as events.
        using var cn = Open(db);
        int events = 0, missing = 0;
        // Column order matters below: 0 to 4 come from the message, 5 to 7 from the session, 8 and
        // 9 from the group member, and 10 to 16 from the media item.
        foreach (var r in Rows(cn, "SELECT m.ZTEXT, m.ZISFROMME, m.ZMESSAGEDATE, m.ZFROMJID, m.ZPUSHNAME,\r\n" +
                                   "       s.ZPARTNERNAME, s.ZCONTACTJID, s.ZSESSIONTYPE, g.ZCONTACTNAME, g.ZMEMBERJID,\r\n" +
                                   "       i.ZMEDIALOCALPATH, i.ZFILESIZE, i.ZTITLE, i.ZLATITUDE, i.ZLONGITUDE, i.ZVCARDNAME, i.ZMOVIEDURATION\r\n" +
                                   "FROM ZWAMESSAGE m\r\n" +
                                   "LEFT JOIN ZWACHATSESSION s ON s.Z_PK = m.ZCHATSESSION\r\n" +
                                   "LEFT JOIN ZWAGROUPMEMBER g ON g.Z_PK = m.ZGROUPMEMBER\r\n" +
                                   "LEFT JOIN ZWAMEDIAITEM i ON i.Z_PK = m.ZMEDIAITEM"))
        {
            // A media path wins over coordinates, coordinates over a vCard name, and a vCard over
            // plain text, so a shared location with a caption is classed as "Location".
            var text = Str(r[0]);
            var media = Str(r[10]);
            var lat = Dbl(r[13]);
            var lon = Dbl(r[14]);
            var vcard = Str(r[15]);
            string? file = null;
            string kind;
            if (media != null)
            {
                // Media paths are stored relative to the Message folder of the shared WhatsApp
                // container; a null resolve result is counted as missing.
                file = resolve(WhatsAppDomain + "/Message/" + media.TrimStart('/'));
                kind = MediaKind(media);
                if (file == null) missing++;
            }
            else if (lat != 0 || lon != 0) kind = "Location";
            else if (vcard != null) kind = "Contact card";
            else if (!string.IsNullOrEmpty(text)) kind = "Text";
            else
            {
                events++;
                continue;
            }
            // Only ZISFROMME equal to 1 counts as sent; null and any other value count as
            // received.
            bool fromMe = Long(r[1]) == 1;
            // A chat counts as a group when ZSESSIONTYPE is 1 or when its JID ends in "@g.us".
            bool group = Long(r[7]) == 1 || Str(r[6])?.EndsWith("@g.us", StringComparison.Ordinal) == true;
            // The conversation name is the partner name, else the phone number taken from an
            // individual JID, else a placeholder.
            var conversation = Str(r[5]) ?? User(Str(r[6])) ?? "Unknown chat";
            // In a one-to-one chat the sender is the conversation itself; in a group it is the
            // member's contact name, then the push name, then the member's phone number.
            var sender = fromMe ? "Me"
                : !group ? conversation
                : Str(r[8]) ?? Str(r[4]) ?? User(Str(r[9])) ?? "Group member";
            // Coordinates keep at most five decimals, so 51.5 and -0.12345678 give "Location 51.5,
            // -0.12346"; media kinds append the item title and any caption, as in "Photo: beach —
            // look".
            var content = kind switch
            {
                "Text" => text!,
                "Location" => "Location " + lat.ToString("0.#####", CultureInfo.InvariantCulture) + ", "
                    + lon.ToString("0.#####", CultureInfo.InvariantCulture)
                    + (string.IsNullOrEmpty(text) ? "" : " — " + text),
                "Contact card" => "Contact card: " + vcard,
                _ => kind + (string.IsNullOrEmpty(Str(r[12])) ? "" : ": " + Str(r[12]))
                    + (string.IsNullOrEmpty(text) ? "" : " — " + text),
            };
            var meta = new Dictionary<string, string>
            {
                ["App"] = "WhatsApp",
                ["Conversation"] = conversation,
                ["Kind"] = kind,
                ["Direction"] = fromMe ? "Sent" : "Received",
                ["From"] = sender,
            };
            if (group) meta["Group"] = "Yes";
            // A positive movie duration is formatted as minutes and seconds, so 75.4 seconds
            // becomes "1:15".
            if (Dbl(r[16]) > 0)
                meta["Duration"] = TimeSpan.FromSeconds(Dbl(r[16])).ToString("m\\:ss", CultureInfo.InvariantCulture);
            if (media != null)
            {
                // Only the file name of the media path is shown; the resolved backup file, when
                // there is one, is stored separately.
                meta["Attachment"] = Path.GetFileName(media);
                if (file != null) meta["Attachment file"] = file;
                else meta["Attachment status"] = "Not in the backup (not downloaded on the phone, or removed)";
            }
            yield return new RecoveredArtifact
            {
                Type = ArtifactType.Message,
                Source = ArtifactSource.AppDatabase,
                Method = RecoveryMethod.RelationalParse,
                Title = $"{conversation}: {Snip(content)}",
                TextContent = content,
                SourceApp = "WhatsApp",
                OriginalPath = WhatsAppDomain + "/ChatStorage.sqlite",
                SizeBytes = 0,
                ContentTimestampUtc = AppleTime(r[2]),
                Integrity = media == null || file != null
                    ? IntegrityScore.Verified("message record")
                    : IntegrityScore.Partial(0.6, "message recovered; its attachment is not in the backup"),
                Metadata = meta,
            };
        }
        // Both notes are added only after the whole table has been enumerated.
        if (events > 0)
            notes.Add($"WhatsApp: {events:N0} system or event entries (no text or attachment) are not listed.");
        if (missing > 0)
            notes.Add($"WhatsApp: {missing:N0} attachments are referenced by messages but were not in the backup.");
    }

    /// <summary>
    /// Adds attachment metadata to a message: every name, the first file found in the backup, and a
    /// count of the ones not found.
    /// </summary>
    private static void AddAttachments(RecoveredArtifact a, List<(string Name, string? File, long Size)>? att)
    {
        if (att == null) return;
        // All names are joined with "; ", whether or not their files were found.
        a.Metadata["Attachment"] = string.Join("; ", att.Select(x => x.Name));
        var files = att.Where(x => x.File != null).ToList();
        // Only the first resolved file is recorded, even when several attachments were found.
        if (files.Count > 0) a.Metadata["Attachment file"] = files[0].File!;
        // Three attachments with one resolved give "2 of 3 not in the backup"; the status is
        // omitted when all were found.
        if (files.Count < att.Count)
            a.Metadata["Attachment status"] = $"{att.Count - files.Count} of {att.Count} not in the backup";
    }

    /// <summary>
    /// One attachment gives "Attachment: &lt;name&gt;"; any other count gives "&lt;n&gt;
    /// attachments".
    /// </summary>
    private static string AttachmentLabel(List<(string Name, string? File, long Size)> att)
        => att.Count == 1 ? "Attachment: " + att[0].Name : $"{att.Count} attachments";

    /// <summary>
    /// The extension is lower-cased first, so ".JPG" and ".jpg" both map to "Photo"; files without
    /// a listed extension map to "Attachment".
    /// </summary>
    private static string MediaKind(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".png" or ".gif" or ".heic" or ".jpeg" => "Photo",
        ".webp" => "Sticker",
        ".mp4" or ".mov" or ".3gp" => "Video",
        ".m4a" or ".mp3" or ".aac" or ".amr" or ".ogg" or ".caf" or ".opus" => "Voice message",
        ".pdf" or ".doc" or ".docx" or ".xls" or ".xlsx" or ".ppt" or ".pptx" or ".csv" or ".txt" or ".zip" => "Document",
        ".vcf" => "Contact card",
        _ => "Attachment",
    };

    /// <summary>
    /// "15551234567@s.whatsapp.net" → "+15551234567"; null for any other JID.
    /// </summary>
    private static string? User(string? jid) => jid != null && jid.EndsWith("@s.whatsapp.net", StringComparison.Ordinal)
        ? "+" + jid[..jid.IndexOf('@')]
        : null;
    /// <summary>
    /// Text of up to 80 characters is kept whole; longer text is cut to 77 characters plus a
    /// one-character ellipsis, and line breaks become spaces in both cases.
    /// </summary>
    internal static string Snip(string s) => s.Length <= 80 ? s.ReplaceLineEndings(" ") : s[..77].ReplaceLineEndings(" ") + "…";

    /// <summary>
    /// Seconds (or, in newer databases, nanoseconds) since 2001-01-01 UTC;
    /// null for zero, negative or implausible values.
    /// </summary>
    private static DateTimeOffset? AppleTime(object? v)
    {
        // Dbl returns 0 for null, strings and blobs, so those cells yield no timestamp.
        double seconds = Dbl(v);
        if (seconds <= 0) return null;
        // Values above 1e12 are read as nanoseconds; 7e17 becomes 7e8 seconds, about 22 years
        // after the 2001 epoch.
        if (seconds > 1e12) seconds /= 1e9;
        var t = new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(seconds);
        // Results outside the years 2004 to 2099 are dropped; 5e7 seconds falls in the second year
        // after the epoch and returns null.
        return t.Year is <= 2003 or >= 2100 ? null : t;
    }

    /// <summary>Opens a database read-only, without pooling.</summary>
    internal static SqliteConnection Open(string path)
    {
        // A private cache and disabled pooling keep each connection separate, so disposing it
        // releases the file.
        var cn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
        }.ToString());
        // Open throws when the file cannot be opened as a database; the exception surfaces on the
        // first MoveNext of the reader that called it.
        cn.Open();
        return cn;
    }

    /// <summary>
    /// Matches the message databases under a 32-character hex account folder: MM.sqlite, or
    /// message_ followed by digits; case is ignored.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex WeChatMessageDb =
        new(@"^AppDomain-com\.tencent\.xin/Documents/[0-9a-f]{32}/DB/(MM|message_\d+)\.sqlite$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the contacts database in the same kind of account folder; WeChat reads it again by
    /// its sibling path.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex WeChatContactDb =
        new(@"^AppDomain-com\.tencent\.xin/Documents/[0-9a-f]{32}/DB/WCDB_Contact\.sqlite$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches any Data-&lt;name&gt;.sqlite store in the Reminders group container.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RemindersDb =
        new(@"^AppDomainGroup-group\.com\.apple\.reminders/Container_v1/Stores/Data-[^/]+\.sqlite$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    // The title and notes columns have been renamed between releases; the
    // first one the table really has is used.
    private static readonly string[] TitleColumns = ["ZTITLE", "ZTITLE1", "ZTITLE2"];
    /// <summary>
    /// Tried in order, like TitleColumns; a missing notes column only leaves the notes empty.
    /// </summary>
    private static readonly string[] NotesColumns = ["ZNOTES", "ZNOTES1"];

    /// <summary>
    /// The third-party layouts handled by ParseMore.
    /// </summary>
    private enum More { Viber, Line, Kik, WeChatMessages, WeChatContacts, Reminders, SafariBookmarks }

    /// <summary>
    /// Tests run in a fixed order and the first match wins: Viber, LINE and Kik by substrings of
    /// the lower-cased path, WeChat and Reminders by regex, Safari by exact path.
    /// </summary>
    private static More? MoreKind(string p)
    {
        var lower = p.ToLowerInvariant();
        // For example, "AppDomain-com.viber/Documents/Contacts.data" is lower-cased and matches
        // all three conditions.
        if (lower.Contains("viber", StringComparison.Ordinal) && lower.StartsWith("appdomain", StringComparison.Ordinal) && lower.EndsWith("/contacts.data", StringComparison.Ordinal))
            return More.Viber;
        // Either LINE container id qualifies, provided the path also ends in "/line.sqlite".
        if (lower.Contains("linecorp.line", StringComparison.Ordinal) || lower.Contains("jp.naver.line", StringComparison.Ordinal))
        {
            if (lower.EndsWith("/line.sqlite", StringComparison.Ordinal))
                return More.Line;
        }
        if (lower.StartsWith("appdomain-com.kik.chat/", StringComparison.Ordinal) && lower.EndsWith("/kik.sqlite", StringComparison.Ordinal))
            return More.Kik;
        if (WeChatMessageDb.IsMatch(p)) return More.WeChatMessages;
        if (WeChatContactDb.IsMatch(p)) return More.WeChatContacts;
        if (RemindersDb.IsMatch(p)) return More.Reminders;
        // Compared against the original path, not the lower-cased one, so a differently cased path
        // is not recognised.
        if (p == SafariBookmarksDb) return More.SafariBookmarks;
        return null;
    }

    /// <summary>
    /// Paths that MoreKind does not recognise yield an empty array, so Parse never returns null.
    /// </summary>
    private static IEnumerable<RecoveredArtifact> ParseMore(string logicalPath, string db,
        BackupFileResolver resolve, ICollection<string> notes) =>
        MoreKind(logicalPath) switch
        {
            More.Viber => Viber(db, logicalPath, notes),
            More.Line => Line(db, logicalPath, notes),
            More.Kik => Kik(db, logicalPath, notes),
            More.WeChatMessages => WeChat(db, logicalPath, resolve, notes),
            More.WeChatContacts => WeChatContacts(db, logicalPath),
            More.Reminders => Reminders(db, logicalPath, notes),
            More.SafariBookmarks => SafariBookmarks(db),
            _ => Array.Empty<RecoveredArtifact>(),
        };

    // ---- Viber ------------------------------------------------------------
    private static IEnumerable<RecoveredArtifact> Viber(string db, string path, ICollection<string> notes)
    {
        // Builds two lookup maps first, phone index to a label and conversation to a name, then
        // yields messages and finally calls from ZRECENT.
        using var cn = Open(db);
        // Throws when ZVIBERMESSAGE or its ZTEXT or ZDATE column is missing; the returned column
        // set drives the optional columns below.
        var cols = Require(cn, "ZVIBERMESSAGE", "Viber", "ZTEXT", "ZDATE");
        var numbers = new Dictionary<long, string>();
        // Columns returns an empty set for a missing table, which is how optional tables are
        // detected here and below.
        if (Columns(cn, "ZPHONENUMBERINDEX").Count > 0)
        {
            var hasMember = Columns(cn, "ZPHONENUMBERINDEX").Contains("ZMEMBER")
                         && Columns(cn, "ZMEMBER").Contains("ZDISPLAYFULLNAME");
            // The label is the member's full display name when ZMEMBER and ZDISPLAYFULLNAME exist,
            // else the phone number; C turns a missing ZPHONE into NULL.
            foreach (var r in Rows(cn, "SELECT p.Z_PK, " + C(Columns(cn, "ZPHONENUMBERINDEX"), "p.ZPHONE") + ", "
                                       + (hasMember ? "mb.ZDISPLAYFULLNAME" : "NULL") + "\r\n" +
                                       "FROM ZPHONENUMBERINDEX p "
                                       + (hasMember ? "LEFT JOIN ZMEMBER mb ON mb.Z_PK = p.ZMEMBER" : "")))
            {
                // Indexes with neither a name nor a number get no entry.
                if ((Str(r[2]) ?? Str(r[1])) is string label)
                    numbers[Long(r[0])] = label;
            }
        }
        // Named conversations are loaded first, so their names take priority.
        var chats = new Dictionary<long, string>();
        if (Columns(cn, "ZCONVERSATION").Contains("ZNAME"))
            foreach (var r in Rows(cn, "SELECT Z_PK, ZNAME FROM ZCONVERSATION WHERE ZNAME IS NOT NULL AND ZNAME <> ''"))
                chats[Long(r[0])] = Str(r[1])!;
        // Unnamed conversations take the label of a phone index used in them; TryAdd keeps the
        // first label found and never overwrites a ZCONVERSATION name.
        if (cols.Contains("ZCONVERSATION") && cols.Contains("ZPHONENUMINDEX"))
            foreach (var r in Rows(cn, "SELECT ZCONVERSATION, ZPHONENUMINDEX FROM ZVIBERMESSAGE WHERE ZPHONENUMINDEX IS NOT NULL"))
            {
                if (numbers.TryGetValue(Long(r[1]), out var n)) chats.TryAdd(Long(r[0]), n);
            }
        int empty = 0;
        // Optional columns become NULL through C, so the column positions stay fixed whatever the
        // layout.
        foreach (var r in Rows(cn, "SELECT ZTEXT, ZDATE, " + C(cols, "ZSTATE") + ", " + C(cols, "ZCONVERSATION") + ", "
                                   + C(cols, "ZPHONENUMINDEX") + ", " + C(cols, "ZATTACHMENT") + "\r\nFROM ZVIBERMESSAGE"))
        {
            var text = Str(r[0]);
            // Any non-null ZATTACHMENT value counts as an attachment.
            bool hasAttachment = r[5] != null;
            if (string.IsNullOrEmpty(text) && !hasAttachment)
            {
                empty++;
                continue;
            }
            // ZSTATE strings are compared lower-cased; unknown states leave the direction null, so
            // no Direction metadata is added.
            var direction = (Str(r[2])?.ToLowerInvariant()) switch
            {
                "received" => "Received",
                "send" or "sent" or "delivered" or "pending" => "Sent",
                _ => null,
            };
            var conversation = chats.GetValueOrDefault(Long(r[3])) ?? "Viber chat";
            // For received or unknown messages the sender comes from the phone index; when it is
            // not found there, no From entry is added.
            var sender = direction == "Sent" ? "Me" : numbers.GetValueOrDefault(Long(r[4]));
            var content = text ?? "Attachment";
            // The kind is "Attachment" only when an attachment exists and the text is null.
            yield return ChatRecord("Viber", path, conversation, content,
                !hasAttachment || text != null ? "Text" : "Attachment", direction, sender, AppleTime(r[1]));
        }
        // Rows with no text and no attachment are counted here instead of being listed.
        if (empty > 0) notes.Add($"Viber: {empty:N0} entries without text or attachment (calls, system events) are not listed as messages.");

        // Calls are read only when ZRECENT exists and has a ZDATE column.
        if (Columns(cn, "ZRECENT") is var recent && recent.Count > 0 && recent.Contains("ZDATE"))
            foreach (var r in Rows(cn, "SELECT ZDATE, " + C(recent, "ZDURATION") + ", " + C(recent, "ZCALLTYPE")
                                       + ", " + C(recent, "ZPHONENUMBER") + ", " + C(recent, "ZNAME")
                                       + " FROM ZRECENT"))
            {
                // The call type is matched by substring, so a type such as "missed_incoming" is
                // reported as "Missed" because that test comes first.
                var type = (Str(r[2]) ?? "").ToLowerInvariant();
                var direction = type.Contains("missed")
                    ? "Missed"
                    : type.Contains("incoming") ? "Incoming"
                    : type.Contains("outgoing") ? "Outgoing" : null;
                var who = Str(r[4]) ?? Str(r[3]) ?? "Unknown";
                // Negative durations are clamped to zero; 3725 seconds is shown as "1:02:05".
                var duration = TimeSpan.FromSeconds(Math.Max(0, Dbl(r[1])));
                var meta = new Dictionary<string, string>
                {
                    ["App"] = "Viber",
                    ["With"] = who,
                    ["Duration"] = duration.ToString("h\\:mm\\:ss", CultureInfo.InvariantCulture),
                };
                if (direction != null) meta["Direction"] = direction;
                // The raw call type string is kept when present.
                if (Str(r[2]) != null) meta["Call type"] = Str(r[2])!;
                yield return new RecoveredArtifact
                {
                    Type = ArtifactType.CallLog,
                    Source = ArtifactSource.AppDatabase,
                    Method = RecoveryMethod.RelationalParse,
                    Title = $"Viber call · {who}",
                    TextContent = $"{direction ?? "Viber"} call with {who}, {duration:h\\:mm\\:ss}",
                    SourceApp = "Viber",
                    OriginalPath = path,
                    ContentTimestampUtc = AppleTime(r[0]),
                    Integrity = IntegrityScore.Verified("call record"),
                    Metadata = meta,
                };
            }
    }

    // ---- LINE -------------------------------------------------------------

    private static string LineKind(long t) => t switch
    {
        0 => "Text",
        1 => "Photo",
        2 => "Video",
        3 => "Voice message",
        6 => "Call",
        7 => "Sticker",
        13 => "Contact card",
        14 => "File",
        15 => "Location",
        _ => "Other",
    };

    /// <summary>
    /// Builds sender names by user key and chat names by MID, then yields one record per ZMESSAGE
    /// row that has readable content or a non-text kind.
    /// </summary>
    private static IEnumerable<RecoveredArtifact> Line(string db, string path, ICollection<string> notes)
    {
        using var cn = Open(db);
        // Throws when ZMESSAGE or its ZTEXT column is missing; every other message column is
        // optional.
        var cols = Require(cn, "ZMESSAGE", "LINE", "ZTEXT");
        // Message texts LINE stores encrypted come back as BLOBs and have no
        // readable text.
        var senders = new Dictionary<long, string>();
        // Maps MIDs, of users and groups alike, to display names for naming chats.
        var users = new Dictionary<string, string>(StringComparer.Ordinal);
        // The custom name is preferred over the user's own name; users with neither are left out
        // of both maps.
        if (Columns(cn, "ZUSER") is var uCols && uCols is { Count: > 0 })
            foreach (var r in Rows(cn, "SELECT Z_PK, " + C(uCols, "ZMID") + ", " + C(uCols, "ZCUSTOMNAME")
                                       + ", " + C(uCols, "ZNAME") + " FROM ZUSER"))
            {
                if ((Str(r[2]) ?? Str(r[3])) is string name)
                {
                    senders[Long(r[0])] = name;
                    if (Str(r[1]) is { } mid) users[mid] = name;
                }
            }
        // Group names are written after user names, so a group MID that collides with a user MID
        // takes the group name.
        if (Columns(cn, "ZGROUP") is var gCols && gCols is { Count: > 0 } && gCols.Contains("ZMID") && gCols.Contains("ZNAME"))
            foreach (var r in Rows(cn, "SELECT ZMID, ZNAME FROM ZGROUP WHERE ZNAME IS NOT NULL"))
                users[Str(r[0])!] = Str(r[1])!;
        var chatNames = new Dictionary<long, string>();
        // A chat whose MID has no known name is shown by its raw MID.
        if (Columns(cn, "ZCHAT").Contains("ZMID"))
            foreach (var r in Rows(cn, "SELECT Z_PK, ZMID FROM ZCHAT"))
                if (Str(r[1]) is { } mid) chatNames[Long(r[0])] = users.GetValueOrDefault(mid) ?? mid;
        int encrypted = 0, empty = 0;
        foreach (var r in Rows(cn, "SELECT ZTEXT, " + C(cols, "ZTIMESTAMP") + ", " + C(cols, "ZSENDER") + ", "
                                   + C(cols, "ZCHAT") + ", " + C(cols, "ZCONTENTTYPE") + " FROM ZMESSAGE"))
        {
            // A missing content type is treated as Text.
            var kind = r[4] == null ? "Text" : LineKind(Long(r[4]));
            var text = Str(r[0]);
            // Str returns null for a blob, so an encrypted Text or Other row is counted both as
            // encrypted and as empty.
            if (r[0] is byte[]) encrypted++;
            // Photos, stickers and other non-text kinds are listed even without text, with the
            // kind name as the body.
            if (text == null && (kind == "Text" || kind == "Other"))
            {
                empty++;
                continue;
            }
            // A null ZSENDER is taken to mean the message was sent by the phone's owner.
            bool fromMe = r[2] == null;
            var conversation = chatNames.GetValueOrDefault(Long(r[3])) ?? "LINE chat";
            var sender = fromMe ? "Me" : senders.GetValueOrDefault(Long(r[2]));
            yield return ChatRecord("LINE", path, conversation, text ?? kind, kind,
                fromMe ? "Sent" : "Received", sender, LineTime(r[1]));
        }
        if (encrypted > 0) notes.Add($"LINE: {encrypted:N0} message texts are stored encrypted by the app and were not decrypted.");
        if (empty > 0) notes.Add($"LINE: {empty:N0} entries without readable content are not listed.");
    }

    /// <summary>
    /// Returns a time for a LINE timestamp, trying milliseconds since 1970 first and Apple time
    /// otherwise.
    /// </summary>
    private static DateTimeOffset? LineTime(object? v)
    {
        // LINE stores milliseconds since 1970.
        double ms = Dbl(v);
        // Only values above 1e11 are read as milliseconds, for example 1.6e12; smaller values go
        // through AppleTime as seconds since 2001.
        if (ms > 1e11)
        {
            var t = DateTimeOffset.FromUnixTimeMilliseconds((long)ms);
            return t.Year is <= 2003 or >= 2100 ? null : t;
        }
        return AppleTime(v);
    }

    // ---- Kik --------------------------------------------------------------
    private static IEnumerable<RecoveredArtifact> Kik(string db, string path, ICollection<string> notes)
    {
        // Collects which messages have attachments, then yields one record per ZKIKMESSAGE row
        // with a body or an attachment.
        using var cn = Open(db);
        // Throws when ZKIKMESSAGE lacks ZBODY or ZTIMESTAMP.
        var cols = Require(cn, "ZKIKMESSAGE", "Kik", "ZBODY", "ZTIMESTAMP");
        var withAttachment = new HashSet<long>();
        if (Columns(cn, "ZKIKATTACHMENT").Contains("ZMESSAGE"))
            foreach (var r in Rows(cn, "SELECT ZMESSAGE FROM ZKIKATTACHMENT WHERE ZMESSAGE IS NOT NULL"))
                withAttachment.Add(Long(r[0]));
        // The user join is built only when messages have ZUSER and ZKIKUSER exists; otherwise both
        // name columns are NULL.
        bool hasUser = cols.Contains("ZUSER") && Columns(cn, "ZKIKUSER") is { Count: > 0 };
        var users = hasUser ? Columns(cn, "ZKIKUSER") : new HashSet<string>();
        int empty = 0;
        foreach (var r in Rows(cn, "SELECT m.Z_PK, m.ZBODY, m.ZTIMESTAMP, " + C(cols, "m.ZTYPE")
                                   + ",\r\n       " + (hasUser ? C(users, "u.ZDISPLAYNAME") : "NULL") + ", "
                                   + (hasUser ? C(users, "u.ZUSERNAME") : "NULL") + "\r\nFROM ZKIKMESSAGE m "
                                   + (hasUser ? "LEFT JOIN ZKIKUSER u ON u.Z_PK = m.ZUSER" : "")))
        {
            var body = Str(r[1]);
            bool hasAtt = withAttachment.Contains(Long(r[0]));
            // Rows with neither body nor attachment are counted and skipped.
            if (string.IsNullOrEmpty(body) && !hasAtt) { empty++; continue; }
            // ZTYPE 1 is read as received and 2 as sent; any other value leaves the direction null
            // and no sender is set.
            var direction = Long(r[3]) switch { 1 => "Received", 2 => "Sent", _ => null };
            // The conversation is named after the joined user's display name, then username.
            var conversation = Str(r[4]) ?? Str(r[5]) ?? "Kik chat";
            yield return ChatRecord("Kik", path, conversation, body ?? "Attachment",
                body == null ? "Attachment" : "Text", direction,
                direction == "Sent" ? "Me" : direction == "Received" ? conversation : null,
                AppleTime(r[2]));
        }
        if (empty > 0) notes.Add($"Kik: {empty:N0} entries without text or attachment are not listed.");
    }

    // ---- WeChat -----------------------------------------------------------

    private static string WeChatKind(long t) => t switch
    {
        1 => "Text",
        3 => "Photo",
        34 => "Voice message",
        42 => "Contact card",
        43 => "Video",
        47 => "Sticker",
        48 => "Location",
        49 => "Link or file",
        50 => "Call",
        62 => "Video",
        10000 or 10002 => "System",
        _ => "Other",
    };

    /// <summary>
    /// Each conversation lives in its own table: "Chat_" and the lowercase
    /// hex MD5 of the chat's user name.
    /// </summary>
    public static string WeChatTableOf(string userName)
        => "Chat_" + Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(userName)));

    /// <summary>
    /// User name → display name from the contacts database (the remark where
    /// it can be decoded, else the user name itself).
    /// </summary>
    private static Dictionary<string, string> WeChatNames(string? contactsDb)
    {
        // Returns an empty map when there is no contacts database, which leaves every chat
        // unnamed.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (contactsDb == null) return names;
        using var cn = Open(contactsDb);
        foreach (var r in Rows(cn, "SELECT userName, dbContactRemark FROM Friend WHERE userName IS NOT NULL"))
            names[Str(r[0])!] = WeChatNickname(r[1] as byte[]) ?? Str(r[0])!;
        return names;
    }

    /// <summary>
    /// The readable form of a protobuf-blob remark (field 1, length-delimited).
    /// Null when the blob is not in that shape or is not valid UTF-8.
    /// </summary>
    public static string? WeChatNickname(byte[]? remark)
    {
        // Returns the first length-delimited field 1 of the remark blob decoded as UTF-8.
        if (remark == null) return null;
        var field = ProtoField(remark, 1);
        // A missing or empty field gives null, so the caller falls back to the user name.
        if (field == null || field.Length == 0) return null;
        try { return new UTF8Encoding(false, true).GetString(field); }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>
    /// Maps each Chat_&lt;hash&gt; table back to a user name by hashing every known contact, then
    /// yields the messages of every chat table.
    /// </summary>
    private static IEnumerable<RecoveredArtifact> WeChat(string db, string path, BackupFileResolver resolve, ICollection<string> notes)
    {
        // The contacts database is looked up beside the message database, so ".../DB/MM.sqlite"
        // looks for ".../DB/WCDB_Contact.sqlite".
        var contacts = path[..(path.LastIndexOf('/') + 1)] + "WCDB_Contact.sqlite";
        var names = WeChatNames(resolve(contacts));
        // Matching ignores case, so a table name with upper-case hex still finds its user name.
        var chatOfTable = names.Keys.ToDictionary(WeChatTableOf, k => k,
            StringComparer.OrdinalIgnoreCase);
        using var cn = Open(db);
        // The underscore is escaped in LIKE so that only names starting with the literal "Chat_"
        // match, not any "Chat" followed by one character.
        var tables = Rows(cn, "SELECT name FROM sqlite_master WHERE type = 'table' AND name LIKE 'Chat\\_%' ESCAPE '\\'")
            .Select(r => Str(r[0])!)
            // Chat_<md5>_dels tables are not read.
            .Where(t => !t.EndsWith("_dels", StringComparison.OrdinalIgnoreCase))
            .ToList();
        int system = 0, unnamed = 0;
        foreach (var t in tables)
        {
            var cols = Columns(cn, t);
            // Tables without Message and CreateTime columns are skipped without a note.
            if (!cols.Contains("Message") || !cols.Contains("CreateTime")) continue;
            var chat = chatOfTable.GetValueOrDefault(t);
            // Only user names ending in "@chatroom" are treated as groups.
            bool group = chat?.EndsWith("@chatroom", StringComparison.Ordinal) == true;
            var conversation = chat == null ? null : names.GetValueOrDefault(chat);
            if (conversation == null) unnamed++;
            // An unnamed chat takes the first eight characters after "Chat_", for example "WeChat
            // chat 0123abcd"; Math.Min keeps shorter names in range.
            conversation ??= "WeChat chat " + t[5..Math.Min(t.Length, 13)];
            foreach (var r in Rows(cn, "SELECT Message, CreateTime, " + C(cols, "Des") + ", " + C(cols, "Type")
                                       + " FROM \"" + t.Replace("\"", "\"\"") + "\""))
            {
                // A missing Type is treated as 1, that is Text.
                var kind = WeChatKind(r[3] == null ? 1 : Long(r[3]));
                if (kind == "System") { system++; continue; }
                var body = Str(r[0]);
                // Des 0 is read as sent, any other value as received, and a missing Des leaves the
                // direction unknown.
                var direction = r[2] == null ? null : Long(r[2]) == 0 ? "Sent" : "Received";
                // Received group messages get their sender from the body prefix below; without one
                // the sender stays null.
                var sender = direction == "Sent" ? "Me" : group ? null : conversation;
                if (group && direction == "Received" && body is { } b)
                {
                    // In a group the sender's user name prefixes the body as
                    // "name:\n".
                    var at = b.IndexOf(":\n", StringComparison.Ordinal);
                    // The prefix must be 1 to 63 characters long, so "wxid_a:\nhi" gives sender
                    // "wxid_a", shown by its display name when known, and body "hi".
                    if (at is > 0 and < 64)
                    {
                        var wxid = b[..at];
                        sender = names.GetValueOrDefault(wxid) ?? wxid;
                        body = b[(at + 2)..];
                    }
                }
                // Links, files and locations show the XML title or label when found, for example
                // "Location: Cafe"; other non-text kinds show only the kind name.
                var content = kind switch
                {
                    "Text" => body ?? "",
                    "Link or file" or "Location" => XmlValue(body, kind == "Location" ? "label" : "title") is { } label
                        ? $"{kind}: {label}" : kind,
                    _ => kind,
                };
                // Empty texts are dropped here without being counted in any note.
                if (content.Length == 0) continue;
                // CreateTime goes through UnixTime, which accepts seconds or milliseconds.
                yield return ChatRecord("WeChat", path, conversation, content, kind,
                    direction, sender, UnixTime(r[1]), group);
            }
        }
        // Both notes are added only after every chat table has been read.
        if (system > 0) notes.Add($"WeChat: {system:N0} system notices are not listed.");
        if (unnamed > 0) notes.Add($"WeChat: {unnamed:N0} chats could not be named (the contacts database was not in the backup or does not list them).");
    }

    private static IEnumerable<RecoveredArtifact> WeChatContacts(string db, string path)
    {
        // Yields one contact per Friend row, leaving out group chats and ids starting with "gh_".
        using var cn = Open(db);
        // Called only to check the layout; it throws when Friend or its userName column is
        // missing.
        Require(cn, "Friend", "WeChat contacts", "userName");
        foreach (var r in Rows(cn, "SELECT userName, dbContactRemark FROM Friend WHERE userName IS NOT NULL"))
        {
            var wxid = Str(r[0])!;
            if (wxid.EndsWith("@chatroom", StringComparison.Ordinal) || wxid.StartsWith("gh_", StringComparison.Ordinal)) continue;
            // A remark that cannot be decoded leaves the WeChat id as the name, and the text then
            // holds the id only once.
            var name = WeChatNickname(r[1] as byte[]) ?? wxid;
            yield return new RecoveredArtifact
            {
                Type = ArtifactType.Contact, Source = ArtifactSource.AppDatabase, Method = RecoveryMethod.RelationalParse,
                Title = name, TextContent = name == wxid ? wxid : name + " · " + wxid,
                SourceApp = "WeChat", OriginalPath = path, Integrity = IntegrityScore.Verified("contact record"),
                Metadata = new Dictionary<string, string> { ["App"] = "WeChat", ["Name"] = name, ["WeChat ID"] = wxid },
            };
        }
    }

    /// <summary>
    /// The text of an XML element (CDATA allowed) or attribute of that name,
    /// HTML-decoded; null when absent or empty.
    /// </summary>
    private static string? XmlValue(string? xml, string name)
    {
        // Finds the first element or attribute of the given name, whichever appears first in the
        // text.
        if (xml == null) return null;
        // The lazy group stops at the first closing tag and the optional CDATA wrapper is
        // stripped; the name is inserted without escaping, and a match running past 200 ms throws
        // RegexMatchTimeoutException.
        var m = System.Text.RegularExpressions.Regex.Match(xml,
            $@"<{name}>(?:<!\[CDATA\[)?(.*?)(?:\]\]>)?</{name}>|\b{name}=""([^""]*)""",
            System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(200));
        // Group 1 holds element text and group 2 attribute text; either one is trimmed.
        var value = m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim() : null;
        // Entities are decoded, so "Tom &amp; Co" becomes "Tom & Co"; an empty or whitespace-only
        // value gives null.
        return string.IsNullOrEmpty(value) ? null : System.Net.WebUtility.HtmlDecode(value);
    }

    // ---- WhatsApp calls ---------------------------------------------------

    private static IEnumerable<RecoveredArtifact> WhatsAppCalls(string db, string? chatDb, ICollection<string> notes)
    {
        // Builds a JID-to-name map from the chat database when one was resolved, then yields one
        // call per call event.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (chatDb != null)
            using (var cn = Open(chatDb))
            {
                // Push names are added with TryAdd and the later tables overwrite them, so a chat
                // partner name beats a group contact name, which beats a push name.
                foreach (var r in Rows(cn, "SELECT ZJID, ZPUSHNAME FROM ZWAPROFILEPUSHNAME WHERE ZPUSHNAME IS NOT NULL"))
                    names.TryAdd(Str(r[0])!, Str(r[1])!);
                foreach (var r in Rows(cn, "SELECT ZMEMBERJID, ZCONTACTNAME FROM ZWAGROUPMEMBER WHERE ZCONTACTNAME IS NOT NULL"))
                    names[Str(r[0])!] = Str(r[1])!;
                foreach (var r in Rows(cn, "SELECT ZCONTACTJID, ZPARTNERNAME FROM ZWACHATSESSION WHERE ZPARTNERNAME IS NOT NULL"))
                    names[Str(r[0])!] = Str(r[1])!;
            }
        // The call history database gets its own connection, separate from the chat database,
        // which is closed by now.
        using var cnn = Open(db);
        var participants = new Dictionary<long, List<string>>();
        // Participant JIDs are grouped by the aggregate call event they belong to.
        foreach (var r in Rows(cnn, "SELECT Z1PARTICIPANTS, ZJIDSTRING FROM ZWACDCALLEVENTPARTICIPANT WHERE ZJIDSTRING IS NOT NULL"))
        {
            if (!participants.TryGetValue(Long(r[0]), out var l)) participants[Long(r[0])] = l = new();
            l.Add(Str(r[1])!);
        }
        int listed = 0;
        // The LEFT JOIN keeps events that have no aggregate row; their flags then read as 0, so
        // such calls count as outgoing voice calls.
        foreach (var r in Rows(cnn, "SELECT e.ZDATE, e.ZDURATION, a.Z_PK, a.ZINCOMING, a.ZMISSED, a.ZVIDEO, e.ZGROUPJIDSTRING\r\n" +
                                    "FROM ZWACDCALLEVENT e LEFT JOIN ZWAAGGREGATECALLEVENT a ON a.Z_PK = e.Z1CALLEVENTS"))
        {
            // The participants lookup uses the aggregate key a.Z_PK; a null key becomes 0.
            participants.TryGetValue(Long(r[2]), out var who);
            string label;
            // Each participant is shown by known name, else by phone number from an individual
            // JID, else by the raw JID.
            if (who is { Count: > 0 })
                label = string.Join(", ", who.Select(j => names.GetValueOrDefault(j) ?? IosAppParsers.User(j) ?? j));
            else
            {
                var g = Str(r[6]);
                // Without participants the call is labelled by the group's known name, "Group
                // call" for an unnamed group, or "Unknown" without a group JID.
                label = g == null ? "Unknown" : names.GetValueOrDefault(g) ?? "Group call";
            }
            bool incoming = Long(r[3]) == 1, missed = Long(r[4]) == 1, video = Long(r[5]) == 1;
            var duration = TimeSpan.FromSeconds(Math.Max(0, Dbl(r[1])));
            // Missed takes precedence over incoming, and anything else counts as outgoing.
            var direction = missed ? "Missed" : incoming ? "Incoming" : "Outgoing";
            listed++;
            yield return new RecoveredArtifact
            {
                Type = ArtifactType.CallLog,
                Source = ArtifactSource.AppDatabase,
                Method = RecoveryMethod.RelationalParse,
                Title = $"WhatsApp {(video ? "video" : "voice")} call · {label}",
                TextContent = $"{direction} {(video ? "video" : "voice")} call with {label}"
                    + (!missed ? $", {duration:h\\:mm\\:ss}" : ""),
                SourceApp = "WhatsApp",
                OriginalPath = "AppDomainGroup-group.net.whatsapp.WhatsApp.shared/CallHistory.sqlite",
                ContentTimestampUtc = AppleTime(r[0]),
                Integrity = IntegrityScore.Verified("call record"),
                Metadata = new Dictionary<string, string>
                {
                    ["App"] = "WhatsApp", ["Direction"] = direction,
                    ["Call type"] = video ? "Video" : "Voice", ["With"] = label,
                    ["Duration"] = duration.ToString("h\\:mm\\:ss", CultureInfo.InvariantCulture),
                },
            };
        }
        // The note is written when no row was yielded, and only after enumeration finishes.
        if (listed == 0)
            notes.Add("WhatsApp: no call records in this backup.");
    }

    // ---- Calendar ----------------------------------------------------------

    private static IEnumerable<RecoveredArtifact> Calendar(string db)
    {
        // Yields one artifact per CalendarItem row, with calendar title and location joined in.
        using var cn = Open(db);
        foreach (var r in Rows(cn, "SELECT i.summary, i.start_date, i.end_date, i.all_day, i.description, i.url, i.entity_type,\r\n" +
                                   "       c.title, l.title, l.address\r\n" +
                                   "FROM CalendarItem i\r\n" +
                                   "LEFT JOIN Calendar c ON c.ROWID = i.calendar_id\r\n" +
                                   "LEFT JOIN Location l ON l.ROWID = i.location_id"))
        {
            // An item without a summary is titled "(no title)".
            var title = Str(r[0]) ?? "(no title)";
            var start = AppleTime(r[1]);
            var end = AppleTime(r[2]);
            var allDay = Long(r[3]) == 1;
            // Location title and address are joined, dropping nulls and duplicates, so identical
            // title and address appear once.
            var location = string.Join(", ", new[] { Str(r[8]), Str(r[9]) }.Where(v => v != null).Distinct());
            // entity_type 2 is shown as Event and 3 as Reminder; other values as "Calendar item".
            var kind = Long(r[6]) switch { 2 => "Event", 3 => "Reminder", _ => "Calendar item" };
            var meta = new Dictionary<string, string> { ["App"] = "Calendar", ["Kind"] = kind,
                ["Calendar"] = Str(r[7]) ?? "Calendar" };
            if (start != null) meta["Start"] = When(start, allDay);
            // All-day items show only the start date, with no end.
            if (end != null && !allDay) meta["End"] = When(end, allDay);
            if (allDay) meta["All day"] = "Yes";
            if (location.Length > 0) meta["Location"] = location;
            if (Str(r[5]) is { } link) meta["Link"] = link;
            yield return new RecoveredArtifact
            {
                Type = ArtifactType.CalendarEvent,
                Source = ArtifactSource.AppDatabase,
                Method = RecoveryMethod.RelationalParse,
                Title = title,
                TextContent = string.Join(" · ", new[] { title, When(start, allDay), location, Str(r[4]) }
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
                SourceApp = "Calendar",
                OriginalPath = "HomeDomain/Library/Calendar/Calendar.sqlitedb",
                ContentTimestampUtc = start,
                Integrity = IntegrityScore.Verified("calendar record"),
                Metadata = meta,
            }
            ;
        }
    }

    /// <summary>
    /// All-day items show the date only; others show date and time marked UTC, and a null time
    /// gives an empty string.
    /// </summary>
    private static string When(DateTimeOffset? t, bool allDay)
        => t == null ? "" : allDay ? t.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                                   : t.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";

    // ---- Notes ------------------------------------------------------------

    private static IEnumerable<RecoveredArtifact> Notes(string db, ICollection<string> notes)
    {
        // Yields one artifact per titled note object, whether or not its body can be read.
        using var cn = Open(db);
        int locked = 0;
        // The folder name comes from a self-join on ZICCLOUDSYNCINGOBJECT through ZFOLDER; rows
        // without ZTITLE1 are not notes and are filtered out.
        foreach (var r in Rows(cn, "SELECT o.ZTITLE1, o.ZSNIPPET, o.ZMODIFICATIONDATE1, o.ZISPASSWORDPROTECTED, d.ZDATA, f.ZTITLE2\r\n" +
                                   "FROM ZICCLOUDSYNCINGOBJECT o\r\nLEFT JOIN ZICNOTEDATA d ON d.ZNOTE = o.Z_PK\r\n" +
                                   "LEFT JOIN ZICCLOUDSYNCINGOBJECT f ON f.Z_PK = o.ZFOLDER\r\nWHERE o.ZTITLE1 IS NOT NULL"))
        {
            bool isLocked = Long(r[3]) == 1;
            // Unlocked notes try the decoded ZDATA body first, then the stored snippet; locked
            // notes get no text.
            var text = isLocked ? null : NoteText(r[4] as byte[]) ?? Str(r[1]);
            if (isLocked) locked++;
            // Integrity drops to 0.2 for a locked note and 0.4 for an unreadable one; a note read
            // only from its snippet still counts as verified.
            yield return new RecoveredArtifact
            {
                Type = ArtifactType.Note, Source = ArtifactSource.AppDatabase, Method = RecoveryMethod.RelationalParse,
                Title = Str(r[0])!,
                TextContent = isLocked ? "Locked note — its content is encrypted with the owner's notes password and was not decrypted." : text,
                SourceApp = "Notes", OriginalPath = "AppDomainGroup-group.com.apple.notes/NoteStore.sqlite",
                ContentTimestampUtc = AppleTime(r[2]),
                Integrity = isLocked ? IntegrityScore.Partial(0.2, "locked note: title only, content encrypted")
                    : text == null ? IntegrityScore.Partial(0.4, "note text could not be read") : IntegrityScore.Verified("note record"),
                Metadata = new Dictionary<string, string> { ["App"] = "Notes", ["Folder"] = Str(r[5]) ?? "Notes", ["Locked"] = isLocked ? "Yes" : "No" },
            }
            ;
        }
        if (locked > 0) notes.Add($"Notes: {locked:N0} locked notes — only their titles are readable.");
    }

    /// <summary>
    /// Notes stores ZICNOTEDATA.ZDATA gzip-compressed. Inside is a protobuf
    /// message whose field 2 holds the document, its field 3 the note and
    /// that one's field 2 the text; the object-replacement character that
    /// stands for inline attachments becomes a space. Null when any step
    /// fails.
    /// </summary>
    public static string? NoteText(byte[]? data)
    {
        // Blobs shorter than three bytes cannot hold a gzip stream.
        if (data == null || data.Length < 3) return null;
        byte[] proto;
        try
        {
            // Corrupt gzip data raises InvalidDataException, which gives null.
            using var g = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var ms = new MemoryStream();
            g.CopyTo(ms);
            proto = ms.ToArray();
        }
        catch (InvalidDataException) { return null; }
        // Each step takes the first length-delimited field of that number from the previous
        // field's bytes; any missing step gives null.
        var document = ProtoField(proto, 2);
        var note = document == null ? null : ProtoField(document, 3);
        var text = note == null ? null : ProtoField(note, 2);
        if (text == null) return null;
        // Inline attachments (U+FFFC) become spaces before the text is trimmed, and invalid UTF-8
        // gives null.
        try { return new UTF8Encoding(false, true).GetString(text).Replace('\uFFFC', ' ').Trim(); }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>
    /// Scans one protobuf message level and returns a copy of the first length-delimited field with
    /// the given number, or null.
    /// </summary>
    private static byte[]? ProtoField(byte[] msg, int field)
    {
        int p = 0;
        while (p < msg.Length)
        {
            // The key's low three bits are the wire type and the rest the field number; key 0x12
            // is field 2 with wire type 2.
            if (!Varint(msg, ref p, out var key)) return null;
            int wire = (int)(key & 7), f = (int)(key >> 3);
            switch (wire)
            {
                // Varint values are read and discarded to move past them.
                case 0: if (!Varint(msg, ref p, out _)) return null; break;
                // Fixed 64-bit and 32-bit fields are skipped by position only; a skip past the end
                // ends the loop and returns null.
                case 1: p += 8; break;
                case 5: p += 4; break;
                case 2:
                {
                    // A length longer than the bytes left makes the message invalid.
                    if (!Varint(msg, ref p, out var len) || len > (ulong)(msg.Length - p)) return null;
                    // Only length-delimited fields can match; a varint or fixed field with the
                    // wanted number is skipped.
                    if (f == field) return msg[p..(p + (int)len)];
                    p += (int)len;
                    break;
                }
                // Group wire types and unknown types stop the scan with null.
                default: return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Reads a base-128 varint, low group first: bytes AC 02 give 0x2C + (0x02 &lt;&lt; 7) = 300.
    /// </summary>
    private static bool Varint(byte[] b, ref int p, out ulong v)
    {
        v = 0;
        // At most ten bytes are read, since shifts run from 0 to 63.
        for (int shift = 0; shift < 64 && p < b.Length; shift += 7)
        {
            byte c = b[p++];
            v |= (ulong)(c & 0x7F) << shift;
            if ((c & 0x80) == 0) return true;
        }
        // Returns false when the input ends, or ten bytes pass, before a byte without the high
        // bit.
        return false;
    }

    // ---- Photos -----------------------------------------------------------

    /// <summary>
    /// Every photo with a location, from the Photos library database — one
    /// artifact per photo with its coordinates and a map link, without
    /// touching the file itself.
    /// </summary>
    public static IEnumerable<RecoveredArtifact> PhotoLocations(string db)
    {
        // Both asset table names are tried in order; a missing table makes Rows yield nothing, so
        // the loop moves on to the next one.
        using var cn = Open(db);
        // The asset table is ZASSET on newer releases and ZGENERICASSET on
        // older ones; the first that yields rows is used.
        foreach (var table in new[] { "ZASSET", "ZGENERICASSET" })
        {
            // Counts the rows yielded from this table, to decide whether the next table name is
            // tried.
            int n = 0;
            // Rows without both coordinates, with coordinates out of range, or at exactly 0, 0 are
            // excluded in SQL.
            foreach (var r in Rows(cn, "SELECT ZFILENAME, ZDIRECTORY, ZLATITUDE, ZLONGITUDE, ZDATECREATED, "
                + "ZTRASHEDSTATE FROM " + table + "\r\n"
                + "WHERE ZLATITUDE IS NOT NULL AND ZLONGITUDE IS NOT NULL AND ZLATITUDE BETWEEN -90 AND 90\r\n"
                + "  AND ZLONGITUDE BETWEEN -180 AND 180 AND NOT (ZLATITUDE = 0 AND ZLONGITUDE = 0) AND ZLATITUDE <> -180"))
            {
                n++;
                var lat = Dbl(r[2]);
                var lon = Dbl(r[3]);
                var file = Str(r[0]) ?? "photo";
                // ZTRASHEDSTATE 1 is reported as being in Recently Deleted.
                var deleted = Long(r[5]) == 1;
                // The displayed place always has six decimals, for example "48.858400, 2.294500".
                var place = lat.ToString("0.000000", CultureInfo.InvariantCulture) + ", " + lon.ToString("0.000000", CultureInfo.InvariantCulture);
                yield return new RecoveredArtifact
                {
                    Type = ArtifactType.Location,
                    Source = ArtifactSource.AppDatabase,
                    Method = RecoveryMethod.RelationalParse,
                    Title = file + " · " + place,
                    TextContent = "Photo " + file + " taken at " + place,
                    SourceApp = "Photos",
                    OriginalPath = Str(r[1]) == null ? file : Str(r[1]) + "/" + file,
                    ContentTimestampUtc = AppleTime(r[4]),
                    Integrity = IntegrityScore.Verified("read from the Photos library database"),
                    Metadata = new Dictionary<string, string>
                    {
                        ["App"] = "Photos",
                        ["Latitude"] = lat.ToString("0.000000", CultureInfo.InvariantCulture),
                        ["Longitude"] = lon.ToString("0.000000", CultureInfo.InvariantCulture),
                        ["Map"] = "https://www.openstreetmap.org/?mlat=" + lat.ToString("0.######", CultureInfo.InvariantCulture)
                            + "&mlon=" + lon.ToString("0.######", CultureInfo.InvariantCulture)
                            + "#map=17/" + lat.ToString("0.######", CultureInfo.InvariantCulture)
                            + "/" + lon.ToString("0.######", CultureInfo.InvariantCulture),
                        ["Photo"] = file,
                        ["In Recently Deleted"] = deleted ? "Yes" : "No",
                    },
                };
            }
            // A table that yielded rows ends the search; ZGENERICASSET is read only when ZASSET
            // gave none.
            if (n > 0) yield break;
        }
    }

    // ---- Reminders ---------------------------------------------------------

    private static IEnumerable<RecoveredArtifact> Reminders(string db, string path, ICollection<string> notes)
    {
        // Finds the reminder table and its title, notes and list columns, then yields one artifact
        // per titled reminder.
        using var cn = Open(db);
        // Reminders have their own table on some releases and share
        // ZREMCDOBJECT on others, so the query reads whichever exists and
        // only the columns it really has.
        bool hasTable = Columns(cn, "ZREMCDREMINDER").Count > 0;
        string from = hasTable ? "ZREMCDREMINDER" : "ZREMCDOBJECT";
        var cols = Columns(cn, from);
        // Throws when none of the title column names exist, since nothing could be listed.
        var titleCol = TitleColumns.FirstOrDefault(cols.Contains)
            ?? throw new InvalidOperationException("Reminders: layout not recognised (no reminder title column).");
        var notesCol = NotesColumns.FirstOrDefault(cols.Contains);
        // On the shared table, only reminder rows (the REMCDReminder entity);
        // on the dedicated layout every row is one.
        string where = "";
        // Without a dedicated table, reminder rows are told apart by entity number.
        if (!hasTable)
        {
            // FirstOrDefault gives 0 when Z_PRIMARYKEY has no REMCDReminder row, which selects the
            // fallback filter on ZLIST.
            var ent = Rows(cn, "SELECT Z_ENT FROM Z_PRIMARYKEY WHERE Z_NAME = 'REMCDReminder'")
                .Select(r => Long(r[0])).FirstOrDefault();
            where = ent > 0 ? $"WHERE r.Z_ENT = {ent}" : "WHERE r.ZLIST IS NOT NULL";
        }
        // List names come from ZREMCDBASELIST when it has ZNAME, else from the reminder table
        // itself when it does, else there are none.
        string? listTable = Columns(cn, "ZREMCDBASELIST").Contains("ZNAME") ? "ZREMCDBASELIST"
            : cols.Contains("ZNAME") ? from : null;
        // The list join is added only when the reminder rows also have ZLIST.
        bool hasLists = listTable != null && cols.Contains("ZLIST");
        int deleted = 0;
        // Optional columns become NULL through C, so the column positions 0 to 8 stay fixed for
        // every layout.
        foreach (var r in Rows(cn, $"SELECT r.{titleCol}, "
            + (notesCol != null ? "r." + notesCol : "NULL") + ", "
            + C(cols, "r.ZDUEDATE") + ", " + C(cols, "r.ZCREATIONDATE") + ",\r\n       "
            + C(cols, "r.ZCOMPLETED") + ", " + C(cols, "r.ZCOMPLETIONDATE") + ", "
            + C(cols, "r.ZMARKEDFORDELETION") + ", " + C(cols, "r.ZFLAGGED") + ",\r\n       "
            + (hasLists ? "l.ZNAME" : "NULL") + "\r\nFROM " + from + " r "
            + (hasLists ? "LEFT JOIN " + listTable + " l ON l.Z_PK = r.ZLIST" : "") + "\r\n" + where))
        {
            var title = Str(r[0]);
            // Rows without a title are skipped without a note.
            if (title == null) continue;
            // This value is the due date (column 2). Creation time is only used as the fallback
            // timestamp below.
            var dueDate = AppleTime(r[2]);
            // ZCOMPLETED 1 marks completion and ZMARKEDFORDELETION 1 marks a reminder deleted on
            // the phone.
            bool completed = Long(r[4]) == 1, gone = Long(r[6]) == 1;
            var meta = new Dictionary<string, string>
            {
                ["App"] = "Reminders",
                ["Kind"] = "Reminder",
                ["List"] = Str(r[8]) ?? "Reminders",
                ["Completed"] = completed ? "Yes" : "No",
            };
            // The due time is shown as "yyyy-MM-dd HH:mm UTC"; reminders without one get no Due
            // entry.
            if (dueDate is { } c) meta["Due"] = c.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
            if (AppleTime(r[5]) is { } done) meta["Completed on"] = done.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
            if (Long(r[7]) == 1) meta["Flagged"] = "Yes";
            // Deleted reminders are still yielded, marked in metadata and counted for the note.
            if (gone) { deleted++; meta["Original deleted"] = "Deleted on the iPhone; Reminders still kept the record when the backup was made"; }
            yield return new RecoveredArtifact
            {
                Type = ArtifactType.CalendarEvent,
                Source = ArtifactSource.AppDatabase,
                Method = RecoveryMethod.RelationalParse,
                Title = title,
                TextContent = string.Join(" · ", new[] { title, Str(r[1]), dueDate is { } due ? "due " + meta["Due"] : null }
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
                SourceApp = "Reminders",
                OriginalPath = path,
                ContentTimestampUtc = dueDate ?? AppleTime(r[3]),
                Integrity = IntegrityScore.Verified("reminder record"),
                Metadata = meta,
            }
            ;
        }
        // Written once, after every reminder row has been read.
        if (deleted > 0) notes.Add($"Reminders: {deleted:N0} deleted reminders were still in the database and are listed as deleted.");
    }

    // ---- Safari bookmarks --------------------------------------------------

    /// <summary>
    /// Safari's Bookmarks.db groups rows by a "parent" id into folders:
    /// "BookmarksBar" is the Favorites bar, "com.apple.ReadingList" the
    /// reading list. The path is shown as "Favorites › folder".
    /// </summary>
    private static (string Path, bool ReadingList) FolderPath(long parent, Dictionary<long, (long? Parent, string? Title)> folders)
    {
        // Walks up from the bookmark's parent, collecting folder titles from the nearest folder up
        // to the root.
        var parts = new List<string>();
        bool reading = false;
        // The walk stops at an unknown folder, at a root with no parent (whose title is not
        // added), or after 64 steps, so a cycle cannot loop forever.
        for (int guard = 0; guard < 64 && folders.TryGetValue(parent, out var f) && f.Parent is { } up; guard++)
        {
            // The reading-list folder sets the flag and adds nothing to the path; "BookmarksBar"
            // and "BookmarksMenu" are renamed.
            if (f.Title == "com.apple.ReadingList") reading = true;
            else if (f.Title is string t) parts.Add(t switch
            {
                "BookmarksBar" => "Favorites",
                "BookmarksMenu" => "Bookmarks Menu",
                _ => t,
            });
            parent = up;
        }
        // Folder "Work" under "BookmarksBar" is collected as Work, Favorites and reversed to
        // "Favorites › Work".
        parts.Reverse();
        return (string.Join(" › ", parts), reading);
    }

    private static IEnumerable<RecoveredArtifact> SafariBookmarks(string db)
    {
        // Loads folders by id, then yields one artifact per bookmark row with a URL, placed by its
        // folder path.
        using var cn = Open(db);
        // Throws when the bookmarks table lacks any of the five named columns; last_modified stays
        // optional.
        var cols = Require(cn, "bookmarks", "Safari bookmarks", "id", "parent", "type", "title", "url");
        var folders = new Dictionary<long, (long? Parent, string? Title)>();
        // A folder whose parent is null or itself gets a null parent, which makes it a root and
        // ends FolderPath's walk there.
        foreach (var r in Rows(cn, "SELECT id, parent, title FROM bookmarks WHERE type = 1"))
            folders[Long(r[0])] = (r[1] == null || Long(r[1]) == Long(r[0]) ? null : Long(r[1]), Str(r[2]));
        // Rows of type 0 with a non-empty URL are the bookmarks; folders were read above as type
        // 1.
        foreach (var r in Rows(cn, "SELECT title, url, parent, " + C(cols, "last_modified")
                                   + " FROM bookmarks WHERE type = 0 AND url IS NOT NULL AND url <> ''"))
        {
            var url = Str(r[1]);
            var (folder, reading) = FolderPath(Long(r[2]), folders);
            // A bookmark without a title is titled by its URL, and its text then shows the URL
            // once.
            var title = Str(r[0]) ?? url;
            var meta = new Dictionary<string, string>
            {
                ["App"] = "Safari", ["Kind"] = reading ? "Reading List" : "Bookmark", ["URL"] = url!,
            };
            if (folder.Length > 0) meta["Folder"] = folder;
            yield return new RecoveredArtifact
            {
                Type = ArtifactType.Url, Source = ArtifactSource.AppDatabase, Method = RecoveryMethod.RelationalParse,
                Title = title!, TextContent = title == url ? url! : title + " · " + url,
                SourceApp = "Safari", OriginalPath = SafariBookmarksDb,
                ContentTimestampUtc = AppleTime(r[3]), Integrity = IntegrityScore.Verified("bookmark record"), Metadata = meta,
            };
        }
    }

    // ---- Shared -------------------------------------------------------------

    private static RecoveredArtifact ChatRecord(string app, string path, string conversation, string body, string kind,
        string? direction, string? sender, DateTimeOffset? when, bool group = false)
    {
        // Builds the message artifact shared by the Viber, LINE, Kik and WeChat readers;
        // Direction, From and Group are added only when known.
        var meta = new Dictionary<string, string> { ["App"] = app, ["Conversation"] = conversation, ["Kind"] = kind };
        if (direction != null) meta["Direction"] = direction;
        if (sender != null) meta["From"] = sender;
        if (group) meta["Group"] = "Yes";
        return new RecoveredArtifact
        {
            Type = ArtifactType.Message,
            Source = ArtifactSource.AppDatabase,
            Method = RecoveryMethod.RelationalParse,
            Title = conversation + ": " + Snip(body),
            TextContent = body,
            SourceApp = app,
            OriginalPath = path,
            ContentTimestampUtc = when,
            Integrity = IntegrityScore.Verified("message record"),
            Metadata = meta,
        };
    }

    /// <summary>Seconds or milliseconds since 1970; null when implausible.</summary>
    private static DateTimeOffset? UnixTime(object? v)
    {
        // Zero, negative and non-numeric values give null.
        double value = Dbl(v);
        if (value <= 0) return null;
        // Values above 1e11 are read as milliseconds, others as seconds; 1.7e9 and 1.7e12 fall
        // around the same moment.
        var t = value > 1e11 ? DateTimeOffset.FromUnixTimeMilliseconds((long)value) : DateTimeOffset.FromUnixTimeSeconds((long)value);
        // Results outside the years 2004 to 2099 are rejected, as in AppleTime.
        return t.Year is <= 2003 or >= 2100 ? null : t;
    }

    /// <summary>The table's column names (empty when the table does not exist).</summary>
    internal static HashSet<string> Columns(SqliteConnection cn, string table)
        => Rows(cn, "SELECT name FROM pragma_table_info('" + table.Replace("'", "''") + "')")
            .Select(r => Str(r[0])!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the table's columns, or throws when the table is missing or lacks any needed column.
    /// </summary>
    private static HashSet<string> Require(SqliteConnection cn, string table, string app, params string[] needed)
    {
        var cols = Columns(cn, table);
        // The message names the app and table; the exception surfaces on the first MoveNext of the
        // calling reader.
        if (cols.Count == 0 || needed.Any(n => !cols.Contains(n)))
            throw new InvalidOperationException(app + ": database layout not recognised (table " + table + " or its columns are missing).");
        return cols;
    }

    /// <summary>The (optionally qualified) column if the table has it, else NULL.</summary>
    internal static string C(HashSet<string> cols, string qualified)
        => cols.Contains(qualified[(qualified.IndexOf('.') + 1)..]) ? qualified : "NULL";

    /// <summary>All rows as column arrays, in column order (BLOBs as byte[]).</summary>
    internal static IEnumerable<object?[]> Rows(SqliteConnection cn, string sql)
    {
        // Rows is lazy, so the command runs only when enumeration starts, and the command and
        // reader live until it ends.
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        SqliteDataReader r;
        // A failing query, such as one on a missing table or column, yields no rows; errors raised
        // later during Read are not caught.
        try { r = cmd.ExecuteReader(); }
        catch (SqliteException) { yield break; }
        using (r)
            while (r.Read())
            {
                var vals = new object?[r.FieldCount];
                // DBNull becomes null; other cells keep the provider's type, such as long, double,
                // string or byte[].
                for (var i = 0; i < vals.Length; i++) vals[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                yield return vals;
            }
    }

    /// <summary>
    /// Empty strings and blobs become null; numbers are converted with the invariant culture.
    /// </summary>
    internal static string? Str(object? v) => v switch
    {
        string s => s.Length == 0 ? null : s,
        byte[] => null,
        null => null,
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Null and blobs read as 0; text goes through Convert.ToInt64, which throws on non-numeric
    /// text.
    /// </summary>
    internal static long Long(object? v) => v is null or byte[] ? 0L : Convert.ToInt64(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike Long, text reads as 0 here, as do null and blobs.
    /// </summary>
    internal static double Dbl(object? v) => v is null or byte[] or string ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the index of the first occurrence of the byte sequence, or -1 when it is absent.
    /// </summary>
    private static int IndexOf(byte[] hay, ReadOnlySpan<byte> needle) => hay.AsSpan().IndexOf(needle);
}
