namespace GalteNia.Core.Abstractions;

/// <summary>What a finished device archive holds.</summary>
public sealed record ArchiveResult(
    string ZipPath,
    int FilesWritten,
    long BytesWritten,
    IReadOnlyList<ArchiveAppSummary> Apps,
    bool Rooted,
    IReadOnlyList<string> Notes,
    bool Truncated);

/// <summary>One app's share of an archive, by category.</summary>
public sealed record ArchiveAppSummary(string App, string? Package, IReadOnlyList<ArchiveCategoryCount> Categories);

public sealed record ArchiveCategoryCount(ArchiveCategory Category, int Files, long Bytes, ArchiveReach Reach);
