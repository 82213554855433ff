using System.Globalization;

namespace GalteNia.App.ViewModels;

/// <summary>A report file written by a past recovery.</summary>
public sealed record ReportFile(string Path, string Format, DateTime Created)
{
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// "g" gives the short date plus short time in the user's culture.
    /// </summary>
    public string When => Created.ToString("g", CultureInfo.CurrentCulture);
}

/// <summary>One category's count in a report, with its share drawn as a bar.</summary>
public sealed record ReportCategory(string Label, int Count, double Fraction)
{
    public string CountText => Count.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// Bars are never shorter than 3 so a zero count still shows; a fraction of 0.5 gives 28.
    /// </summary>
    public double BarHeight => Math.Max(3, Fraction * 56);
}
