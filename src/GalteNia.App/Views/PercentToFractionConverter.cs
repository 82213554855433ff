/*
 * Turns a percentage into a fraction clamped to 0–1: 42 gives 0.42, 150 gives 1; any non-double
 * gives 0.
 */
using System.Globalization;
using System.Windows.Data;

namespace GalteNia.App.Views;

public sealed class PercentToFractionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double percent ? Math.Clamp(percent / 100.0, 0, 1) : 0d;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
