/*
 * WPF value converters that compare a bound value with the converter parameter as case-insensitive
 * text. EqualsToBoolConverter suits radio-style two-way bindings, turning a checked state back
 * into the parameter as an enum, int or raw value; EqualsToVisibilityConverter shows or collapses
 * an element and is one-way.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalteNia.App;

public sealed class EqualsToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not null && parameter is not null &&
           string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // An uncheck does not write back, so only the newly checked option updates the source.
        if (value is not true || parameter is null)
        {
            return Binding.DoNothing;
        }

        if (targetType.IsEnum)
        {
            return Enum.Parse(targetType, parameter.ToString()!, ignoreCase: true);
        }

        return targetType == typeof(int) ? int.Parse(parameter.ToString()!, CultureInfo.InvariantCulture) : parameter;
    }
}

public sealed class EqualsToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var param = parameter?.ToString() ?? "";
        // A leading ! inverts the result and | separates alternatives, so "!A|B" collapses for a
        // or B and shows otherwise.
        var invert = param.StartsWith('!');
        if (invert)
        {
            param = param[1..];
        }

        var valueText = value?.ToString() ?? "";
        var match = param.Split('|').Any(x => string.Equals(x, valueText, StringComparison.OrdinalIgnoreCase));
        return (match ^ invert) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
