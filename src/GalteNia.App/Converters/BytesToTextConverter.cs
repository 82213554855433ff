using System.Globalization;
using System.Windows.Data;
using GalteNia.App.Localization;

namespace GalteNia.App.Converters;

/// <summary>A byte count as text: "524 bytes", "12 KB", "1.5 MB", "412.5 GB".</summary>
public sealed class BytesToTextConverter : IValueConverter
{
    /// <summary>
    /// Units are binary, 1 KB being 1024 bytes; KB has no decimals, MB and up have one. A negative
    /// count (unknown size) shows as "0 bytes".
    /// </summary>
    public static string Format(long bytes)
    {
        var b = Math.Max(0, bytes);
        if (b >= 1024L * 1024 * 1024 * 1024) return Loc.F("{0:N1} TB", b / (1024.0 * 1024 * 1024 * 1024));
        if (b >= 1024L * 1024 * 1024) return Loc.F("{0:N1} GB", b / (1024.0 * 1024 * 1024));
        if (b >= 1024L * 1024) return Loc.F("{0:N1} MB", b / (1024.0 * 1024));
        if (b >= 1024L) return Loc.F("{0:N0} KB", b / 1024.0);
        return Loc.F("{0:N0} bytes", b);
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        long l => Format(l),
        int i => Format(i),
        double d => Format((long)d),
        _ => "",
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
