using GalteNia.Core.Abstractions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Engine;

public class SqliteRecoveryTests
{
    /// <summary>
    /// Built once and shared by every test in the class.
    /// </summary>
    private static readonly ISqliteRecovery Sqlite = EngineServices.Build().GetRequiredService<ISqliteRecovery>();

    private static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static async Task<List<CarvedSqliteRecord>> Carve(string db)
    {
        var found = new List<CarvedSqliteRecord>();
        await foreach (var r in Sqlite.CarveDeletedAsync(db)) found.Add(r);
        return found;
    }

    [Fact]
    public async Task ActiveRowsAndARowDeletedInTheWalAreRead()
    {
        var dir = EngineServices.TempDir();
        var live = Path.Combine(dir, "live.db");
        using (var c = new SqliteConnection($"Data Source={live};Pooling=False"))
        {
            c.Open();
            // secure_delete off keeps deleted cells' bytes in place. With WAL mode and
            // autocheckpointing off, every change stays in the -wal file instead of being moved
            // into the main database.
            Exec(c, "PRAGMA secure_delete=0; PRAGMA journal_mode=WAL; PRAGMA wal_autocheckpoint=0;");
            Exec(c, "CREATE TABLE message(id INTEGER PRIMARY KEY, body TEXT, sender TEXT)");
            Exec(c, "INSERT INTO message VALUES (1, 'see you at noon', 'Anna')");
            Exec(c, "INSERT INTO message VALUES (2, 'the code is 4471', 'Ben')");
            Exec(c, "INSERT INTO message VALUES (3, 'on my way home', 'Anna')");
            Exec(c, "DELETE FROM message WHERE id = 2");
            // The copy is taken while the connection is open, so the WAL is not checkpointed away.
            File.Copy(live, Path.Combine(dir, "msg.db"));
            File.Copy(live + "-wal", Path.Combine(dir, "msg.db-wal"));
        }
        var db = Path.Combine(dir, "msg.db");

        var tables = await Sqlite.ListTablesAsync(db);
        Assert.Contains("message", tables.Value);
        var rows = await Sqlite.ReadActiveAsync(db, "message");
        // Rows come back in rowid order, 1 then 3. Values[1] is the body column.
        Assert.Equal(["see you at noon", "on my way home"], rows.Value.Select(r => (string)r.Values[1]));

        var deleted = (await Carve(db)).Single(r => r.Values.Contains("the code is 4471"));
        // The method name must show the row was found in the WAL and not in the main file.
        Assert.Contains("Wal", deleted.Method.ToString());
        Assert.Contains("Ben", deleted.Values);
    }

    [Fact]
    public async Task ARowDeletedUnderARollbackJournalIsCarvedFromIt()
    {
        var dir = EngineServices.TempDir();
        var db = Path.Combine(dir, "sms.db");
        using (var c = new SqliteConnection($"Data Source={db};Pooling=False"))
        {
            c.Open();
            // PERSIST keeps the -journal file after the commit instead of deleting it, which is
            // checked after the connection closes.
            Exec(c, "PRAGMA secure_delete=0; PRAGMA journal_mode=PERSIST;");
            Exec(c, "CREATE TABLE sms(id INTEGER PRIMARY KEY, body TEXT, address TEXT)");
            Exec(c, "INSERT INTO sms VALUES (1, 'dinner at eight', '+4470001')");
            Exec(c, "INSERT INTO sms VALUES (2, 'the safe is open', '+4470002')");
            // The new row takes the deleted one's place, so only the journal still holds it.
            Exec(c, "BEGIN; DELETE FROM sms WHERE id = 2; INSERT INTO sms VALUES (3, 'call me tomorrow', '+4470003'); COMMIT;");
        }
        Assert.True(File.Exists(db + "-journal"));

        var deleted = (await Carve(db)).Single(r => r.Values.Contains("the safe is open"));
        // The method name must show the row came from the journal and not from the database file.
        Assert.Contains("Journal", deleted.Method.ToString());
    }
}
