using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Core.Recovery;

namespace GalteNia.App.Converters;

/// <summary>An artifact type's category name, as the results page titles it.</summary>
public sealed class ArtifactTypeToLabelConverter : IValueConverter
{
    /// <summary>The category name of the type (ResultCategories.Name); no type is the "All items" tab.</summary>
    public static string Label(ArtifactType? type) => type is { } t ? Loc.Label(ResultCategories.Name(t)) : Loc.Label("All items");

    /// <summary>
    /// Anything that is not an ArtifactType, null included, gets the "All items" label.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Label(value as ArtifactType?);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>The colour each category is drawn in (chips, the storage bar, the copy animation).</summary>
public sealed class ArtifactTypeToBrushConverter : IValueConverter
{
    /// <summary>
    /// This is keyed on the category, so every type in a category shares one colour, and categories
    /// not listed share the fallback.
    /// </summary>
    public static Color ColorFor(ArtifactType type) => ResultCategories.Of(type) switch
    {
        ArtifactType.Photo => Color.FromRgb(0x0A, 0x84, 0xFF),
        ArtifactType.Video => Color.FromRgb(0xFF, 0x37, 0x5F),
        ArtifactType.Audio => Color.FromRgb(0xFF, 0x9F, 0x0A),
        ArtifactType.Document => Color.FromRgb(0x5E, 0x5C, 0xE6),
        ArtifactType.MessengerChat => Color.FromRgb(0x30, 0xD1, 0x58),
        ArtifactType.Contact => Color.FromRgb(0xBF, 0x5A, 0xF2),
        ArtifactType.CallLog => Color.FromRgb(0x34, 0xC7, 0x59),
        ArtifactType.Message => Color.FromRgb(0x64, 0xD2, 0xFF),
        _ => Color.FromRgb(0x8E, 0x8E, 0x93),
    };

    /// <summary>
    /// It is shared by every converter instance and any calling thread, hence the lock around it.
    /// </summary>
    private static readonly Dictionary<ArtifactType, SolidColorBrush> Brushes = new();

    /// <summary>A frozen brush of <see cref="ColorFor"/>, one per type.</summary>
    public static Brush? For(ArtifactType? type)
    {
        if (type is not { } t) return null;
        lock (Brushes)
        {
            if (!Brushes.TryGetValue(t, out var b))
            {
                b = new SolidColorBrush(ColorFor(t));
                // The brush is frozen so the cached instance can be shared across threads and
                // never changes under a binding.
                b.Freeze();
                Brushes[t] = b;
            }
            return b;
        }
    }

    /// <summary>
    /// With no type the binding gets UnsetValue, so it falls back to its FallbackValue or the
    /// property's default instead of a null brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => For(value as ArtifactType?) ?? (object)System.Windows.DependencyProperty.UnsetValue;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>An icon-font glyph for each category.</summary>
public sealed class ArtifactTypeToGlyphConverter : IValueConverter
{
    /// <summary>
    /// This is keyed on the category like ColorFor. With no type it shows the same glyph as
    /// Document.
    /// </summary>
    public static string Glyph(ArtifactType? type) => type is { } t ? ResultCategories.Of(t) switch
    {
        ArtifactType.Photo => "\uEB9F",
        ArtifactType.Video => "\uE714",
        ArtifactType.Audio => "\uE8D6",
        ArtifactType.Document => "\uE8A5",
        ArtifactType.MessengerChat => "\uE8F2",
        ArtifactType.Contact => "\uE77B",
        ArtifactType.CallLog => "\uE717",
        ArtifactType.Message => "\uE8BD",
        _ => "\uE74C",
    } : "\uE8A5";

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Glyph(value as ArtifactType?);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
