namespace GalteNia.App.ViewModels;

/// <summary>One logical row in the flattened list — render-only, never selected/edited directly.</summary>
public sealed record ArtifactRow(IReadOnlyList<ArtifactItem> Items);
