using System.Globalization;
using System.Windows.Data;

namespace GalteNia.App.Controls;

/// <summary>
/// A fraction of something: <c>{Binding ProgressFraction, Converter={controls:FractionOf}, ConverterParameter=172}</c>.
/// The value is clamped to 0–1 and multiplied by the parameter.
/// </summary>
public sealed class FractionOfConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything other than a double, including null or a boxed int, counts as 0.
        double fraction = value is double d ? Math.Clamp(d, 0, 1) : 0;
        // A missing or non-numeric parameter gives 0. The parameter is parsed with the invariant
        // culture, so "172.5" reads the same in every locale.
        double of = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
        return fraction * of;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
