using System.IO;
using System.Text.RegularExpressions;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;
using GalteNia.Extraction.AppParsers;
using GalteNia.Engine.WhatsApp;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// WhatsApp chat databases from the encrypted msgstore backups (.db.cryptNN), decrypted
/// with the keys supplied.
/// </summary>
internal static partial class WhatsAppBackups
{
    // msgstore-2026-05-28.1.db.crypt12
    [GeneratedRegex(@"msgstore-(\d{4})-(\d{2})-(\d{2})\.(\d+)\.db\.crypt\d+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Dated();

    // msgstore-increment-17-2026-08-05.11.db.crypt15: the increment's number and, when
    // present, the set of the full backup it extends.
    [GeneratedRegex(@"msgstore-increment-(\d+)(?:-(\d{4}-\d{2}-\d{2}\.\d+))?\.db\.crypt\d+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Increment();

    /// <summary>Where a backup sits in its own app's history.</summary>
    /// <remarks>
    /// The set is the date and number of a full backup ("2026-08-05.11"); for an
    /// <em>increment</em> it is that of the full backup it extends, empty when the name
    /// does not carry it, and the part is the increment's number.
    /// </remarks>
    internal static (string Set, bool Increment, int Part) Place(string name)
    {
        // Increment names are tried first, so they always come back with Increment set. For
        // example, "msgstore-increment-17-2026-08-05.11.db.crypt15" gives ("2026-08-05.11", true,
        // 17).
        var inc = Increment().Match(name);
        if (inc.Success)
            return (inc.Groups[2].Success ? inc.Groups[2].Value : "",
                    true, int.Parse(inc.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
        // A name matching neither pattern, such as an undated "msgstore.db.crypt14", gives an
        // empty set, which SetAge treats as unknown.
        var dated = Dated().Match(name);
        return dated.Success
            ? ($"{dated.Groups[1].Value}-{dated.Groups[2].Value}-{dated.Groups[3].Value}.{dated.Groups[4].Value}", false, 0)
            : ("", false, 0);
    }

    /// <returns>
    /// Unknown when the set is empty (renamed file, or an increment without its full
    /// backup's date). Such a set sorts first, as the newest, so nothing is called
    /// deleted by comparing against it.
    /// </returns>
    private static (bool Unknown, DateTimeOffset When) SetAge(string set)
    {
        // MaxValue together with Unknown puts such backups at the head of the order, ahead of
        // every dated set.
        if (set.Length == 0) return (true, DateTimeOffset.MaxValue);
        var parts = set.Split('.');
        // A set whose date does not parse is known but sorts after every dated set.
        if (!DateTimeOffset.TryParseExact(parts[0], "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var day))
            return (false, DateTimeOffset.MinValue);
        // The number after the dot counts as minutes, so same-day sets keep their order. For
        // example, "2026-08-05.11" becomes 2026-08-05 00:11 UTC.
        return (false, day.AddMinutes(parts.Length > 1 && int.TryParse(parts[1],
            System.Globalization.CultureInfo.InvariantCulture, out var minutes) ? minutes : 0));
    }

    /// <summary>
    /// Increments and undated names pass too, since both start with "msgstore".
    /// </summary>
    public static bool IsBackupName(string name) =>
        name.StartsWith("msgstore", StringComparison.OrdinalIgnoreCase)
        && name.Contains(".db.crypt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The contacts backups (wa.db.cryptNN) are kept apart from the chat backups.
    /// </summary>
    public static bool IsContactsBackupName(string name) =>
        name.StartsWith("wa.db.crypt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Which app a stored file belongs to. WhatsApp Business keeps its own tree
    /// (com.whatsapp.w4b, "WhatsApp Business"); everything else is WhatsApp.
    /// </summary>
    public static string AppOf(string path) =>
        path.Contains("com.whatsapp.w4b", StringComparison.OrdinalIgnoreCase)
        || path.Contains("WhatsApp Business", StringComparison.OrdinalIgnoreCase)
            ? "WhatsApp Business"
            : "WhatsApp";

    /// <summary>
    /// When a backup was made.
    /// </summary>
    /// <remarks>
    /// The date in a <c>msgstore-YYYY-MM-DD.N.db.cryptXX</c> name, with its number added as
    /// minutes. When the name carries no date, Unknown is set and the file's own time is used.
    /// </remarks>
    private static (bool Unknown, DateTimeOffset When) Age(Source s)
    {
        // Only the dated full-backup pattern is read here, so increments always fall back to the
        // file's own time. For example, "msgstore-2026-05-28.1.db.crypt12" gives 2026-05-28 00:01
        // UTC.
        var m = Dated().Match(Path.GetFileName(s.DisplayPath));
        if (m.Success && DateTimeOffset.TryParseExact(
                $"{m.Groups[1].Value}-{m.Groups[2].Value}-{m.Groups[3].Value}", "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var day))
            return (false, day.AddMinutes(int.Parse(m.Groups[4].Value,
                System.Globalization.CultureInfo.InvariantCulture)));
        // With no file time either, the age is MinValue and still marked Unknown.
        return (true, s.Modified ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Keys: every value in the request, plus those in any extra key file. All of them
    /// are tried against every backup.
    /// </summary>
    public static List<byte[]> Keys(ExtractionContext ctx, IEnumerable<string>? extraKeyFiles = null)
    {
        // Keys are not deduplicated; each one is tried in turn.
        var keys = new List<byte[]>();
        foreach (var text in ctx.Request.WhatsAppKeys)
        {
            var parsed = WhatsAppKeys.FromText(text);
            if (parsed.IsSuccess) keys.AddRange(parsed.Value);
            else ctx.Warnings.Add("WhatsApp key: " + parsed.Error);
        }
        foreach (var file in extraKeyFiles ?? [])
        {
            // A key file that does not parse adds no keys and no warning.
            var parsed = WhatsAppKeys.FromFile(file);
            if (parsed.IsSuccess) keys.AddRange(parsed.Value);
        }
        return keys;
    }

    /// <param name="DisplayPath">What is shown as the message's origin.</param>
    /// <param name="LocalPath">The encrypted backup on disk.</param>
    public sealed record Source(string DisplayPath, string LocalPath, DateTimeOffset? Modified);

    /// <summary>
    /// Decrypts and reads every chat backup, app by app, and marks what older backups hold
    /// that the newest one does not.
    /// </summary>
    public static async IAsyncEnumerable<RecoveredArtifact> ReadAsync(
        ExtractionContext ctx, IReadOnlyList<Source> backups, IReadOnlyList<byte[]> keys,
        ISqliteRecovery sqlite, Func<string, ContentLocator> attachment,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct,
        IReadOnlyList<Source>? contactBackups = null)
    {
        var wantMessages = ctx.Request.Wants(ArtifactType.Message) || ctx.Request.Wants(ArtifactType.MessengerChat);
        var wantCalls = ctx.Request.Wants(ArtifactType.CallLog);
        // With no backups, or neither messages nor calls wanted, nothing is decrypted.
        if (backups.Count == 0 || (!wantMessages && !wantCalls)) yield break;

        // Comparisons never cross apps; WhatsApp and WhatsApp Business are judged against their
        // own newest set.
        foreach (var app in backups.GroupBy(b => AppOf(b.DisplayPath)))
        {
            // Newest set first; within a set the full backup before its increments.
            var chats = app
                .Select(b => (Source: b, Place: Place(Path.GetFileName(b.DisplayPath))))
                .OrderByDescending(x => SetAge(x.Place.Set).Unknown)
                .ThenByDescending(x => SetAge(x.Place.Set).When).ThenBy(x => x.Place.Increment)
                .ThenBy(x => x.Place.Part)
                .ThenByDescending(x => x.Source.Modified)
                .ToList();
            // Compare sets, not individual backups: a full backup and its increments belong together.
            var newestSet = chats.Count > 0 ? chats[0].Place.Set : "";
            // Unless newestFull becomes true, nothing is marked as probably deleted.
            bool newestFull = false, anyIncrement = false;
            // Every identity held by the newest set, full backup and increments alike.
            var newestSetIdentities = new HashSet<string>(StringComparer.Ordinal);
            string? newestName = null; // the newest set's full backup, once it has opened
            bool any = false;
            // The first backup holding an identity reports it. Because the newest set comes first,
            // a record still in the newest set is reported from there and never marked deleted.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The same freed row found in several backups is reported once.
            var carvedPreviews = new HashSet<string>(StringComparer.Ordinal);
            int opened = 0, messages = 0, calls = 0, recoveredByCompare = 0, fromFreeSpace = 0;
            var openFailures = new List<string>();
            string? contactsDb = null, missingContacts = null;

            // Contacts first, so chats show names: this app's newest contacts backup.
            var contactsSource = contactBackups?
                .Where(c => AppOf(c.DisplayPath) == app.Key)
                .OrderByDescending(c => c.Modified)
                .FirstOrDefault();
            // If the contacts backup fails to decrypt, the chats are still read, but without
            // names.
            if (contactsSource is not null)
            {
                // Each decrypted copy gets a fresh name, so no copy overwrites another in the
                // working directory.
                var contactsPath = Path.Combine(ctx.WorkingDirectory,
                    "wa-contacts-" + Guid.NewGuid().ToString("N") + ".db");
                var contacts = await WhatsAppBackupCrypto.DecryptAsync(contactsSource.LocalPath, keys, contactsPath, ct)
                    .ConfigureAwait(false);
                if (contacts.IsSuccess) contactsDb = contactsPath;
                else missingContacts = Path.GetFileName(contactsSource.DisplayPath);
            }

            try
            {
                foreach (var (source, place) in chats)
                {
                    ct.ThrowIfCancellationRequested();
                    var fileName = Path.GetFileName(source.DisplayPath);
                    if (place.Increment) anyIncrement = true;

                    // This file is deleted in the finally below, also on failure, continue or
                    // cancellation.
                    string working = Path.Combine(ctx.WorkingDirectory,
                        "wa-" + Guid.NewGuid().ToString("N") + ".db");
                    try
                    {
                        var decrypted = await WhatsAppBackupCrypto.DecryptAsync(source.LocalPath, keys, working, ct)
                            .ConfigureAwait(false);
                        if (decrypted.IsFailure) { openFailures.Add($"{fileName}: {decrypted.Error}"); continue; }
                        opened++;

                        var warnings = new List<string>();
                        List<WhatsAppRecord> records;
                        try
                        {
                            // The list is built here because C# allows no yield inside a try that
                            // has a catch. It also has to be complete before its identities enter
                            // newestSetIdentities.
                            records = AndroidWhatsAppParser.Parse(working, app.Key, source.DisplayPath,
                                contactsDb, attachment, warnings).ToList();
                        }
                        catch (Exception x) when (x is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
                        {
                            openFailures.Add($"{fileName}: decrypted, but its database could not be read ({x.Message})");
                            continue;
                        }
                        // When the newest set is empty (unknown), every backup with an unknown set
                        // counts as newest.
                        bool isNewest = place.Set == newestSet;
                        if (isNewest)
                        {
                            // Within a set the full backup comes before its increments, so the
                            // whole newest set is collected before any older set is compared.
                            newestSetIdentities.UnionWith(records.Select(r => r.Identity));
                            if (!place.Increment)
                            {
                                newestFull = true;
                                newestName = fileName;
                            }
                        }
                        // Parser warnings are taken only from the first backup that parsed, so
                        // they are not repeated once per backup.
                        if (!any)
                        {
                            any = true;
                            foreach (var warning in warnings) ctx.Warnings.Add(warning);
                        }
                        var backupAge = Age(source);
                        foreach (var (artifact, identity) in records)
                        {
                            // An identity is consumed even when its type is not wanted.
                            if (!seen.Add(identity)
                                || !(artifact.Type == ArtifactType.Message ? wantMessages : wantCalls)) continue;

                            var meta = new Dictionary<string, string>(artifact.Metadata)
                            {
                                ["Backup"] = fileName, ["Backup format"] = decrypted.Value.Format,
                            };
                            // In an older backup but not in the newest full one: probably deleted
                            // there, as comparison evidence.
                            if (!isNewest && newestFull && !newestSetIdentities.Contains(identity))
                            {
                                // Needs the newest full backup to have opened; increments alone
                                // hold only changes, so absence from them proves nothing.
                                recoveredByCompare++;
                                meta["Original deleted"] =
                                    $"Probably: it is in the older backup {fileName} but not in the newest one ({newestName})"
                                  + $" — deleted on the phone, or its chat cleared, after {(backupAge.Unknown ? "that backup was made" : backupAge.When.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))}";
                            }
                            if (artifact.Type == ArtifactType.Message) messages++; else calls++;
                            yield return artifact with { Metadata = meta };
                        }

                        // Deleted records still held in the decrypted database's free space.
                        if (wantMessages && sqlite is not null)
                        {
                            // Carved rows are always reported as messages, so carving runs only
                            // when messages are wanted.
                            await foreach (var carved in sqlite.CarveDeletedAsync(working, ct).ConfigureAwait(false))
                            {
                                var preview = RowInterpreter.Preview(null, carved.Values, null);
                                // Rows with no readable text are dropped before the preview is
                                // recorded.
                                if (!RowInterpreter.HasReadableText(carved.Values) || !carvedPreviews.Add(preview)) continue;
                                fromFreeSpace++;
                                yield return new RecoveredArtifact
                                {
                                    Type = ArtifactType.Message,
                                    Source = ArtifactSource.SqliteDeletedRow,
                                    Method = carved.Method,
                                    Title = app.Key + " deleted record · " + (carved.SourceTableGuess ?? "record"),
                                    TextContent = preview,
                                    SourceApp = app.Key,
                                    OriginalPath = source.DisplayPath,
                                    Integrity = carved.Integrity,
                                    Metadata = new Dictionary<string, string>
                                    {
                                        ["App"] = app.Key,
                                        ["Backup"] = fileName,
                                        ["Recovered from"] = "Free space inside the decrypted backup's database",
                                        ["Original deleted"] = "Deleted record still held in the backup's free space",
                                    },
                                };
                            }
                        }
                    }
                    finally
                    {
                        // SQLite may leave -wal, -shm and -journal files beside the database.
                        // Delete errors are swallowed so that cleanup cannot replace the real
                        // outcome.
                        foreach (var leftover in new[] { working, working + "-wal", working + "-shm", working + "-journal" })
                            { try { File.Delete(leftover); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                    }
                }
            }
            finally
            {
                // The contacts copy lives until every chat backup of this app has been parsed,
                // since each parse reads it.
                if (contactsDb is not null)
                    foreach (var leftover in new[] { contactsDb, contactsDb + "-wal", contactsDb + "-shm", contactsDb + "-journal" })
                        { try { File.Delete(leftover); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }

            // The summary is given only when at least one backup opened; otherwise only the
            // failures below are reported.
            if (opened > 0)
            {
                ctx.Warnings.Add(
                    $"{app.Key}: {opened} of {chats.Count} chat backup(s) opened with the key — {messages:N0} messages and {calls:N0} calls"
                    + $"{(recoveredByCompare > 0 ? $", of which {recoveredByCompare:N0} are only in older backups (listed as probably deleted)" : "")}"
                    + $"{(fromFreeSpace > 0 ? $"; {fromFreeSpace:N0} deleted records rebuilt from the backups' free space" : "")}.");
            }

            // This is shown only when older sets exist that could have been compared.
            if (opened > 0 && !newestFull && chats.Any(chat => chat.Place.Set != newestSet))
                ctx.Warnings.Add($"{app.Key}: the newest backup's full copy is not here (or did not open) — only its incremental parts"
                    + $" — so messages are listed but none is called deleted by comparing backups.");
            if (anyIncrement)
                ctx.Warnings.Add($"{app.Key}: incremental backups (msgstore-increment-…) hold only what changed since their full backup; they were read with it, and a message missing from them is not taken as deleted.");
            if (opened > 0 && missingContacts is not null)
                ctx.Warnings.Add($"{app.Key}: its contacts backup ({missingContacts}) did not open with the key, so chats show phone numbers instead of names.");
            // Only the first five failures are listed; the rest are counted.
            foreach (var failure in openFailures.Take(5))
                ctx.Warnings.Add($"{app.Key} backup {failure}");
            if (openFailures.Count > 5)
                ctx.Warnings.Add($"{app.Key}: {openFailures.Count - 5} more backup(s) could not be opened.");
        }
    }
}
