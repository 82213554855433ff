using System.Globalization;
using Microsoft.Data.Sqlite;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;

namespace GalteNia.Data;

/// <summary>
/// The case index: one SQLite file (cases.db) in the program's local data folder. A case holds
/// its name, operator and creation time; each saved scan adds one result row with its counts.
/// </summary>
public sealed class SqliteCaseRepository : ICaseRepository
{
    /// <summary>
    /// There is one store per user, under the local application-data folder.
    /// </summary>
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNiaPro", "cases.db");

    /// <summary>
    /// IF NOT EXISTS lets the script run against an existing store. It never alters an existing
    /// table, so a column added here does not reach a file that already exists.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS cases (
            id TEXT PRIMARY KEY,
            name TEXT NOT NULL,
            operator TEXT,
            created_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS results (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            case_id TEXT NOT NULL REFERENCES cases(id),
            device_id TEXT NOT NULL,
            device_name TEXT,
            mode TEXT NOT NULL,
            output_directory TEXT,
            started_utc TEXT NOT NULL,
            completed_utc TEXT NOT NULL,
            completed INTEGER NOT NULL,
            cancelled INTEGER NOT NULL,
            total_count INTEGER NOT NULL,
            deleted_count INTEGER NOT NULL,
            verified_count INTEGER NOT NULL,
            reconstructed_count INTEGER NOT NULL,
            duplicate_count INTEGER NOT NULL,
            fatal_error TEXT);
        """;

    /// <summary>
    /// Each call opens its own connection, and the caller disposes of it.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path }.ToString());
        await cn.OpenAsync(ct).ConfigureAwait(false);
        return cn;
    }

    /// <summary>Creates the folder and the tables when absent; an existing store keeps its rows.</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The folder must exist before the first open: opening creates the database file but not
        // its folder.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await using var cn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        // Both CREATE statements run from this one command.
        cmd.CommandText = Schema;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<string> CreateCaseAsync(string name, string operatorName, CancellationToken ct = default)
    {
        // "N" gives 32 hex digits without hyphens.
        var id = Guid.NewGuid().ToString("N");
        await using var cn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO cases (id, name, operator, created_utc) VALUES ($id, $name, $operator, $created)";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$operator", operatorName);
        // Round-trip UTC text always ends in +00:00 and has a fixed width, which is what lets
        // ListCasesAsync sort it as text.
        cmd.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return id;
    }

    public async Task SaveResultAsync(string caseId, RecoveryResult result, CancellationToken ct = default)
    {
        await using var cn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO results (case_id, device_id, device_name, mode, output_directory, started_utc, completed_utc,
                completed, cancelled, total_count, deleted_count, verified_count, reconstructed_count, duplicate_count, fatal_error)
            VALUES ($case, $device, $deviceName, $mode, $output, $started, $completedUtc,
                $completed, $cancelled, $total, $deleted, $verified, $reconstructed, $duplicates, $error)
            """;
        cmd.Parameters.AddWithValue("$case", caseId);
        cmd.Parameters.AddWithValue("$device", result.DeviceId);
        // A missing device name, output folder or error is stored as SQL NULL.
        cmd.Parameters.AddWithValue("$deviceName", (object?)result.DeviceName ?? DBNull.Value);
        // The mode is stored by its enum name, so renaming a member changes what new rows hold.
        cmd.Parameters.AddWithValue("$mode", result.Mode.ToString());
        cmd.Parameters.AddWithValue("$output", (object?)result.OutputDirectory ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$started", result.StartedUtc.ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$completedUtc", result.CompletedUtc.ToString("O", CultureInfo.InvariantCulture));
        // The flags are bound as booleans and stored as the integers 1 or 0.
        cmd.Parameters.AddWithValue("$completed", result.Completed);
        cmd.Parameters.AddWithValue("$cancelled", result.Cancelled);
        cmd.Parameters.AddWithValue("$total", result.TotalCount);
        cmd.Parameters.AddWithValue("$deleted", result.DeletedCount);
        cmd.Parameters.AddWithValue("$verified", result.VerifiedCount);
        cmd.Parameters.AddWithValue("$reconstructed", result.ReconstructedCount);
        cmd.Parameters.AddWithValue("$duplicates", result.DuplicateCount);
        cmd.Parameters.AddWithValue("$error", (object?)result.FatalError ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Every case, newest first.</summary>
    public async Task<IReadOnlyList<(string Id, string Name, DateTimeOffset Created)>> ListCasesAsync(CancellationToken ct = default)
    {
        var list = new List<(string Id, string Name, DateTimeOffset Created)>();
        await using var cn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        // Times are stored as round-trip UTC text, so text order is time order; rowid breaks ties.
        cmd.CommandText = "SELECT id, name, created_utc FROM cases ORDER BY created_utc DESC, rowid DESC";
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add((r.GetString(0), r.GetString(1),
                DateTimeOffset.Parse(r.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
        return list;
    }
}
