/*
 * Declares device catalog lookups by model code or USB vendor and product IDs, plus text search
 * and enrichment of a MobileDevice.
 */
using GalteNia.Core.Devices;

namespace GalteNia.Core.Abstractions;

public interface IDeviceCatalog
{
    DeviceCatalogEntry? FindByModelCode(string modelCode);
    DeviceCatalogEntry? FindByUsbIds(string vendorId, string productId);
    IReadOnlyList<DeviceCatalogEntry> Entries { get; }
    IReadOnlyList<DeviceCatalogEntry> Search(string query);
    void Enrich(MobileDevice device);
    int Count { get; }
}
