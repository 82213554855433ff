using GalteNia.Data;

namespace GalteNia.Tests.Data;

public class AppSupportRegistryTests
{
    [Fact]
    public void InstalledIdsMatchKnownAppsAndTheRestAreCounted()
    {
        var registry = AppSupportRegistry.Load();
        // The duplicate com.example.notes must count once, so UnknownCount stays 1.
        string[] installed = ["com.whatsapp", "org.telegram.messenger", "com.example.notes", "com.example.notes"];

        var apps = registry.Match(false, installed);

        // The expected order differs from the input order, so results are not in id order.
        Assert.Equal(["Telegram", "WhatsApp"], apps.Where(a => a.Installed).Select(a => a.Name));
        Assert.Contains(apps, a => a is { Name: "Signal", Installed: false });
        Assert.Equal(1, registry.UnknownCount(false, installed));
        // With true, a differently formed id for the same app must still match WhatsApp.
        Assert.Contains(registry.Match(true, ["net.whatsapp.WhatsApp"]), a => a is { Name: "WhatsApp", Installed: true });
    }
}
