using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;
using Microsoft.Data.Sqlite;

namespace GalteNia.Engine.Sqlite;

/// <summary>
/// <see cref="ISqliteRecovery"/> implementation (Android / iOS SQLite databases) backed by
/// Microsoft.Data.Sqlite. Extracts intact rows and carves deleted rows from unallocated
/// page space.
///
/// Carving is header-free: no <c>.db-wal</c>/<c>.db-journal</c> is required, so the method works
/// on iTunes backups by Manifest hash and on FFS dumps alike. A row is recoverable when its
/// record bytes survive in freed or unallocated page space.
///
/// Off-page (overflow) records are reassembled through the overflow chain and verified against
/// the recorded payload size; freelist trunk pages are never accepted as chain pages. A chain
/// failure degrades the record to first-page content at low confidence.
///
/// Beyond unallocated space, the method also carves page images saved in rollback journals
/// (<c>&lt;db&gt;-journal</c>) and committed WAL frames (<c>&lt;db&gt;-wal</c>), including
/// earlier versions of a page that a later WAL frame replaced.
/// </summary>
public sealed class SqliteForensicRecovery : ISqliteRecovery
{
    #region Reassembled overflow payload cap

    // Bounds the single payload buffer of a carved off-page record. A parser bug computing a
    // payload size from attacker-controlled bytes must never turn into a multi-GB allocation.
    private const long MaxReassembledBytes = 64L * 1024 * 1024;

    #endregion

    #region Source confidences and reasons

    // Three evidence sources with distinct confidences. Plain unallocated space sits at the
    // bottom: the bytes survived but no structure put them there. Committed WAL frames and
    // rollback-journal page images are SQLite's own record of a page's content and score higher.
    private const double MainDbConfidence = 0.55;
    private const double WalConfidence = 0.6;
    private const double JournalConfidence = 0.6;

    // Journal images whose checksum could not be verified (the journal header was cleared):
    // the page was live when the transaction began, but the image may be half-written.
    private const double UncheckedJournalConfidence = 0.45;

    private const string MainDbReason = "carved from freed/unallocated page space";
    private const string WalReason = "recovered from WAL frame (pre-change image)";
    private const string WalOlderReason =
        "earlier version of the page in the WAL; this record is not in the page's current version " +
        "(deleted, changed or moved)";
    private const string JournalReason =
        "page image saved in the rollback journal before a change; this record is not in the " +
        "page's current version (deleted, changed or moved)";
    private const string JournalFreeReason = "carved from free space of a page image in the rollback journal";

    #endregion

    #region Public read and carve API

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<string>>> ListTablesAsync(string dbPath, CancellationToken ct = default)
    {
        try
        {
            await using var cn = Open(dbPath);
            await cn.OpenAsync(ct);
            await using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;";
            var tables = new List<string>();
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct)) tables.Add(rdr.GetString(0));
            return Result.Ok<IReadOnlyList<string>>(tables);
        }
        catch (Exception ex)
        {
            return Result.Fail<IReadOnlyList<string>>($"schema read failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<SqliteRow>>> ReadActiveAsync(string dbPath, string table, CancellationToken ct = default)
    {
        // Identifier is quoted defensively — never interpolate an unquoted catalog name.
        var ident = "\"" + table.Replace("\"", "\"\"") + "\"";
        try
        {
            await using var cn = Open(dbPath);
            await cn.OpenAsync(ct);
            await using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {ident};";
            var rows = new List<SqliteRow>();
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            var cols = new string[rdr.FieldCount];
            for (var i = 0; i < rdr.FieldCount; i++) cols[i] = rdr.GetName(i);
            while (await rdr.ReadAsync(ct))
            {
                var vals = new object?[rdr.FieldCount];
                for (var i = 0; i < rdr.FieldCount; i++)
                    vals[i] = await rdr.IsDBNullAsync(i, ct) ? null : rdr.GetValue(i);
                rows.Add(new SqliteRow { Values = vals, Columns = cols });
            }
            return Result.Ok<IReadOnlyList<SqliteRow>>(rows);
        }
        catch (Exception ex)
        {
            return Result.Fail<IReadOnlyList<SqliteRow>>($"read '{table}' failed: {ex.Message}");
        }
    }

    private static SqliteConnection Open(string path)
    {
        var b = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };
        return new SqliteConnection(b.ToString());
    }
    #endregion

    #region Freed-space carving scan

    /// <summary>Scans a SQLite db for recoverable deleted rows.</summary>
    public async IAsyncEnumerable<CarvedSqliteRecord> CarveDeletedAsync(
        string dbPath, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        byte[]? main = null;
        try { main = await File.ReadAllBytesAsync(dbPath, ct); } catch { /* file vanished */ }
        // The first byte of a SQLite file is 'S' from "SQLite format 3"; files shorter than the
        // 100-byte header are skipped too.
        if (main is null || main.Length < 100 || main[0] != 0x53) yield break; // not an SQLite file
        var pageSize = ReadPageSize(main);
        // 512 is the smallest page size SQLite allows; a raw value of 0 or any other small value
        // ends the scan rather than dividing the file into tiny pages.
        if (pageSize < 512) yield break;
        var db = new DbLayout(main, pageSize);

        // Dedup across sources: a committed WAL frame is often page-for-page identical to the
        // main-file page it would be checkpointed into, so the same record would be reported
        // twice. Keying on the materialised value tuple drops a carve that is already out
        // regardless of which source decoded it.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Pass 1: every page of the main file.
        var pages = new PageReader(db, null, -1);
        for (var pageNo = 1; pageNo <= db.MainPageCount; pageNo++)
        {
            ct.ThrowIfCancellationRequested();
            var baseOff = (pageNo - 1) * pageSize;
            foreach (var rec in CarvePage(db, pages, main, baseOff, pageNo == 1, RecoveryMethod.SqliteUnallocatedCarve,
                         MainDbConfidence, MainDbReason))
            {
                // HashSet.Add returns false for a key already reported by any earlier page or
                // pass, so the first source to decode a row wins.
                if (!seen.Add(Key(rec))) continue;
                yield return rec;
            }
        }

        // Pass 2: WAL frames. Each b-tree page has one version per frame that wrote it; an
        // older frame carries the record's pre-change bytes while a later frame holds the
        // changed version. Decoding is header-free, so this works on an extracted -wal whose
        // WAL header or checkpoint was gone.
        WalIndex? index = null;
        var walPath = dbPath + "-wal";
        if (File.Exists(walPath))
        {
            byte[]? wal = null;
            try { wal = await File.ReadAllBytesAsync(walPath, ct); } catch { /* vanished mid-read */ }
            if (wal is not null) index = new WalIndex(wal, pageSize);
        }
        if (index is not null)
        {
            // This view resolves every page to its newest frame. SupersededCells compares an older
            // frame against it to decide which cells are no longer current.
            pages = new PageReader(db, index, index.Frames.Count - 1);
            for (var f = 0; f < index.Frames.Count; f++)
            {
                ct.ThrowIfCancellationRequested();
                var (pgNo, baseOff) = index.Frames[f];
                // Overflow pages are resolved as of the end of this frame's commit, so a chain is
                // read together with the page version it was written with.
                var commitView = new PageReader(db, index, index.CommitEnd(f));
                foreach (var rec in CarvePage(db, commitView, index.Bytes, baseOff, pgNo == 1,
                             RecoveryMethod.WalRecovery, WalConfidence, WalReason))
                {
                    if (!seen.Add(Key(rec))) continue;
                    yield return rec;
                }
                // Only a frame that a later frame rewrote can hold cells that are gone from the
                // page's current version.
                if (!index.IsSuperseded(f)) continue;

                // Left behind when a later frame replaced the page: only cells absent from the
                // page's latest version are reported.
                foreach (var rec in SupersededCells(db, commitView, pages, index.Bytes, baseOff, pgNo,
                             RecoveryMethod.WalRecovery, WalConfidence, WalOlderReason))
                {
                    if (!seen.Add(Key(rec))) continue;
                    yield return rec;
                }
            }
        }

        // Pass 3: rollback journal. Its page images were saved before a transaction rewrote
        // them, so any record missing from the page's current version is an older version.
        var journalPath = dbPath + "-journal";
        if (File.Exists(journalPath))
        {
            byte[]? journal = null;
            try { journal = await File.ReadAllBytesAsync(journalPath, ct); } catch { /* vanished */ }
            if (journal is not null)
            {
                // The journal is compared against the current state: the newest WAL frame where
                // one exists, otherwise the main file.
                pages = new PageReader(db, index, index is null ? -1 : index.Frames.Count - 1);
                // pages.PageCount bounds the page numbers that journal records may claim.
                foreach (var img in RollbackJournal.Read(journal, pageSize, pages.PageCount))
                {
                    ct.ThrowIfCancellationRequested();
                    var conf = img.ChecksumVerified ? JournalConfidence : UncheckedJournalConfidence;
                    var reason = img.ChecksumVerified ? JournalReason
                        : JournalReason + "; its checksum could not be checked (the journal header was cleared after commit)";
                    foreach (var rec in CarvePage(db, pages, journal, img.Offset, img.PageNo == 1,
                                 RecoveryMethod.JournalRecovery, conf, JournalFreeReason))
                    {
                        if (!seen.Add(Key(rec))) continue;
                        yield return rec;
                    }
                    // The same PageReader serves both overflow lookups and the current version,
                    // because the journal image is older than everything in the main file and WAL.
                    foreach (var rec in SupersededCells(db, pages, pages, journal, img.Offset, img.PageNo,
                                 RecoveryMethod.JournalRecovery, conf, reason))
                    {
                        if (!seen.Add(Key(rec))) continue;
                        yield return rec;
                    }
                }
            }
        }
    }

    // Dedup key for CarveDeletedAsync.
    private static string Key(CarvedSqliteRecord r)
    {
        // Each value gets a type tag ("n", "i", "r", "t", "b", "o"), so the integer 1 and the text
        // "1" produce different keys.
        var sb = new StringBuilder();
        foreach (var v in r.Values)
        {
            sb.Append(v switch
            {
                null => "n",
                long l => "i" + l.ToString(CultureInfo.InvariantCulture),
                double d => "r" + d.ToString("R", CultureInfo.InvariantCulture),
                string s => "t" + s,
                byte[] b => "b" + Convert.ToHexString(SHA256.HashData(b)),
                var o => "o" + Convert.ToString(o, CultureInfo.InvariantCulture)
            });
            // The 0x1F separator keeps column boundaries apart, so ("ab","c") and ("a","bc") give
            // different keys.
            sb.Append('\u001f');
        }
        return sb.ToString();
    }
    #endregion

    #region Carving helpers

    // Cells of a page image (an older WAL frame or a journal page) that are not present in the
    // given version of the same page: the bytes of a record a later change rewrote. A cell whose
    // rowid and on-page bytes also appear in the current page is still live and is skipped.
    private static List<CarvedSqliteRecord> SupersededCells(
        DbLayout db, PageReader pages, PageReader current, byte[] buf, int baseOff,
        uint pageNo, RecoveryMethod method, double confidence, string reason)
    {
        var hits = new List<CarvedSqliteRecord>();
        // Cells come from the old image's own cell pointer array, so only records that were live
        // in that version are considered.
        var cells = LiveCells(db, buf, baseOff, pageNo == 1);
        if (cells.Count == 0) return hits;

        // Cells of the current version, keyed by rowid and on-page bytes.
        var livePage = new HashSet<(long rowid, string fingerprint)>();
        // The curOffset check guards against a view that resolves to an empty buffer.
        if (current.TryGet(pageNo, out var cur, out var curOffset) && curOffset < cur.Length)
        {
            foreach (var c in LiveCells(db, cur, curOffset, pageNo == 1))
                livePage.Add((c.RowId, Convert.ToHexString(c.Local(cur, curOffset))));
        }
        var searchSpan = buf.AsSpan(baseOff, Math.Min(db.PageSize, buf.Length - baseOff));

        foreach (var c in cells)
        {
            // A cell counts as live only when both the rowid and the on-page bytes match. The same
            // rowid with changed bytes is an older version and is reported.
            if (livePage.Contains((c.RowId, Convert.ToHexString(c.Local(buf, baseOff))))) continue;

            CarvedSqliteRecord? hit = null;
            // Payloads no larger than MaxLocal lie wholly on the page, so a plain in-page decode
            // is enough.
            if (c.PayloadLength <= db.MaxLocal)
            {
                if (SqliteRecordDecoder.TryDecode(searchSpan, c.RecordStart, out var rec, strict: true)
                    && rec.ColumnCount >= 1 && rec.Values.Any(v => v is not null))
                {
                    hit = new CarvedSqliteRecord
                    {
                        Values = rec.Values,
                        Method = method,
                        Integrity = IntegrityScore.Partial(confidence, reason)
                    };
                }
            }
            // Off-page variant: the whole record is reassembled through its overflow chain.
            else if (TryCarveOverflowing(db, pages, searchSpan, c.RecordStart, method, confidence,
                         reason, out var carved, out _))
            {
                hit = carved;
            }

            if (hit is not null) hits.Add(hit);
        }
        return hits;
    }

    // B-tree cells of a leaf-table page: (rowid, record offset within the page, payload length,
    // on-page bytes). The cell pointer array is walked from the page header, so no table or page
    // catalog is consulted; page 1 keeps its header after the 100-byte database header. A cell
    // whose on-page part overruns the page, whose payload would be 0 bytes, or whose varints do
    // not fit is dropped — one corrupt cell must not end a scan.
    private static List<Cell> LiveCells(DbLayout db, byte[] buf, int baseOff, bool isFirstPage)
    {
        var list = new List<Cell>();
        // Page 1 starts with the 100-byte database header, so its b-tree header sits at offset
        // 100.
        var b = baseOff + (isFirstPage ? 100 : 0);
        // 0x0d marks a leaf table b-tree page. Interior and index pages hold no table rows here,
        // and the 8 bytes cover the leaf page header.
        if (b + 8 > buf.Length || buf[b] != 0x0d) return list;
        var page = buf.AsSpan(baseOff, Math.Min(db.PageSize, buf.Length - baseOff));
        var nCells = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(b + 3, 2));
        var arrayAt = b - baseOff + 8;
        // nCells is untrusted. A pointer array that would run past the page means the header is
        // garbage.
        if (arrayAt + nCells * 2 > page.Length) return list; // corrupt page — decline
        for (var ci = 0; ci < nCells; ci++)
        {
            var off = BinaryPrimitives.ReadUInt16BigEndian(page.Slice(arrayAt + ci * 2, 2));
            // A pointer into the header or the pointer array itself cannot be a cell start.
            if (off < arrayAt || off >= page.Length) continue;
            if (!SqliteVarint.TryRead(page, off, out var payloadLen, out var l1)) continue;
            if (!SqliteVarint.TryRead(page, off + l1, out var rowId, out var l2)) continue;
            var recordStart = off + l1 + l2;
            // A spilling cell keeps LocalPayloadSize bytes on the page, followed by a 4-byte
            // first-overflow page number.
            var local = payloadLen <= db.MaxLocal ? payloadLen : LocalPayloadSize(payloadLen, db.Usable) + 4;
            // A zero or negative payload length is no record. An on-page part running past the
            // page end means the cell is corrupt.
            if (payloadLen <= 0 || recordStart + local > page.Length) continue;
            list.Add(new Cell(rowId, recordStart, payloadLen, (int)local));
        }
        return list;
    }

    private static List<CarvedSqliteRecord> CarvePage(
        DbLayout db, PageReader pages, byte[] buf, int baseOff, bool isFirstPage,
        RecoveryMethod method, double confidence, string reason)
    {
        var hits = new List<CarvedSqliteRecord>();
        var headerOff = baseOff + (isFirstPage ? 100 : 0);
        if (headerOff + 8 > buf.Length) return hits;
        // Only leaf pages have cell bounds; other pages are scanned byte by byte with no masking.
        var isLeaf = buf[headerOff] == 0x0d;

        // Spans of the page's live cells. Without them a record still live on the page would
        // also decode from its own bytes and be reported as carved.
        var page = buf.AsSpan(baseOff, Math.Min(db.PageSize, buf.Length - baseOff));
        var bounds = new List<(int Start, int End)>();
        if (isLeaf)
        {
            var nCells = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(headerOff + 3, 2));
            var arrayAt = headerOff - baseOff + 8;
            for (var ci = 0; ci < nCells; ci++)
            {
                // Unlike LiveCells, a truncated pointer array only stops the bound collection; the
                // free-space scan still runs.
                if (arrayAt + ci * 2 + 2 > page.Length) break;
                var off = BinaryPrimitives.ReadUInt16BigEndian(page.Slice(arrayAt + ci * 2, 2));
                // Offset 0 is never a valid cell pointer and is skipped.
                if (off == 0 || off >= page.Length) continue;
                if (!SqliteVarint.TryRead(page, off, out var payloadLen, out var l1)) continue;
                if (!SqliteVarint.TryRead(page, off + l1, out _, out var l2)) continue;
                var recordStart = off + l1 + l2;
                var local = payloadLen <= db.MaxLocal ? payloadLen : LocalPayloadSize(payloadLen, db.Usable) + 4;
                // The span is clipped to the page, so a corrupt length cannot produce a range past
                // the page end.
                var cellEnd = (int)Math.Min(page.Length, recordStart + local);
                bounds.Add((recordStart, cellEnd));
            }
        }
        // The scan starts just past the 8-byte page header and tries every byte offset as a
        // possible record header start.
        for (var off = headerOff - baseOff + 8; off < page.Length - 2; off++)
        {
            // Offsets inside a live cell are skipped, so a live row is never reported as carved.
            if (InAnyRange(bounds, off)) continue;
            if (SqliteRecordDecoder.TryDecode(page, off, out var rec, strict: true))
            {
                // A carve must be a real row, not a decoder artifact: real rows have ≥2 columns
                // and meaningful content.
                if (rec is { ColumnCount: >= 2 } && LooksMeaningful(rec) &&
                    !OverlapsAny(bounds, off, off + rec.TotalLength))
                {
                    hits.Add(new CarvedSqliteRecord
                    {
                        Values = rec.Values,
                        Method = method,
                        SourceTableGuess = null,
                        Integrity = IntegrityScore.Partial(confidence, reason)
                    });
                    // The scan jumps past the accepted record; the loop's own increment supplies
                    // the final +1.
                    off += rec.TotalLength - 1;
                }
                // An in-page decode that fails the row checks is not retried as an overflow
                // record.
                continue;
            }
            // Off-page (overflow) record: a real row's in-page head decodes but declares a huge
            // payload, which fails the strict in-page decode above. Reassemble the overflow chain
            // so such a record can be carved at all, and verify it against its declared size.
            if (isLeaf && TryCarveOverflowing(db, pages, page, off, method, confidence, reason,
                    out var hit, out var consumed) && !OverlapsAny(bounds, off, off + consumed))
            {
                hits.Add(hit!);
                // consumed covers the local bytes plus the 4-byte pointer, so the scan resumes
                // after the pointer.
                off += consumed - 1;
            }
        }
        return hits;
    }

    // Carves a record that spills off-page. Decodes its record header from the first page,
    // reassembles the payload through the overflow chain, and verifies the reassembled record
    // decodes. When the chain cannot be reassembled, or the reassembled record does not decode,
    // the first-page content is kept only if it decodes on its own, scored low and labelled
    // partial.
    private static bool TryCarveOverflowing(
        DbLayout db, PageReader pages, ReadOnlySpan<byte> page, int off,
        RecoveryMethod method, double confidence, string reason,
        out CarvedSqliteRecord? hit, out int consumed)
    {
        hit = null;
        consumed = 0;
        if (!SqliteRecordDecoder.TryReadHeader(page, off, out var rawHeader)) return false;
        var header = rawHeader;
        // A real row has at least 2 columns. The 512 cap rejects a header decoded from noise that
        // claims a huge column count.
        if (header.Serials.Count < 2 || header.Serials.Count > 512) return false;
        var payloadLen = header.PayloadLength;
        // Payloads that fit on the page are left to the in-page decoder. The upper cap bounds the
        // allocation that follows.
        if (payloadLen <= db.MaxLocal || payloadLen > MaxReassembledBytes) return false;
        var local = LocalPayloadSize(payloadLen, db.Usable);
        if (off + local + 4 > page.Length) return false;
        // The record header must lie wholly in the local part, because the chain is verified only
        // after it.
        if (header.HeaderLength > local) return false;

        // The first overflow page number is stored big-endian immediately after the local payload
        // bytes.
        var next = BinaryPrimitives.ReadUInt32BigEndian(page.Slice(off + local, 4));

        // The first overflow page must be a valid page number of the database.
        if (next < 2 || next > pages.PageCount) return false;
        // consumed is set before the chain is read, so a partial carve still skips the pointer.
        consumed = local + 4;

        // The buffer is sized to the declared payload; the chain fills bytes from local up to the
        // end.
        var payload = new byte[payloadLen];
        page.Slice(off, local).CopyTo(payload);
        var chain = ReadOverflowChain(db, pages, next, payload, local);
        if (chain.Ok && SqliteRecordDecoder.TryDecode(payload, 0, out var full,
                strict: true, MaxReassembledBytes) && full.ColumnCount >= 2 && LooksMeaningful(full))
        {
            // Verified: the chain and the decoded record agree with the declared size.
            hit = new CarvedSqliteRecord
            {
                Values = full.Values,
                Method = method,
                Integrity = IntegrityScore.Partial(confidence, $"{reason}; payload reassembled from {chain.Pages} overflow page(s)")
            };
            return true;
        }

        // No usable chain (trunk/reused/overwritten, or not in the available evidence):
        // carve the first-page content only if it decodes on its own.
        var partial = SqliteRecordDecoder.DecodePartial(page, off, header, local, out var covered);
        // Without a chain, the first-page columns alone must still pass the row heuristic, or
        // nothing is carved.
        if (partial.ColumnCount < 2 || !LooksMeaningful(partial)) return false;
        hit = new CarvedSqliteRecord
        {
            Values = partial.Values,
            Method = method,

            // The overflow chain is the suspect part — state that, rather than claiming the
            // whole row is unrecoverable: the first-page columns are real.
            Integrity = IntegrityScore.Partial(
                Math.Min(confidence, 0.3),
                $"{reason}; overflow chain unavailable ({chain.Failure ?? "record did not decode"}) — " +
                $"first-page content only, {covered} of {partial.ColumnCount} column(s) complete")
        };
        return true;
    }

    // Walks the overflow chain collecting its payload. Bounds the chain by the payload size it
    // implies, requires every page to be inside the file, not a freelist trunk and not zeroed,
    // checks that the chain ends exactly where the payload does, and stops on a cycle.
    private static ChainResult ReadOverflowChain(DbLayout db, PageReader pages, uint first, byte[] payload, int local)
    {
        // Each overflow page holds a 4-byte next-page number, then usable − 4 payload bytes.
        var stored = db.Usable - 4;
        // This is a ceiling division of the remaining bytes. Example: usable 4096, payload 5000,
        // local 908 leaves 4092 bytes; (4092 + 4091) / 4092 = 1 page.
        var max = (payload.Length - local + (long)stored - 1) / stored;
        // A chain needing more pages than the database has cannot be genuine.
        if (max > pages.PageCount) return new ChainResult(false, 0, "chain longer than the database");
        var seen = new HashSet<uint>();
        var next = first;
        var pos = local;
        for (var i = 0; i < max; i++)
        {
            // seen rejects a page that is visited twice, so a looping chain cannot run until max.
            if (next < 2 || next > pages.PageCount || !seen.Add(next))
                return new ChainResult(false, i, "chain points outside the file or loops");
            if (db.FreelistTrunks.Contains(next))
                return new ChainResult(false, i, $"page {next} was reused as a freelist trunk");
            if (!pages.TryGet(next, out var buf, out var off) || off + db.Usable > buf.Length)
                return new ChainResult(false, i, $"page {next} is missing");
            var following = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(off, 4));
            var last = i == max - 1;
            // Only the last page may have a zero next pointer, and the last page must have one. A
            // mismatch in either direction means the chain length disagrees with the payload size.
            if (last != (following == 0))
                return new ChainResult(false, i, "chain length does not match the record size (pages reused)");
            // The last page contributes only the remaining bytes, not a full stored slot.
            var take = Math.Min(stored, payload.Length - pos);
            var slot = buf.AsSpan(off + 4, take);
            // A payload slot that is entirely zero is treated as wiped, not as data.
            if (!slot.ContainsAnyExcept((byte)0))
                return new ChainResult(false, i, $"page {next} was zeroed (secure_delete)");
            slot.CopyTo(payload.AsSpan(pos));
            pos += take;
            next = following;
        }
        return new ChainResult(true, (int)max, null);
    }

    // Local payload size per the SQLite overflow rule.
    internal static int LocalPayloadSize(long payloadLen, int usable)
    {
        var maxLocal = usable - 35;
        if (payloadLen <= maxLocal) return (int)payloadLen;
        // Example with usable 4096: maxLocal = 4061 and minLocal = 4084 * 32 / 255 − 23 = 489
        // (integer division).
        var minLocal = (usable - 12) * 32 / 255 - 23;
        // Continuing the example, for payload 5000: k = 489 + (4511 % 4092) = 908. Since that is
        // at most 4061, 908 bytes stay on the page.
        var k = minLocal + (payloadLen - minLocal) % (usable - 4);
        return (int)(k <= maxLocal ? k : minLocal);
    }

    // A page size of 65536 is stored in the header as 1.
    private static int ReadPageSize(byte[] buf)
    {
        var raw = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(16, 2));
        // Any other raw value is returned as is; callers reject sizes below 512.
        return raw == 1 ? 65536 : raw;
    }

    private static bool InAnyRange(List<(int Start, int End)> ranges, int off)
    {
        foreach (var (start, end) in ranges) if (off >= start && off < end) return true;
        return false;
    }

    // True when the candidate span [start, end) overlaps any known live-cell span. Used only to
    // drop a *spurious* header match that overruns a real record's payload — never to hide a
    // genuinely recoverable deleted record, which sits in freed space outside every live cell.
    private static bool OverlapsAny(List<(int Start, int End)> ranges, int start, int end)
    {
        // The ranges are half-open, so spans that only touch at an end do not overlap.
        foreach (var (rs, re) in ranges) if (start < re && end > rs) return true;
        return false;
    }

    // Heuristic: a genuine row carries real data — at least two non-null columns, and either
    // meaningful content (a non-empty string or blob) or at least three non-null columns. This
    // excludes single-column junk and two-column specks of incidental numbers.
    private static bool LooksMeaningful(DecodedRecord rec)
    {
        var present = 0;
        var textual = 0;
        foreach (var v in rec.Values)
        {
            if (v is null) continue;
            present++;
            if ((v is string s && s.Length > 0) || (v is byte[] b && b.Length > 0)) textual++;
        }
        // Two nulls plus one integer fail the test. One non-empty string plus one integer passes.
        return present >= 2 && (textual >= 1 || present >= 3);
    }

    private readonly record struct Cell(long RowId, int RecordStart, long PayloadLength, int OnPage)
    {
        public ReadOnlySpan<byte> Local(byte[] buf, int baseOff)
            => buf.AsSpan(baseOff + RecordStart, Math.Max(0, Math.Min(OnPage, buf.Length - baseOff - RecordStart)));
    }

    private readonly record struct ChainResult(bool Ok, int Pages, string? Failure);

    // ── page model ─────────────────────────────────────────────────

    // The main database file: page size, usable page size and the freelist trunk pages.
    private sealed class DbLayout
    {
        public byte[] Bytes { get; }
        public int PageSize { get; }
        public int Usable { get; }              // page size minus the reserved tail of each page
        public int MaxLocal { get; }            // largest payload that fits without overflow
        public int MainPageCount { get; }
        public HashSet<uint> FreelistTrunks { get; } = new();
        public DbLayout(byte[] bytes, int pageSize)
        {
            Bytes = bytes;
            PageSize = pageSize;
            // Byte 0x14 of the database header is the count of reserved bytes at the end of each
            // page.
            Usable = pageSize - bytes[0x14];
            MaxLocal = Usable - 35;
            // A trailing partial page is not counted.
            MainPageCount = bytes.Length / pageSize;
            // The freelist is informational: a corrupt chain must not hide carveable pages.
            var trunk = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(0x20, 4));
            // The walk stops at a zero or out-of-range next pointer, or when Add finds a trunk
            // already seen. This ends a cyclic list.
            while (trunk >= 1 && trunk <= MainPageCount && FreelistTrunks.Add(trunk))
            {
                trunk = BinaryPrimitives.ReadUInt32BigEndian(
                    bytes.AsSpan(((int)trunk - 1) * pageSize, 4));
            }
        }
    }

    private sealed class WalIndex
    {
        private const int WalHeader = 32;
        private const int FrameHeader = 24;
        private readonly int[] _commitEnd;      // per frame: index of the last frame of its commit

        public byte[] Bytes { get; }
        public uint MaxPage { get; }

        /// <summary>Frames in file order: (page number, offset of the frame's page data).</summary>
        public List<(uint PageNo, int FrameOffset)> Frames { get; } = new();

        /// <summary>Page number → its frames, in order.</summary>
        public Dictionary<uint, List<(int FrameIndex, int FrameOffset)>> Versions { get; } = new();

        public int CommitEnd(int frame) => _commitEnd[frame];

        /// <summary>True when a later frame writes this page again.</summary>
        public bool IsSuperseded(int frame)
        {
            var versions = Versions[Frames[frame].PageNo];
            return versions[^1].FrameIndex != frame;
        }

        public WalIndex(byte[] wal, int pageSize)
        {
            Bytes = wal;
            var commitFrames = new List<int>();
            // Frames are fixed size: a 24-byte header plus one page, after the 32-byte WAL header.
            // A truncated final frame is ignored.
            for (var off = WalHeader; off + FrameHeader + pageSize <= wal.Length; off += FrameHeader + pageSize)
            {
                var pgNo = BinaryPrimitives.ReadUInt32BigEndian(wal.AsSpan(off, 4));
                // A nonzero value here marks a commit frame; it is the database size after that
                // commit.
                var commit = BinaryPrimitives.ReadUInt32BigEndian(wal.AsSpan(off + 4, 4));
                var frameIndex = Frames.Count;
                Frames.Add((pgNo, off + FrameHeader));
                if (!Versions.TryGetValue(pgNo, out var list))
                    Versions[pgNo] = list = new List<(int, int)>();
                list.Add((frameIndex, off + FrameHeader));
                // MaxPage lets the page count cover pages that exist only in the WAL.
                if (pgNo > MaxPage) MaxPage = pgNo;
                if (commit != 0) commitFrames.Add(frameIndex);
            }

            _commitEnd = new int[Frames.Count];
            var c = 0;
            for (var f = 0; f < Frames.Count; f++)
            {
                while (c < commitFrames.Count && commitFrames[c] < f) c++;
                // Frames after the last commit map to the final frame. With seven frames and
                // commits at 2 and 5, frame 6 maps to 6.
                _commitEnd[f] = c < commitFrames.Count ? commitFrames[c] : Frames.Count - 1;
            }
        }
    }

    // A page view resolves a page to its freshest bytes at a frame cutoff (-1 = none): walk the
    // page's frames from newest to oldest and take the first one at or before the cutoff,
    // otherwise fall back to the main file. Isolating the page from later edits is what makes a
    // carve deliver the *pre-change* record while a later version holds the changed one.
    private sealed class PageReader
    {
        private readonly DbLayout _db;
        private readonly WalIndex? _wal;
        /// <summary>
        /// A limit of -1 matches no frame, since frame indexes start at 0, so every page comes from
        /// the main file.
        /// </summary>
        private readonly int _frameLimit;

        public PageReader(DbLayout db, WalIndex? wal, int frameLimit)
        {
            _db = db;
            _wal = wal;
            _frameLimit = frameLimit;
            // A WAL can grow the database past the main file, so the larger of the two counts is
            // used.
            PageCount = (uint)Math.Max(db.MainPageCount, wal?.MaxPage ?? 0u);
        }

        public uint PageCount { get; }

        public bool TryGet(uint pageNo, out byte[] buf, out int offset)
        {
            if (_wal is not null && _wal.Versions.TryGetValue(pageNo, out var versions))
            {
                // Versions are stored in file order, so walking backward finds the newest frame
                // within the limit first.
                for (var i = versions.Count - 1; i >= 0; i--)
                {
                    if (versions[i].FrameIndex <= _frameLimit)
                    {
                        buf = _wal.Bytes;
                        offset = versions[i].FrameOffset;
                        return true;
                    }
                }
            }

            if (pageNo >= 1 && pageNo <= _db.MainPageCount)
            {
                buf = _db.Bytes;
                // Pages are 1-based, so page 1 starts at byte 0.
                offset = ((int)pageNo - 1) * _db.PageSize;
                return true;
            }
            buf = Array.Empty<byte>();
            offset = 0;
            return false;
        }
    }
    #endregion

    #region Rollback journal page images

    /// <summary>
    /// Page images saved in a rollback journal (<c>&lt;db&gt;-journal</c>). SQLite writes each
    /// page's original bytes into the journal before the first change of a transaction, so an
    /// image still in the journal is from *before* that change.
    ///
    /// Layout: a header with the 8-byte magic d9 d5 05 f9 20 a1 63 d7, record count, nonce,
    /// original database page count, sector size and page size; the header occupies a whole
    /// sector, so the first page record starts at byte <c>sector</c>. Each page record is a
    /// 4-byte big-endian page number, page_size data bytes, then a 4-byte checksum = nonce plus
    /// every 200th data byte counting down from the page end. A record whose checksum cannot be
    /// checked or does not match is still returned, flagged as unverified.
    ///
    /// When the header was cleared, the first record is located by probing the possible
    /// sector sizes for a plausible page (<c>PlausiblePage</c>), which pins first-page records
    /// to the SQLite magic string too.
    /// </summary>
    internal static class RollbackJournal
    {
        // Bytes that must be present for a journal header.
        private const int HeaderBytes = 28;

        private static readonly byte[] Magic =
        {
            0xd9, 0xd5, 0x05, 0xf9, 0x20, 0xa1, 0x63, 0xd7
        };

        // SQLite's journal checksum: the nonce plus every 200th byte counting down from the page end.
        internal static uint Checksum(ReadOnlySpan<byte> page, uint nonce)
        {
            var sum = nonce;
            // The loop stops before index 0. Example: page size 4096 sums bytes 3896, 3696, … down
            // to 96.
            for (var i = page.Length - 200; i > 0; i -= 200) sum += page[i];
            return sum;
        }

        private static bool HasMagic(byte[] j, int at)
        {
            // HeaderBytes is required as well, so that ReadHeader can read fields up to byte 28
            // without going out of range.
            return at + HeaderBytes <= j.Length && j.AsSpan(at, 8).SequenceEqual(Magic);
        }

        // Reads the header at a slot; false when its page size does not match the database.
        private static bool ReadHeader(byte[] j, int at, int pageSize, out int sector, out uint? nonce)
        {
            // nRec at 8 is unused: records are walked until the end of the file.
            nonce = BinaryPrimitives.ReadUInt32BigEndian(j.AsSpan(at + 12, 4));
            sector = (int)BinaryPrimitives.ReadUInt32BigEndian(j.AsSpan(at + 20, 4));
            // The sector size must be a power of two from 512 to 65536; any other value falls back
            // to 512.
            if (sector is < 512 or > 65536 || (sector & (sector - 1)) != 0) sector = 512;
            var origPageSize = (int)BinaryPrimitives.ReadUInt32BigEndian(j.AsSpan(at + 24, 4));
            // A zero page size in the header is accepted, as it carries no information.
            return origPageSize == 0 || origPageSize == pageSize;
        }

        // Structural sanity for a candidate page: page-header type byte, and — for page 1 only —
        // the SQLite magic string.
        private static bool PlausiblePage(byte[] j, int at, int pageSize, bool first)
        {
            if (at + pageSize > j.Length) return false;
            // Only page 1 starts with the file magic; other pages are checked by type byte alone.
            if (first && !j.AsSpan(at, 16).SequenceEqual("SQLite format 3\0"u8)) return false;

            // Page-header type byte: 0x02/0x05 interior, 0x0a/0x0d leaf.
            var h = at + (first ? 100 : 0);
            var type = j[h];
            return type is 0x02 or 0x05 or 0x0a or 0x0d;
        }

        /// <summary>Reads the original-page images a journal holds.</summary>
        public static List<PageImage> Read(byte[] j, int pageSize, uint pageLimit)
        {
            var frames = new List<PageImage>();
            var recordBytes = 4 + pageSize + 4;
            // At least one 512-byte header slot plus one full record is needed.
            if (j.Length < 512 + recordBytes) return frames;

            // A page number this large means the record is not a page of this database;
            // the guard only has to reject absurd candidates.
            var maxPageNo = pageLimit + 4096;

            uint? nonce = null;
            int sector;
            if (HasMagic(j, 0))
            {
                if (!ReadHeader(j, 0, pageSize, out sector, out nonce)) return frames;
            }
            else
            {
                // Header cleared: find the first record at one of the possible sector sizes.
                sector = 0;
                int[] sectorSizes = { 512, 1024, 2048, 4096, 8192, 16384, 32768, 65536 };
                foreach (var cand in sectorSizes)
                {
                    // Larger sector sizes would place the first record even further out, so the
                    // probe stops here.
                    if (cand + recordBytes > j.Length) break;
                    var n = BinaryPrimitives.ReadUInt32BigEndian(j.AsSpan(cand, 4));
                    if (n >= 1 && n <= maxPageNo && PlausiblePage(j, cand + 4, pageSize, n == 1)) { sector = cand; break; }
                }
                if (sector == 0) return frames;
            }

            for (var off = sector; off + recordBytes <= j.Length;)
            {
                // A header found at a sector boundary starts a new segment — take its nonce and
                // sector size.
                if (off % sector == 0 && HasMagic(j, off))
                {
                    // A header whose page size does not match is skipped over but keeps the
                    // previous nonce and sector size.
                    if (ReadHeader(j, off, pageSize, out var s, out var n)) (nonce, sector) = (n, s);
                    // A header fills its whole sector, so records resume at the next sector
                    // boundary.
                    off += sector;
                    continue;
                }

                var pgNo = BinaryPrimitives.ReadUInt32BigEndian(j.AsSpan(off, 4));
                if (pgNo < 1 || pgNo > maxPageNo || !PlausiblePage(j, off + 4, pageSize, pgNo == 1))
                {
                    // Example: off 1000 with sector 512 resumes at 1024.
                    off = (off / sector + 1) * sector; // resync at the next sector slot
                    continue;
                }

                // A missing nonce, because the header was cleared, leaves the record unverified
                // rather than rejected.
                var verified = nonce.HasValue &&
                    Checksum(j.AsSpan(off + 4, pageSize), nonce.Value) == BinaryPrimitives.ReadUInt32BigEndian(j.AsSpan(off + 4 + pageSize, 4));
                // Offset points at the page data, past the 4-byte page number.
                frames.Add(new PageImage(pgNo, off + 4, verified));
                off += recordBytes;
            }

            return frames;
        }

        public readonly record struct PageImage(uint PageNo, int Offset, bool ChecksumVerified);
    }
    #endregion
}
