using System.Globalization;

namespace GalteNia.App.ViewModels;

/// <summary>One line of the live log on the scan page (page-scan.jsx's LOG).</summary>
/// <param name="Time">When the line was written.</param>
/// <param name="Text">The line itself.</param>
/// <param name="Kind">What sort of line it is.</param>
/// <param name="Detail">
/// An expandable, technical note. Normal users do not need to read it;
/// it is where the gory details and debug output live.
/// </param>
public sealed record LogEntry(DateTime Time, string Text, LogKind Kind, string? Detail = null)
{
    /// <summary>
    /// Shows the hour in 24-hour form with seconds and no date, so lines from different days look
    /// alike; the value is shown as stored, with no zone conversion.
    /// </summary>
    public string TimeText => Time.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
}
