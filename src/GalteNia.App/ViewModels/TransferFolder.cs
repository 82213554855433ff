namespace GalteNia.App.ViewModels;

/// <summary>A folder offered for file transfer.</summary>
public sealed record TransferFolder(string Key, string Title, string Hint);
