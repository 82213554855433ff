/*
 * Looks up known device models by model code, USB ids or free-text search; the Find methods may
 * return null.
 */
using System.Collections.Generic;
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
