namespace GalteNia.App.ViewModels;

/// <summary>One page of the Look layout, as data the row renders over.</summary>
/// <param name="Glyph">The line-art glyph drawn on the row.</param>
/// <param name="Label">The plain-English name the row shows.</param>
public sealed record LookPlace(string Glyph, string Label);
