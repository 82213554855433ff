namespace GalteNia.Extraction;

/// <summary>The epoch and unit a stored timestamp counts in.</summary>
public enum TimeEpoch
{
    /// <summary>
    /// Which values a timestamp is read under; each name gives epoch and unit together.
    /// </summary>
    UnixSeconds,
    UnixMilliseconds,
    AppleAbsolute,
    WebKitMicroseconds,
    UnixMicroseconds,
}
