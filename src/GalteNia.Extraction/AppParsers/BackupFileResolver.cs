namespace GalteNia.Extraction.AppParsers;

/// <summary>
/// Maps a backup's logical path onto a file on disk, so the analysers can
/// read a backup's own files. Returns <c>null</c> when the file isn't in the
/// backup.
/// </summary>
public delegate string? BackupFileResolver(string logicalPath);
