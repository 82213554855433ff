using System.Windows.Media;

namespace GalteNia.App.Controls;

/// <summary>One coloured stretch of a stacked storage bar: how many bytes, in which colour.</summary>
public sealed record BarSegment(long Bytes, Brush Brush);
