using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Engine.WhatsApp;
using GalteNia.Extraction.AppParsers;

namespace GalteNia.Extraction.Extractors;

/// <summary>WhatsApp and WhatsApp Business chat backups. The phone writes its chat history to
/// encrypted backup files (<c>msgstore*.db.crypt*</c>). Each one that opens with a supplied key
/// is decrypted, parsed, and compared against the newest backup.</summary>
internal static partial class WhatsAppBackups
{
    /// <summary>One backup file: where it was found, where its copy lies, and when it was last written.</summary>
    public sealed record Source(string DisplayPath, string LocalPath, DateTimeOffset? Modified);

    [GeneratedRegex(@"msgstore-(\d{4})-(\d{2})-(\d{2})\.(\d+)\.db\.crypt\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Dated();

    /// <summary>Recognises a chat backup by its file name alone.</summary>
    public static bool IsBackupName(string name)
        => name.StartsWith("msgstore", StringComparison.OrdinalIgnoreCase)
           && name.Contains(".db.crypt", StringComparison.OrdinalIgnoreCase);

    /// <summary>The other thing the same app writes: its contacts database — a WhatsApp number
    /// is a phone number, so without this an encrypted chat is a list of phone numbers.</summary>
    public static bool IsContactsBackupName(string name)
        => name.StartsWith("wa.db.crypt", StringComparison.OrdinalIgnoreCase);

    public static string AppOf(string path)
        => path.Contains("com.whatsapp.w4b", StringComparison.OrdinalIgnoreCase)
        || path.Contains("WhatsApp Business", StringComparison.OrdinalIgnoreCase)
            ? "WhatsApp Business"
            : "WhatsApp";

    private static (bool Undated, DateTimeOffset When) Age(Source s)
    {
        // The date comes from the file name, not the file system. The trailing number is added as
        // minutes, so "msgstore-YYYY-MM-DD.3.db.crypt14" means midnight UTC of that day plus 3
        // minutes. That number orders backups that share a day.
        var m = Dated().Match(Path.GetFileName(s.DisplayPath));
        // A name that does not match the pattern, or has an impossible date, is Undated and falls
        // back to Modified.
        return m.Success && DateTimeOffset.TryParseExact(
                $"{m.Groups[1].Value}-{m.Groups[2].Value}-{m.Groups[3].Value}", "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)
            ? (false, when.AddMinutes(int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture)))
            : (true, s.Modified ?? DateTimeOffset.MinValue);
    }

    public static List<byte[]> Keys(ExtractionContext ctx, IEnumerable<string>? extraKeyFiles = null)
    {
        var keys = new List<byte[]>();
        foreach (var text in ctx.Request.WhatsAppKeys)
        {
            // One text may hold several keys, so all of them are added. A text that fails is
            // reported but does not stop the others.
            var k = WhatsAppKeys.FromText(text);
            if (k.IsSuccess) keys.AddRange(k.Value);
            else ctx.Warnings.Add($"WhatsApp key: {k.Error}");
        }
        foreach (var file in extraKeyFiles ?? [])
        {
            // Key files that fail to load are skipped without a warning, unlike pasted keys.
            var k = WhatsAppKeys.FromFile(file);
            if (k.IsSuccess) keys.AddRange(k.Value);
        }
        // Keys keep their input order, and duplicates are not removed.
        return keys;
    }

    /// <summary>Decrypts and reads every backup of each app, newest first. A record found only in an
    /// older backup, not in the newest one, is listed as probably deleted.</summary>
    public static async IAsyncEnumerable<RecoveredArtifact> ReadAsync(
        ExtractionContext ctx, IReadOnlyList<Source> backups, IReadOnlyList<byte[]> keys,
        ISqliteRecovery? sqlite, Func<string, ContentLocator?> attachment,
        [EnumeratorCancellation] CancellationToken ct,
        IReadOnlyList<Source>? contactBackups = null)
    {
        var wantMessages = ctx.Request.Wants(ArtifactType.Message);
        var wantCalls = ctx.Request.Wants(ArtifactType.CallLog);
        // With no backups, or neither messages nor calls requested, nothing is decrypted at all.
        if (backups.Count == 0 || (!wantMessages && !wantCalls))
            yield break;

        foreach (var app in backups.GroupBy(b => AppOf(b.DisplayPath)))
        {
            // Undated backups sort ahead of dated ones, so the plain file without a date in its
            // name becomes the newest baseline. Among undated files the later Modified wins, and a
            // missing Modified counts as MinValue and sorts last. Dated files follow, latest
            // first.
            var all = app.OrderByDescending(b => Age(b).Undated)
                         .ThenByDescending(b => Age(b).When).ToList();
            HashSet<string>? newestIds = null;
            string? newest = null;
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            var seenDeleted = new HashSet<string>(StringComparer.Ordinal);
            int openedBackups = 0, messagesFound = 0, callsFound = 0, deletedOlder = 0,
                deletedFromFreeSpace = 0;
            var failures = new List<string>();
            string? decryptedContacts = null, contactsName = null;

            // The app's contacts database, most recent backup first: read before the chats so
            // names can be resolved while the chats are rebuilt. A contacts backup the key does
            // not open is skipped, not failed — the chats are still worth reading.
            var contacts = contactBackups?.Where(c => AppOf(c.DisplayPath) == app.Key)
                .OrderByDescending(c => c.Modified).FirstOrDefault();
            if (contacts is not null)
            {
                var target = Path.Combine(ctx.WorkingDirectory, "wa-contacts-" + Guid.NewGuid().ToString("N") + ".db");
                // Every supplied key is offered to the contacts file, just as for the chats.
                if ((await WhatsAppBackupCrypto.DecryptAsync(
                        contacts.LocalPath, keys, target, ct).ConfigureAwait(false)).IsSuccess)
                    decryptedContacts = target;
                else
                    contactsName = Path.GetFileName(contacts.DisplayPath);
            }

            try
            {
                // One failed file is recorded, not fatal: the operator learns which backup is
                // missing from the evidence and why, and the rest still comes out.
                foreach (var backup in all)
                {
                    ct.ThrowIfCancellationRequested();
                    var name = Path.GetFileName(backup.DisplayPath);
                    // Each backup gets its own random file name, so copies from earlier iterations
                    // or other apps never clash in the working folder.
                    var file = Path.Combine(ctx.WorkingDirectory, "wa-" + Guid.NewGuid().ToString("N") + ".db");
                    try
                    {
                        var decrypted = await WhatsAppBackupCrypto.DecryptAsync(
                            backup.LocalPath, keys, file, ct).ConfigureAwait(false);
                        // The continue still runs the finally below, so a partly written decrypted
                        // file is removed.
                        if (decrypted.IsFailure) { failures.Add($"{name}: {decrypted.Error}"); continue; }
                        openedBackups++;
                        var opened = new List<string>();
                        List<WhatsAppRecord> records;
                        try
                        {
                            records = AndroidWhatsAppParser.Parse(file, app.Key, backup.DisplayPath,
                                    decryptedContacts, attachment, opened).ToList();
                        }
                        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
                        {
                            // A key can produce output that is not a valid database. This message
                            // records that the decryption step itself worked.
                            failures.Add($"{name}: decrypted, but its database could not be read ({ex.Message})");
                            continue;
                        }
                        // The first backup that opens is the newest one: the baseline every older
                        // backup is compared against. Its parser notes are reported once.
                        var isNewest = newestIds is null;
                        if (isNewest)
                        {
                            // The baseline holds every record in the newest backup, including
                            // types not asked for. This keeps the deleted test independent of the
                            // request filter.
                            newestIds = records.Select(r => r.Identity).ToHashSet(StringComparer.Ordinal);
                            newest = name;
                            // Parser notes are reported only for the baseline, so the same note
                            // from older backups does not repeat.
                            foreach (var note in opened) ctx.Warnings.Add(note);
                        }
                        var backupAge = Age(backup);
                        // Only what nothing has reported yet: a chat in the newest backup and an older
                        // one is ONE finding.
                        foreach (var (row, value) in records)
                        {
                            // A row is marked seen before the type filter. So a message or call
                            // skipped here is also skipped in every older backup, and nothing is
                            // reported twice.
                            if (!seenIds.Add(value)) continue;
                            if (row.Type == ArtifactType.Message ? !wantMessages : !wantCalls) continue;
                            var metadata = new Dictionary<string, string>(row.Metadata)
                            {
                                ["Backup"] = name, ["Backup format"] = decrypted.Value.Format,
                            };
                            // newestIds is set when the first backup parses, so it is never null
                            // here. Only rows from an older backup that are missing from the
                            // baseline are marked as probably deleted.
                            if (!isNewest && !newestIds!.Contains(value))
                            {
                                deletedOlder++;
                                metadata["Original deleted"] = "Probably: it is in the older backup " + name
                                    + $" but not in the newest one ({newest}) — deleted on the phone, or its chat cleared, "
                                    + $"after {(backupAge.Undated ? "that backup was made" : backupAge.When.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))}";
                            }
                            // The counters include only rows actually yielded, so they match the
                            // findings list.
                            if (row.Type == ArtifactType.Message) messagesFound++; else callsFound++;
                            yield return row with { Metadata = metadata };
                        }

                        // Deleted records still held in the free space of the decrypted database.
                        if (wantMessages && sqlite is not null)
                        {
                            await foreach (var carvedRow in sqlite.CarveDeletedAsync(file, ct)
                                                                  .ConfigureAwait(false))
                            {
                                // The preview is built before the readability check so the same
                                // text can serve as both the dedupe key and the displayed content.
                                var text = RowInterpreter.Preview(null, carvedRow.Values, null);
                                if (!RowInterpreter.HasReadableText(carvedRow.Values)) continue;
                                // Carved rows are matched on their preview text across all backups
                                // of the app. Two different deleted records with identical text
                                // are reported once.
                                if (!seenDeleted.Add(text)) continue; // also in an older backup's rebuild
                                deletedFromFreeSpace++;
                                yield return new RecoveredArtifact
                                {
                                    Type = ArtifactType.Message,
                                    Source = ArtifactSource.SqliteDeletedRow,
                                    Method = carvedRow.Method,
                                    Title = $"{app.Key} deleted record · {carvedRow.SourceTableGuess ?? "record"}",
                                    TextContent = text, SourceApp = app.Key, OriginalPath = backup.DisplayPath,
                                    Integrity = carvedRow.Integrity,
                                    Metadata = new Dictionary<string, string>
                                    {
                                        ["App"] = app.Key, ["Backup"] = name,
                                        ["Recovered from"] = "Free space inside the decrypted backup's database",
                                        ["Original deleted"] = "Deleted record still held in the backup's free space",
                                    },
                                };
                            }
                        }
                    }
                    finally
                    {
                        // The decrypted database leaves the working folder once read.
                        foreach (var f in new[] { file, file + "-wal", file + "-shm", file + "-journal" })
                            try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                }
            }
            finally
            {
                // The contacts database is removed only after every chat backup has been parsed,
                // because each parse reads names from it.
                if (decryptedContacts is not null)
                    foreach (var f in new[] { decryptedContacts, decryptedContacts + "-wal",
                                              decryptedContacts + "-shm", decryptedContacts + "-journal" })
                        try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            // Headline summary naming every counter, so readers never have to add them together.
            if (openedBackups > 0)
                ctx.Warnings.Add(
                    $"{app.Key}: {openedBackups} of {all.Count} chat backup(s) opened with the key — {messagesFound:N0} messages and {callsFound:N0} calls"
                    + (deletedOlder > 0 ? $", of which {deletedOlder:N0} are only in older backups (listed as probably deleted)" : "")
                    + (deletedFromFreeSpace > 0 ? $"; {deletedFromFreeSpace:N0} deleted records rebuilt from the backups' free space" : "")
                    + ".");
            // The contacts warning is only useful when some chat was read, because it explains why
            // the chats show phone numbers.
            if (openedBackups > 0 && contactsName is not null)
                ctx.Warnings.Add(
                    $"{app.Key}: its contacts backup ({contactsName}) did not open with the key, so chats show phone numbers instead of names.");
            // At most five failures are named. The rest are only counted, which keeps the warnings
            // readable when many backups use another key.
            foreach (var f in failures.Take(5)) ctx.Warnings.Add($"{app.Key} backup {f}");
            if (failures.Count > 5) ctx.Warnings.Add($"{app.Key}: {failures.Count - 5} more backup(s) could not be opened.");
        }
    }
}
