/*
 * Declares SQLite recovery: active rows of a named table as column-to-string maps, the database's
 * table names, and a stream of carved deleted records tagged with table, page offset and a corrupt
 * flag.
 */
using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

public sealed record SqliteRow(string Table, IReadOnlyDictionary<string, string?> Values);
public sealed record CarvedSqliteRecord(string Table, long PageOffset, IReadOnlyList<string> Recovered, bool Corrupt = false);

public interface ISqliteRecovery
{
    Task<Result<IReadOnlyList<SqliteRow>>> ReadActiveAsync(string dbPath, string table, CancellationToken ct = default);
    IAsyncEnumerable<CarvedSqliteRecord> CarveDeletedAsync(string dbPath, CancellationToken ct = default);

    /// <summary>The database's own tables.</summary>
    Task<Result<IReadOnlyList<string>>> ListTablesAsync(string dbPath, CancellationToken ct = default);
}
