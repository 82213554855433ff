/*
 * Subtracts the numeric parameter from a double, never going below zero: 300 with "48" gives 252,
 * and 30 with "48" gives 0.
 */
using System.Globalization;
using System.Windows.Data;

namespace GalteNia.App.Views;

public sealed class SubtractConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Invariant parsing makes "12.5" read the same under any culture; a non-double value or
        // unparsable parameter yields UnsetValue.
        if (value is not double width || !double.TryParse(parameter as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var subtract))
        {
            return global::System.Windows.DependencyProperty.UnsetValue;
        }
        return Math.Max(0, width - subtract);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
