using GalteNia.Core.Abstractions;
using GalteNia.Tests.Devices;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.App;

/// <summary>The Tools screen's jobs that no library test takes, through the services the App registers.</summary>
[Collection("phones")]
public class ToolsJobsTests
{
    [Fact]
    public async Task AgentIsAddedWithoutOpeningAndRemovedFromThePhone()
    {
        var phones = new PhoneFolders();
        phones.Android("R58M12345");
        using var sp = phones.Services();
        var companion = sp.GetRequiredService<ICompanionService>();

        // Installing must leave the agent present, and removing must clear it so IsInstalledAsync
        // turns false again.
        var added = await companion.InstallAsync("R58M12345", phones.Apk("in.dravovia.galtenia.companion", 19));
        Assert.True(added.IsSuccess, added.Error);
        Assert.True(await companion.IsInstalledAsync("R58M12345"));

        var removed = await companion.RemoveAsync("R58M12345");
        Assert.True(removed.IsSuccess, removed.Error);
        Assert.False(await companion.IsInstalledAsync("R58M12345"));
    }
}
