namespace GalteNia.Core.Recovery;

/// <summary>
/// Where a recovered artifact's readable content lives. Copy, Export, Reveal
/// and Preview all resolve content through this instead of assuming a plain
/// file path, so the same actions work across folders, backup databases and
/// backup entries. Records serialize and round-trip without provider access.
/// </summary>
public record ContentLocator
{
    /// <summary>
    /// An artifact without a locator is treated as a plain file, preferring its temporary copy over
    /// the original path.
    /// </summary>
    public static ContentLocator From(RecoveredArtifact artifact) =>
        artifact.Locator ?? new ContentLocator
        {
            Kind = ContentLocatorKind.File,
            Path = artifact.TempPath ?? artifact.OriginalPath,
            Length = artifact.SizeBytes,
            FileName = artifact.FileName,
            DeviceSnapshot = true
        };

    public ContentLocatorKind Kind { get; init; } = ContentLocatorKind.File;
    public string? Path { get; init; }
    public string? EntryPath { get; init; }
    public string? EntryFileId { get; init; }
    public bool EntryEncrypted { get; init; }

    // Raw key bytes are never serialized: persisted recovery data is encrypted,
    // so a key must not be reachable by serializing a built-in record. Nothing
    // reads a saved locator's key (the entry's encryption key is carried rather
    // than serialized).
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[]? EntryKey { get; init; }
    public string? TableName { get; init; }
    public string? PrimaryKeyColumn { get; init; }
    /// <summary>
    /// This value is meaningful only together with PrimaryKeyColumn and TableName; 0 is the
    /// default, not an "absent" marker.
    /// </summary>
    public long PrimaryKeyValue { get; init; }
    public string? ColumnName { get; init; }
    public long Offset { get; init; }
    /// <summary>
    /// -1 means the length is unknown; locators built from backup entries also use this value for a
    /// zero size.
    /// </summary>
    public long Length { get; init; } = -1;
    public string? FileName { get; init; }
    public string? MimeType { get; init; }
    public bool DeviceSnapshot { get; init; }

    // The locator shapes the recovery copy targets materialize from (distinct
    // from Path-as-blob). Backup-relative so the saved-artifact record (Core
    // cannot redeclare Engine locators without dragging Sqlite/SeekableStream
    // into Core) and the manifest persist portably; Engine's LocatorResolver
    // re-creates AndroidTarEntryLocator / SqliteRowLocator from these.
    /// <summary>Backup-relative manifest path of the entry inside an Android
    /// .tar or iOS Manifest.db file-table backup.</summary>
    public string? BackupEntry { get; init; }
    /// <summary>Bytes are a SQLite database (copy WAL/SHM siblings alongside).</summary>
    public bool IsSqlite { get; init; }
    /// <summary>Database the table lives in (logical source path) — the
    /// column-blob shapes (on-device SQLite table, Android backup sqlite,
    /// iOS QuickLook databases) name their database here, distinct from
    /// <see cref="Path"/> which the primary-key shape uses for the dump file.</summary>
    public string? TablePath { get; init; }
    /// <summary>The row's digit-normalized phone key, matched back to a column
    /// at resolve time when PrimaryKeyColumn is absent (trap: phone-key table).</summary>
    public string? RowPhoneKey { get; init; }
    /// <summary>App data directory children copy via a recursive directory pull
    /// rather than a single-file pull (trap: Android app-data directory locators).</summary>
    public bool IsDirectory { get; init; }
    /// <summary>Expected total byte count of a recursively-copied media
    /// directory, captured BEFORE the deferred copy runs. A recursive pull that
    /// lands a different total (the `documents` regression: Android reports 0
    /// bytes on the root `documents` collection node) is rescued — the whole
    /// replay-app media tree is pulled instead — so the kept folder is never a
    /// silent empty shell. -1 = unknown (no directory listing available).</summary>
    public long LastKnownSize { get; init; } = -1;
}
