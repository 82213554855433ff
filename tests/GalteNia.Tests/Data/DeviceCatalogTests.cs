using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Data;

public class DeviceCatalogTests
{
    private static IDeviceCatalog Catalog() => DataServices.Build().GetRequiredService<IDeviceCatalog>();

    [Fact]
    public void FindsModelsByCodeAndUsbIdsAndSearchNarrowsByWords()
    {
        var catalog = Catalog();

        // Model codes match regardless of case.
        Assert.Equal("Galaxy S9", catalog.FindByModelCode("sm-g960w")?.MarketingName);
        Assert.Equal("Pixel 7", catalog.FindByUsbIds("18d1", "4ee7")?.MarketingName);
        // A known vendor with an unknown product must give null; the vendor alone never matches.
        Assert.Null(catalog.FindByUsbIds("18D1", "0001"));
        // Every word must match; both sides are sorted since search order is not checked.
        Assert.Equal(["SM-G960W", "SM-S911B"], catalog.Search("samsung snapdragon").Select(e => e.ModelCode).Order());
        // An empty query returns the whole catalog.
        Assert.Equal(catalog.Count, catalog.Search("").Count);
    }

    [Fact]
    public void EnrichNamesAPhoneThatReportsOnlyItsCode()
    {
        // Only the code is known; Enrich must fill maker and chipset and replace Model with the
        // marketing name.
        var phone = new MobileDevice { DeviceId = "00008120-001", ModelCode = "iPhone15,2", Model = "iPhone15,2" };

        Catalog().Enrich(phone);

        Assert.Equal(("Apple", "iPhone 14 Pro", "A16 Bionic"), (phone.Manufacturer, phone.Model, phone.Chipset));
    }
}
