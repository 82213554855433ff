using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Engine;

/// <summary>
/// Tests in one collection never run in parallel. This matters because DataHome.In redirects the
/// data folder for the whole process while it runs.
/// </summary>
[Collection("environment")]
public class CheckpointStoreTests
{
    // The index lives in LocalApplicationData/GalteNiaPro/checkpoints; it is pointed at a temp folder only while the store is built.
    private static ICheckpointStore StoreIn(string dataHome) => DataHome.In(dataHome, () => EngineServices.Build().GetRequiredService<ICheckpointStore>());

    [Fact]
    public async Task CheckpointsAreSavedListedLoadedAndDeleted()
    {
        var home = EngineServices.TempDir();
        var store = StoreIn(home);
        var output = EngineServices.TempDir();
        var cp = new ScanCheckpoint { Id = "scan-1", DeviceId = "R58M", CaseId = "case-1", OutputDirectory = output };
        cp.CompletedStages.Add("Photos");

        await store.SaveAsync(cp);
        // The file is named after the id. The store keeps the temp home it was built with, even
        // after DataHome.In has finished.
        Assert.True(File.Exists(Path.Combine(home, "GalteNiaPro", "checkpoints", "scan-1.json")));
        Assert.Equal(["scan-1"], (await store.ListAsync()).Select(c => c.Id));
        // A checkpoint is loaded by output folder plus id. It only resumes into the folder it was
        // saved with.
        var loaded = await store.LoadAsync(output, "scan-1");
        Assert.Equal(["Photos"], loaded!.CompletedStages);
        // Another case folder cannot resume it.
        Assert.Null(await store.LoadAsync(EngineServices.TempDir(), "scan-1"));

        await store.DeleteAsync(output, "scan-1");
        Assert.Empty(await store.ListAsync());
        Assert.Null(await store.LoadAsync(output, "scan-1"));
    }

    [Fact]
    public async Task AnIdThatWouldLeaveTheIndexIsRefused()
    {
        var store = StoreIn(EngineServices.TempDir());
        // As a file name, "../x" would resolve outside the checkpoints folder. Both saving and
        // loading must throw instead.
        var cp = new ScanCheckpoint { Id = "../x", DeviceId = "R58M", CaseId = "c", OutputDirectory = EngineServices.TempDir() };
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(cp));
        await Assert.ThrowsAsync<ArgumentException>(() => store.LoadAsync(cp.OutputDirectory, "../x"));
    }
}
