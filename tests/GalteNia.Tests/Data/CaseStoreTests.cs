using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Data;

/// <summary>
/// DataHome.In redirects a process-wide folder, so this collection must not run in parallel with
/// others that touch the environment.
/// </summary>
[Collection("environment")]
public class CaseStoreTests
{
    // The store lives in LocalApplicationData/GalteNiaPro; it is pointed at a temp folder only while the store is built.
    private static ICaseRepository StoreIn(string dataHome) => DataHome.In(dataHome, () => DataServices.Build().GetRequiredService<ICaseRepository>());

    [Fact]
    public async Task SavedResultsLandInCasesListedNewestFirst()
    {
        var home = Directory.CreateTempSubdirectory("gn-cases-").FullName;
        var cases = StoreIn(home);
        await cases.InitializeAsync();

        var first = await cases.CreateCaseAsync("Galaxy S9 · first", "tester");
        // The pause makes the two Created times differ, so newest-first is decided by time.
        await Task.Delay(20);
        var second = await cases.CreateCaseAsync("Galaxy S9 · second", "tester");
        var result = new RecoveryResult { DeviceId = "R58M", StartedUtc = DateTimeOffset.UtcNow, Completed = true };
        result.Artifacts.Add(new RecoveredArtifact { Title = "photo.jpg", Type = ArtifactType.Photo });
        result.Artifacts.Add(new RecoveredArtifact { Title = "sms", Type = ArtifactType.Message, Source = ArtifactSource.SqliteDeletedRow });
        await cases.SaveResultAsync(second, result);

        var listed = await cases.ListCasesAsync();
        Assert.Equal([(second, "Galaxy S9 · second"), (first, "Galaxy S9 · first")], listed.Select(c => (c.Id, c.Name)));
        Assert.True(listed[0].Created > listed[1].Created);
        // Created must be the creation instant, within the last minute.
        Assert.InRange(listed[0].Created, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);

        // The summary row is read straight from the database file under the redirected home.
        await using var cn = new SqliteConnection($"Data Source={Path.Combine(home, "GalteNiaPro", "cases.db")}");
        await cn.OpenAsync();
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT case_id, total_count, deleted_count FROM results";
        await using var r = await cmd.ExecuteReaderAsync();
        Assert.True(await r.ReadAsync());
        // Two artifacts saved, one of them from a deleted SQLite row, give total 2 and deleted 1.
        Assert.Equal((second, 2L, 1L), (r.GetString(0), r.GetInt64(1), r.GetInt64(2)));
    }

    [Fact]
    public async Task InitializingAnExistingStoreKeepsItsCases()
    {
        var home = Directory.CreateTempSubdirectory("gn-cases-").FullName;
        var cases = StoreIn(home);
        await cases.InitializeAsync();
        var id = await cases.CreateCaseAsync("kept", "tester");

        // A second store over the same folder must open the existing database without dropping its
        // cases.
        var again = StoreIn(home);
        await again.InitializeAsync();

        Assert.Equal(id, Assert.Single(await again.ListCasesAsync()).Id);
    }
}
