using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

// recovers rows from SQLite databases, including deleted records still sitting in the
// free space
public interface ISqliteRecovery
{
    Task<Result<IReadOnlyList<SqliteRow>>> ReadActiveAsync(string dbPath, string table, CancellationToken ct = default);
    /// <summary>
    /// Unlike its siblings, carving yields records one by one with no Result wrapped around them.
    /// </summary>
    IAsyncEnumerable<CarvedSqliteRecord> CarveDeletedAsync(string dbPath, CancellationToken ct = default);
    Task<Result<IReadOnlyList<string>>> ListTablesAsync(string dbPath, CancellationToken ct = default);
}
