using System.Globalization;

namespace GalteNia.Extraction;

public static partial class RowInterpreter
{
    /// <summary>
    /// A stored time value read on its epoch's scale: an integer, a real or a numeric string. Null
    /// for anything else, or for a value that lands outside 2000..tomorrow. Apple's absolute time
    /// is seconds, or nanoseconds where a newer store writes them.
    /// </summary>
    public static DateTimeOffset? Decode(object? value, TimeEpoch epoch)
    {
        double v;
        switch (value)
        {
            case long l: v = l; break;
            case int i: v = i; break;
            case double d: v = d; break;
            case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p): v = p; break;
            default: return null;
        }
        try
        {
            return Plausible(epoch switch
            {
                TimeEpoch.UnixSeconds => DateTimeOffset.UnixEpoch.AddSeconds(v),
                TimeEpoch.UnixMilliseconds => DateTimeOffset.UnixEpoch.AddMilliseconds(v),
                TimeEpoch.UnixMicroseconds => DateTimeOffset.UnixEpoch.AddTicks((long)(v * 10)),
                TimeEpoch.AppleAbsolute => AppleEpoch.AddSeconds(Math.Abs(v) > 1e11 ? v / 1e9 : v),
                TimeEpoch.WebKitMicroseconds => WebKitEpoch.AddTicks((long)(v * 10)),
                _ => DateTimeOffset.MinValue,
            });
        }
        catch (ArgumentOutOfRangeException)
        {
            // A value past the calendar's ends is no date at all.
            return null;
        }
    }
}
