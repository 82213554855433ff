/*
 * Turns a device maker string and a property-lookup callback into a readable vendor skin name with
 * its version. It returns null when the maker is unrecognized or the needed properties are absent.
 * Makers are checked in a fixed order.
 */
namespace GalteNia.App.ViewModels;

public static class SkinVersion
{
    public static async Task<string?> ReadAsync(string maker, Func<string, Task<string?>> prop)
    {
        maker = maker?.Trim() ?? "";
        // Case-insensitive substring match, so a maker like "Xiaomi Redmi" also counts as "redmi".
        bool madeBy(params string[] names) => names.Any(n => maker.Contains(n, StringComparison.OrdinalIgnoreCase));
        if (madeBy("samsung")) return OneUi(await prop("ro.build.version.oneui"));
        if (madeBy("xiaomi", "redmi", "poco"))
        {
            // TrimStart drops any leading run of O/S letters, so "OS1.0" becomes "HyperOS 1.0".
            if (await prop("ro.mi.os.version.name") is { } hyper) return "HyperOS " + hyper.TrimStart('O', 'S', 'o', 's');
            if (await prop("ro.miui.ui.version.name") is { } miui) return "MIUI " + miui.TrimStart('V', 'v');
            return null;
        }
        if (madeBy("realme") && await prop("ro.build.version.realmeui") is { } realmeui) return "realme UI " + Short(realmeui);
        // A realme device with no realmeui property falls through to here.
        if (madeBy("oneplus", "oppo", "realme") && await prop("ro.build.version.oplusrom") is { } oplus)
            return (madeBy("oneplus") ? "OxygenOS " : madeBy("realme") ? "realme UI " : "ColorOS ") + Short(oplus);
        if (madeBy("huawei") && await prop("ro.build.version.emui") is { } emui) return emui.Replace("EmotionUI_", "EMUI ", StringComparison.OrdinalIgnoreCase);
        if (madeBy("honor") && await prop("ro.build.version.magic") is { } magic) return "MagicOS " + magic;
        return null;
    }

    /// <summary>
    /// For example, 50100 gives "One UI 5.1", while non-numbers or values under 10000 give null.
    /// </summary>
    public static string? OneUi(string? raw) => int.TryParse(raw, out var n) && n >= 10000 ? $"One UI {n / 10000}.{(n / 100) % 100}" : null;
    static string Short(string v)
    {
        // For example, "V13.1.0" becomes "13.1" and "V14" stays "14".
        var p = v.TrimStart('V', 'v').Split('.');
        return p.Length >= 2 ? p[0] + "." + p[1] : p[0];
    }
}
