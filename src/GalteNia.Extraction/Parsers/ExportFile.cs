using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Parsers;

/// <summary>One file inside a parsed OEM export: its path and a locator that opens its content.</summary>
public sealed record ExportFile(string RelativePath, long Size, DateTimeOffset? Modified, ContentLocator Locator)
{
    /// <summary>
    /// A path with no '/' gives LastIndexOf -1, so the whole path is the name.
    /// </summary>
    public string Name => RelativePath[(RelativePath.LastIndexOf('/') + 1)..];

    public string Extension => Path.GetExtension(Name).ToLowerInvariant();
}
