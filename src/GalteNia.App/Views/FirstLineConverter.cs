using System.Globalization;
using System.Windows.Data;

namespace GalteNia.App.Views;

/// <summary>
/// Shows only the first line of a multi-line text.
/// </summary>
public sealed class FirstLineConverter : IValueConverter
{
    /// <summary>
    /// Splits at \n and trims a trailing \r, so "a\r\nb" gives "a". A non-string value passes
    /// through unchanged.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string text) return value;
        return text.Split('\n')[0].TrimEnd('\r');
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
