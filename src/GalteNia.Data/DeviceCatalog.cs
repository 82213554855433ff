using System.Text.Json;
using System.Text.Json.Serialization;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;

namespace GalteNia.Data;

/// <summary>
/// The device catalogue, read once from the embedded <c>Resources/device-catalog.json</c>.
/// Names a phone from its model code or its USB vendor and product ids.
/// </summary>
public sealed class DeviceCatalog : IDeviceCatalog
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public DeviceCatalog()
    {
        using var stream = typeof(DeviceCatalog).Assembly.GetManifestResourceStream("GalteNia.Data.Resources.device-catalog.json")!;
        Entries = JsonSerializer.Deserialize<List<DeviceCatalogEntry>>(stream, Json) ?? [];
    }

    public IReadOnlyList<DeviceCatalogEntry> Entries { get; }

    public int Count => Entries.Count;

    public DeviceCatalogEntry? FindByModelCode(string modelCode) =>
        Entries.FirstOrDefault(e => string.Equals(e.ModelCode, modelCode?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Ids are compared as the hex text they are written in ("04E8"), ignoring case.</summary>
    public DeviceCatalogEntry? FindByUsbIds(string vendorId, string productId) =>
        Entries.FirstOrDefault(e => string.Equals(e.UsbVendorId, vendorId, StringComparison.OrdinalIgnoreCase)
            && (e.UsbProductIds ?? []).Contains(productId, StringComparer.OrdinalIgnoreCase));

    /// <summary>Entries holding every word of the query in their code, name, maker or chipset;
    /// an empty query gives all.</summary>
    public IReadOnlyList<DeviceCatalogEntry> Search(string query)
    {
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return Entries.Where(e => words.All(w =>
            new[] { e.ModelCode, e.MarketingName, e.Manufacturer, e.Chipset }
                .Any(f => f?.Contains(w, StringComparison.OrdinalIgnoreCase) == true))).ToList();
    }

    /// <summary>
    /// Fills what the phone did not say from its catalogue row: found by model code, else by
    /// USB ids. A model that is only the code ("iPhone15,2") gets the marketing name.
    /// </summary>
    public void Enrich(MobileDevice device)
    {
        var entry = (device.ModelCode is { Length: > 0 } code ? FindByModelCode(code) : null)
            ?? (device.UsbVendorId is { } vid && device.UsbProductId is { } pid ? FindByUsbIds(vid, pid) : null);
        if (entry is null) return;
        device.ModelCode ??= entry.ModelCode;
        device.Manufacturer ??= entry.Manufacturer;
        if (entry.MarketingName is not null
            && (string.IsNullOrWhiteSpace(device.Model) || string.Equals(device.Model, entry.ModelCode, StringComparison.OrdinalIgnoreCase)))
            device.Model = entry.MarketingName;
        device.Chipset ??= entry.Chipset;
    }
}
