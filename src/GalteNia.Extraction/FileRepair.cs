namespace GalteNia.Extraction;

/// <summary>
/// Makes a viewable copy of a carved file cut short: the format's end marker is added where it is
/// missing. The cut itself is left as it was; the copy is written beside it.
/// </summary>
public static class FileRepair
{
    public sealed record RepairResult(string RepairedPath, string Note);

    private static readonly byte[] JpegEnd = [0xFF, 0xD9];
    private static readonly byte[] PngEnd = [0, 0, 0, 0, (byte)'I', (byte)'E', (byte)'N', (byte)'D', 0xAE, 0x42, 0x60, 0x82];

    /// <summary>Null when the carve type has no repair here, or the file already ends as it should.</summary>
    public static RepairResult? TryRepair(string path, string carveType)
    {
        byte[]? end = carveType.ToLowerInvariant() switch { "jpeg" or "jpg" => JpegEnd, "png" => PngEnd, _ => null };
        if (end is null || !File.Exists(path)) return null;
        var bytes = File.ReadAllBytes(path);
        if (bytes.AsSpan().EndsWith(end)) return null;
        var repaired = Path.Combine(Path.GetDirectoryName(path)!,
            Path.GetFileNameWithoutExtension(path) + " (repaired)" + Path.GetExtension(path));
        using (var o = File.Create(repaired)) { o.Write(bytes); o.Write(end); }
        return new RepairResult(repaired, $"the {carveType} was cut short; its end marker was added so it can be opened");
    }
}
