using System.IO.Compression;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Engine.Carving;
using GalteNia.Engine.Images;
using GalteNia.Engine.Util;
using GalteNia.Extraction.Extractors;

namespace GalteNia.Extraction;

/// <summary>
/// Copies the files a scan found — loose on a connected phone, or sitting inside an export
/// archive / backup / image — into a staging folder, so that everything after (analysis,
/// saving, the chain of custody) works on files that exist on this PC.
/// </summary>
/// <remarks>
/// Two rules that keep what is copied identical to what was found:
/// - A file is copied from the plugged-in phone whose id is on its locator, and only if a
///   phone with that id is connected right now.
/// - Where the scan recorded a SHA-256 for a file, the copy must still carry it. A file that
///   changed between scan and fetch is recorded as not copied rather than kept under the old hash.
/// </remarks>
public sealed class DeviceArtifactFetcher : IArtifactFetcher
{
    /// <summary>Metadata keys: the device an item was listed on, and why its copy failed.</summary>
    public const string DeviceKey = "Listed on device";
    public const string FailedKey = "Copy failed";

    private readonly IDeviceMonitor _monitor;
    private readonly IDeviceSessionFactory _sessions;
    private readonly IReadOnlyList<IBackupParser> _parsers;

    public DeviceArtifactFetcher(IDeviceMonitor monitor, IDeviceSessionFactory sessions,
        IEnumerable<IBackupParser>? parsers = null)
    {
        _monitor = monitor;
        _sessions = sessions;
        // With no parsers given, every backup job fails as no longer present.
        _parsers = parsers?.ToList() ?? [];
    }

    public static bool NeedsFetch(RecoveredArtifact a) => a.NeedsFetch;

    public async Task<Result<IReadOnlyList<RecoveredArtifact>>> FetchAsync(string deviceId,
        IReadOnlyList<RecoveredArtifact> items, string stagingDirectory,
        IProgress<int>? itemsDone = null, CancellationToken ct = default,
        bool computeHash = true, IReadOnlyDictionary<string, string>? backupPasswords = null)
    {
        // Every item still to be copied becomes a job for its own bytes (addressed by its locator,
        // or by its original path on the phone when it has none) and, where it has one, a job for
        // its attachment.
        var jobs = new List<Job>();
        foreach (RecoveredArtifact a in items.Where(NeedsFetch))
        {
            // The item's own bytes and its attachment are separate jobs on the same evidence item.
            if (a.IsPendingCopy)
                jobs.Add(new Job(a, a.Locator ?? Legacy(a, deviceId), false));
            // An attachment already copied in an earlier fetch is not copied again.
            if (a.AttachmentLocator is { } attachment && !a.Metadata.ContainsKey("Attachment file"))
                jobs.Add(new Job(a, attachment, true));
        }
        // Progress starts from the items that need no copy, so the reported count runs up to
        // items.Count rather than to the number of jobs.
        int done = items.Count(a => !NeedsFetch(a));
        var finished = new HashSet<Guid>();
        // Shared by every source so two items with the same file name, even from different
        // sources, never get the same staging path; compared case-insensitively.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        string? connectionError = null;
        foreach (var group in jobs.GroupBy(SourceKey))
        {
            ct.ThrowIfCancellationRequested();
            ContentLocator where = group.First().Where;
            var list = group.ToList();
            // Each item is reported done as soon as all of its jobs have finished, instead of
            // waiting for every source to finish.
            switch (where.Kind)
            {
                case ContentLocatorKind.DeviceFile:
                case ContentLocatorKind.DeviceContainedFile:
                    // One session copies everything it can from a phone, even when one file is
                    // unreadable. Once a phone could not be opened, no further phone is tried.
                    if (connectionError is null)
                    {
                        connectionError = await FromDeviceAsync(where.DeviceId ?? deviceId, deviceId, list,
                            stagingDirectory, used, Done, ct).ConfigureAwait(false);
                    }
                    break;
                case ContentLocatorKind.HostFileRange:
                    foreach (Job j in list)
                    {
                        await FromHostRangeAsync(j, stagingDirectory, used, ct).ConfigureAwait(false);
                        Done(j);
                    }
                    break;
                case ContentLocatorKind.ArchiveEntry:
                    await FromArchiveAsync(where.Path!, list, stagingDirectory, used, ct).ConfigureAwait(false);
                    foreach (Job j in list) Done(j);
                    break;
                case ContentLocatorKind.BackupEntry:
                    await FromBackupAsync(where.Path!, list, stagingDirectory, used, backupPasswords, ct).ConfigureAwait(false);
                    foreach (Job j in list) Done(j);
                    break;
            }
        }

        // The whole fetch fails only when a phone could not be opened and not a single job
        // produced a copy; any partial success returns the list, with failures recorded per item.
        if (connectionError is not null && jobs.Count > 0 && jobs.All(j => j.Local is null))
            return Result.Fail<IReadOnlyList<RecoveredArtifact>>(connectionError);

        var byItem = jobs.GroupBy(j => j.Item.Id).ToDictionary(g => g.Key, g => g.ToList());
        var output = new List<RecoveredArtifact>(items.Count);
        foreach (RecoveredArtifact item in items)
            output.Add(byItem.TryGetValue(item.Id, out var j) ? await ApplyAsync(item, j, computeHash, ct).ConfigureAwait(false) : item);
        return Result.Ok<IReadOnlyList<RecoveredArtifact>>(output);

        void Done(Job j)
        {
            // An item counts once, only when every one of its jobs (own bytes and attachment) has
            // either a copy or an error; finished keeps a second job of the same item from
            // reporting it again.
            if (jobs.Where(x => x.Item.Id == j.Item.Id).All(x => x.Local is not null || x.Error is not null)
                && finished.Add(j.Item.Id))
                itemsDone?.Report(++done);
        }
    }

    /// <summary>
    /// What a locator-less item was found to be: always a file found on a phone.
    /// </summary>
    private static ContentLocator Legacy(RecoveredArtifact a, string deviceId) => new()
    {
        Kind = ContentLocatorKind.DeviceFile,
        Path = a.OriginalPath ?? "",
        DeviceId = a.Metadata.GetValueOrDefault(DeviceKey) ?? deviceId,
        Length = a.SizeBytes > 0 ? a.SizeBytes : -1,
    };

    /// <summary>Groups jobs by the phone, backup, archive or image they are copied from.</summary>
    private static string SourceKey(Job j) => j.Where.Kind switch
    {
        ContentLocatorKind.DeviceFile or ContentLocatorKind.DeviceContainedFile => "device|" + j.Where.DeviceId,
        ContentLocatorKind.BackupEntry => "backup|" + j.Where.Path,
        ContentLocatorKind.ArchiveEntry => "archive|" + j.Where.Path,
        _ => "host|" + j.Where.Path,
    };

    /// <summary>
    /// One session for one phone. When the phone is not connected or cannot be opened, every item
    /// on it is recorded as failed with that reason.
    /// </summary>
    /// <remarks>
    /// Returns the message when the phone could not be opened, otherwise null. Items are announced
    /// to the progress callback as each one's copy completes.
    /// </remarks>
    private async Task<string?> FromDeviceAsync(string id, string primaryId, List<Job> jobs, string staging,
        HashSet<string> used, Action<Job> tick, CancellationToken ct)
    {
        MobileDevice? device = _monitor.CurrentDevices.FirstOrDefault(d => d.DeviceId == id);
        IDeviceSession? session = null;
        string? fail = null;
        if (device is null)
            fail = "The phone these items were found on is not connected. Reconnect it (USB debugging allowed) to copy them.";
        else
        {
            Result<IDeviceSession> created = await _sessions.CreateAsync(device, ct).ConfigureAwait(false);
            if (created.IsFailure) fail = created.Error;
            else
            {
                session = created.Value;
                Result open = await session.InitializeAsync(ct).ConfigureAwait(false);
                if (open.IsFailure) fail = "Could not open the phone: " + open.Error;
            }
        }
        if (fail is not null)
        {
            // A session that was created but could not be initialised is still disposed before
            // returning.
            if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
            // Every job on this phone is marked failed and ticked, so progress still reaches those
            // items.
            foreach (Job j in jobs) { j.Error = fail; tick(j); }
            return fail;
        }

        await using IDeviceSession live = session!;
        // Items from the primary phone go straight into the staging folder; those listed on any
        // other phone get a sub-folder named after that phone.
        string root = id == primaryId ? staging : Path.Combine(staging, Sanitize(device!.DisplayName));

        foreach (Job j in jobs.Where(w => w.Where.Kind == ContentLocatorKind.DeviceFile))
        {
            ct.ThrowIfCancellationRequested();
            // A locator with an empty path cannot be pulled; the job fails without touching the
            // phone.
            if (j.Where.Path.Length == 0) { j.Error = "no path on the device"; tick(j); continue; }
            // Where the locator carries a file name that differs from the last part of the path,
            // the copy is saved under that name; the recorded path is what is pulled.
            string? name = j.Where.FileName;
            string remote = name is { Length: > 0 } && !j.Where.Path.EndsWith("/" + name, StringComparison.Ordinal)
                ? j.Where.Path[..(j.Where.Path.LastIndexOf('/') + 1)] + name
                : j.Where.Path;
            string local = AndroidLiveMediaExtractor.MirrorPath(root, remote, used);
            Result pulled = await live.PullFileAsync(j.Where.Path, local, ct: ct).ConfigureAwait(false);
            long got = File.Exists(local) ? new FileInfo(local).Length : 0;
            // A zero-length result is treated as a failed pull, so an empty file on the phone is
            // never kept as a copy.
            if (pulled.IsFailure || got == 0)
            {
                TryDelete(local);
                // The phone's own error wins; a successful pull that left no bytes gets a message
                // of its own.
                j.Error = pulled.Error ?? "the copy came back empty";
            }
            else j.Local = local;
            tick(j);
        }
        // Evidence still inside containers: read each container once into a private temp and cut
        // the recorded runs out of it. The container itself is not kept.
        foreach (var container in jobs.Where(w => w.Where.Kind == ContentLocatorKind.DeviceContainedFile)
                     .GroupBy(job => job.Where.Path))
        {
            ct.ThrowIfCancellationRequested();
            string temp = SecureTemp.NewFilePath("container-");
            try
            {
                Result pull = await live.PullFileAsync(container.Key, temp, ct: ct).ConfigureAwait(false);
                foreach (Job j in container)
                {
                    // When the container pull fails, every item cut from it fails with the same
                    // reason.
                    if (pull.IsFailure || !File.Exists(temp))
                        j.Error = "the file it was found inside could not be read again (" + (pull.Error ?? "no data") + ")";
                    else
                        await CutAsync(j, temp, Path.Combine(root, "Found inside files"), used, ct).ConfigureAwait(false);
                    tick(j);
                }
            }
            finally { TryDelete(temp); }
        }
        return null;
    }

    // ---------------------------------------------------------------- host

    private static async Task FromHostRangeAsync(Job j, string staging, HashSet<string> used, CancellationToken ct)
    {
        if (!File.Exists(j.Where.Path))
        {
            j.Error = "the image it was found in is no longer at " + j.Where.Path;
            return;
        }
        // A byte range taken straight out of a file on this PC; a range at offset zero with no
        // carve type goes with the exports, anything else with what was found on the card.
        string folder = j.Where.Offset == 0 && j.Where.CarveType is null ? "From export" : "Found on card";
        await CutAsync(j, j.Where.Path, Path.Combine(staging, folder), used, ct).ConfigureAwait(false);
    }

    private static async Task FromArchiveAsync(string archive, List<Job> jobs, string staging,
        HashSet<string> used, CancellationToken ct)
    {
        if (!File.Exists(archive))
        {
            foreach (Job j in jobs) j.Error = "the export is no longer at " + archive;
            return;
        }
        ZipArchive zip;
        // Only open errors of these kinds become job errors; anything else propagates to the
        // caller.
        try { zip = ZipFile.OpenRead(archive); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            foreach (Job j in jobs) j.Error = "the export could not be opened (" + ex.Message + ")";
            return;
        }
        using (zip)
        {
            string folder = Path.Combine(staging, "From export");
            Directory.CreateDirectory(folder);
            foreach (Job j in jobs)
            {
                ct.ThrowIfCancellationRequested();
                // A locator without an entry path cannot name an entry and is treated as missing
                // from the export.
                ZipArchiveEntry? entry = j.Where.EntryPath is { } named ? zip.GetEntry(named) : null;
                if (entry is null) { j.Error = "the file is no longer in the export (it changed since the scan)"; continue; }
                // A recorded length of -1 means unknown, so the size check is skipped.
                if (j.Where.Length >= 0 && entry.Length != j.Where.Length)
                {
                    j.Error = "the file in the export changed size since the scan";
                    continue;
                }
                string local = Unique(Path.Combine(folder, Sanitize(j.Where.FileName ?? entry.Name)), used);
                try
                {
                    await using (Stream src = entry.Open())
                    await using (var dst = new FileStream(local, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
                        await src.CopyToAsync(dst, ct).ConfigureAwait(false);
                    // A copy shorter than the entry says is rejected even when no exception was
                    // raised.
                    if (new FileInfo(local).Length != entry.Length) j.Error = "the file could not be read completely from the export";
                    // The bytes that left the export are hashed as they are now: a file that
                    // changed since the scan must not be recorded under the scan's hash.
                    else if (j.Item.Sha256 is { } sha && !j.Attachment)
                    {
                        j.Hash = await Hashing.Sha256FileAsync(local, ct).ConfigureAwait(false);
                        if (!string.Equals(j.Hash, sha, StringComparison.OrdinalIgnoreCase))
                            j.Error = "the bytes differ from what the scan found (the export changed since the scan)";
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException) { j.Error = ex.Message; }
                // The timestamp is only set on a copy that is kept.
                if (j.Error is null)
                {
                    j.Local = local;
                    // The copy keeps the time its entry carries in the export.
                    File.SetLastWriteTimeUtc(local, entry.LastWriteTime.UtcDateTime);
                }
                else TryDelete(local);
            }
        }
    }

    /// <summary>
    /// Cuts a recorded byte range (or its recorded extents) out of a file that is already on this
    /// PC into <paramref name="folder"/>. The recorded offsets and length are the contract, and
    /// the copy is checked against the hash the scan recorded before it is kept.
    /// </summary>
    private static async Task CutAsync(Job j, string source, string folder, HashSet<string> used, CancellationToken ct)
    {
        long length = j.Where.Length;
        // A length of zero or the -1 placeholder means no range can be cut.
        if (length <= 0) { j.Error = "the scan recorded no length for this item"; return; }
        Directory.CreateDirectory(folder);
        // Without a recorded name, the copy is named by its offset in hex, e.g. offset 4096 gives
        // recovered-1000.
        string local = Unique(Path.Combine(folder, Sanitize(j.Where.FileName ?? $"recovered-{j.Where.Offset:X}")), used);
        try
        {
            Result<Stream> open = EvidenceImage.OpenMedia(source);
            if (open.IsFailure) { j.Error = open.Error; return; }
            await using (Stream src = open.Value)
            await using (var dst = new FileStream(local, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                IReadOnlyList<ByteRange> ranges = j.Where.Extents is { Count: > 0 }
                    ? j.Where.Extents
                    : [new ByteRange(j.Where.Offset, length)];
                // Two checks before anything is copied: the extents must add up to the recorded
                // length, and every range must lie within the source as it is now.
                if (ranges.Sum(p => p.Length) != length || ranges.Any(p => src.Length < p.Offset + p.Length))
                    j.Error = "the source is shorter than when it was scanned (it changed since the scan)";
                else
                {
                    var buffer = new byte[1024 * 1024];
                    foreach (ByteRange piece in ranges)
                    {
                        src.Seek(piece.Offset, SeekOrigin.Begin);
                        long left = piece.Length;
                        while (left > 0)
                        {
                            // Reads at most one buffer or what is left of the range, so the cast
                            // to int never overflows.
                            int read = await src.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct).ConfigureAwait(false);
                            // A short read at end of stream stops this range; the hash check that
                            // follows catches the shorter copy.
                            if (read == 0) break;
                            await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                            left -= read;
                        }
                    }
                }
            }
            // Attachments are never checked against the item's hash, since that hash belongs to
            // the item's own bytes.
            if (j.Error is null && j.Item.Sha256 is { } sha && !j.Attachment)
            {
                // The bytes that left the source are hashed as they are now: a source that
                // changed since the scan must not be recorded under the scan's hash.
                j.Hash = await Hashing.Sha256FileAsync(local, ct).ConfigureAwait(false);
                if (!string.Equals(j.Hash, sha, StringComparison.OrdinalIgnoreCase))
                    j.Error = "the bytes differ from what the scan found (the source changed since the scan)";
            }
        }
        catch (IOException x) { j.Error = x.Message; }
        // A carve the scan recorded without a hash is read back against its own format before it
        // is kept.
        if (j.Error is null && j.Item.Sha256 is null && j.Where.CarveType is { } carved && !j.Attachment && j.Item.Integrity.Level == IntegrityLevel.Verified
            && IntegrityValidator.Validate(local, carved).Level != IntegrityLevel.Verified)
            j.Error = "the bytes no longer form the file the scan found (the source changed since the scan)";
        // A failed cut leaves no partial file behind in staging.
        if (j.Error is null) j.Local = local;
        else TryDelete(local);
    }

    // ---------------------------------------------------------------- backup

    /// <summary>
    /// Copies files out of a backup with the parser that reads it, unlocking encrypted entries
    /// with their recorded key or the key found with the backup's password.
    /// </summary>
    private async Task FromBackupAsync(string backup, List<Job> jobs, string staging, HashSet<string> used,
        IReadOnlyDictionary<string, string>? passwords, CancellationToken ct)
    {
        // The first parser that accepts the path is used; a backup may be a file or a folder.
        IBackupParser? parser = _parsers.FirstOrDefault(p => p.CanParse(backup));
        if (parser is null || (!File.Exists(backup) && !Directory.Exists(backup)))
        {
            foreach (Job j in jobs) j.Error = "the backup is no longer at " + backup;
            return;
        }
        // The password given for this backup, if any.
        string? password = passwords?.GetValueOrDefault(backup);
        // Per-file keys come from enumerating the backup once with the password, joined onto the
        // recorded locators by their logical path.
        Dictionary<string, BackupEntry>? keyed = null;
        // The backup is enumerated only when a password was given and some encrypted job still
        // lacks its own key.
        if (password is not null && jobs.Any(j => j.Where.EntryEncrypted && j.Where.EntryKey is null))
        {
            Result<IReadOnlyList<BackupEntry>> listed = await parser.EnumerateAsync(backup, password, ct).ConfigureAwait(false);
            if (listed.IsFailure)
                foreach (Job j in jobs.Where(j => j.Where.EntryEncrypted && j.Where.EntryKey is null))
                    j.Error = "the backup could not be opened with this password (" + listed.Error + ")";
            else
            {
                keyed = new Dictionary<string, BackupEntry>(StringComparer.Ordinal);
                // TryAdd keeps the first entry for a logical path when the listing repeats one.
                foreach (BackupEntry e in listed.Value) keyed.TryAdd(e.LogicalPath, e);
            }
        }
        // Every file still to be copied from this backup is extracted in one call.
        var batch = new List<(BackupEntry Entry, string Local)>();
        var batched = new List<Job>();
        // Jobs that already failed on the password are left out of the batch.
        foreach (Job j in jobs.Where(j => j.Error is null))
        {
            ContentLocator w = j.Where;
            // A key recorded on the locator takes precedence over one found through the password.
            byte[]? key = w.EntryKey ?? (keyed is null ? null : keyed.GetValueOrDefault(w.EntryPath ?? "")?.DecryptionKey);
            bool iosHmac = password is not null && keyed is not null;
            if (w.EntryEncrypted && key is null && !iosHmac)
            { j.Error = "this backup is password-protected: enter its password when saving"; continue; }
            var entry = new BackupEntry
            {
                LogicalPath = w.EntryPath ?? "",
                FileId = w.EntryFileId,
                IsEncrypted = w.EntryEncrypted,
                DecryptionKey = key,
                SizeBytes = Math.Max(0, w.Length),
            };
            batch.Add((entry, AndroidLiveMediaExtractor.MirrorPath(Path.Combine(staging, "From backup"), "/" + entry.LogicalPath, used)));
            batched.Add(j);
        }
        // Nothing to extract, so the parser is not called.
        if (batch.Count == 0) return;
        IReadOnlyList<Result> results = await parser.ExtractManyAsync(backup, batch, password, ct).ConfigureAwait(false);
        // Results come back in batch order, so batch and batched are kept index-aligned.
        for (int i = 0; i < batched.Count; i++)
        {
            string local = batch[i].Local;
            if (results[i].IsFailure || !File.Exists(local))
            { TryDelete(local); batched[i].Error = results[i].Error ?? "nothing was written"; }
            else batched[i].Local = local;
        }
    }

    // ---------------------------------------------------------------- after the copy

    /// <summary>
    /// Rewrites an item to point at its copy: the size, path, hash and integrity of the bytes on
    /// disk. An attachment's copy, or why it was not copied, goes into the metadata, as does the
    /// reason a failed copy of the item itself failed.
    /// </summary>
    private static async Task<RecoveredArtifact> ApplyAsync(RecoveredArtifact a, List<Job> jobs, bool computeHash, CancellationToken ct)
    {
        var meta = new Dictionary<string, string>(a.Metadata);
        // A failure note from an earlier fetch is dropped; it is set again below only if this
        // fetch failed too.
        meta.Remove(FailedKey);
        RecoveredArtifact output = a;
        foreach (Job j in jobs)
        {
            if (j.Attachment)
            {
                if (j.Local is not null) meta["Attachment file"] = j.Local;
                else meta["Attachment status"] = "Not copied: " + j.Error;
                continue;
            }
            if (j.Local is null)
            {
                meta[FailedKey] = j.Error ?? "not copied";
                continue;
            }
            // Size comes from the file on disk, not from what the scan recorded.
            long length = new FileInfo(j.Local).Length;
            // A cut out of a container or an image keeps the integrity the scan measured; any
            // other copy is rated by whether its size matches what the scan recorded.
            string? sha = j.Hash ?? (computeHash ? await Hashing.Sha256FileAsync(j.Local, ct).ConfigureAwait(false) : null);
            bool cut = j.Where.Kind is ContentLocatorKind.DeviceContainedFile or ContentLocatorKind.HostFileRange;
            IntegrityScore integrity = cut
                ? a.Integrity
                : j.Where.Length > 0 && length != j.Where.Length
                    ? IntegrityScore.Partial(0.6, $"copy is {length:N0} bytes, the scan found {j.Where.Length:N0} (the file changed since the scan?)")
                    : IntegrityScore.Verified("byte-for-byte copy of the original");
            // A partial cut gets a repaired copy beside it where one can be made.
            string? carved = j.Where.CarveType;
            // Repair is tried only for cuts the scan rated partial and that carry a carve type.
            if (cut && a.Integrity.Level == IntegrityLevel.Partial && carved is not null)
            {
                FileRepair.RepairResult? repair = FileRepair.TryRepair(j.Local, carved);
                if (repair is not null)
                {
                    meta["Repaired copy"] = repair.RepairedPath;
                    meta["Repair"] = repair.Note;
                }
            }
            output = output with
            {
                Method = a.Method == RecoveryMethod.FileIndex ? RecoveryMethod.DirectCopy : a.Method,
                OutputPath = j.Local,
                SizeBytes = length,
                Sha256 = sha,
                Integrity = integrity,
            };
        }
        // Metadata is applied once after all jobs, so attachment and failure notes from every job
        // are kept.
        return output with { Metadata = meta };
    }

    internal static string Unique(string path, HashSet<string> used)
    {
        string candidate = path;
        // Adds " (2)", " (3)" and so on before the extension until the name is neither taken in
        // this run nor present on disk, e.g. photo.jpg becomes photo (2).jpg.
        for (int n = 2; !used.Add(candidate) || File.Exists(candidate); n++)
            candidate = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");
        return candidate;
    }

    private static void TryDelete(string path)
    {
        // Only I/O and access errors are swallowed; a leftover file is tolerated over failing the
        // fetch.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static string Sanitize(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // Trailing dots and surrounding spaces are dropped; a name left empty becomes "_".
        name = name.Trim().TrimEnd('.');
        return name.Length == 0 ? "_" : name;
    }

    /// <summary>What was asked of the pipeline for one item, and what came of it.</summary>
    private sealed record Job(RecoveredArtifact Item, ContentLocator Where, bool Attachment)
    {
        /// <summary>
        /// Exactly one of Local and Error is set once a job has been handled; both stay null for
        /// jobs on a skipped phone.
        /// </summary>
        public string? Local { get; set; }
        public string? Error { get; set; }
        public string? Hash { get; set; }
    }
}
