using System.Text.Json;

namespace GalteNia.Data;

/// <summary>A line of devices (one maker's series) and what recovery can expect from it.</summary>
public sealed record DeviceFamily(string Name, string Manufacturer, string Platform, List<string>? Models, string? Notes)
{
    /// <summary>True when the name, maker, platform or a model holds <paramref name="term"/> (ignoring case).</summary>
    public bool Matches(string term) =>
        new[] { Name, Manufacturer, Platform }.Concat(Models ?? [])
            .Any(f => f?.Contains(term, StringComparison.OrdinalIgnoreCase) == true);
}

/// <summary>The known device families, from the shipped <c>Resources/device-families.json</c>.</summary>
public static class DeviceFamilies
{
    public static IReadOnlyList<DeviceFamily> Load()
    {
        using var stream = typeof(DeviceFamilies).Assembly.GetManifestResourceStream("GalteNia.Data.Resources.device-families.json")!;
        return JsonSerializer.Deserialize<List<DeviceFamily>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
    }
}
