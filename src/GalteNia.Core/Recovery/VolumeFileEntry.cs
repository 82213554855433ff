namespace GalteNia.Core.Recovery;

/// <summary>
/// One file or directory found by reading a volume's <em>own data structures</em>
/// rather than by carving its content.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="State" /> records <em>what the file system is saying</em> about an entry.
/// It is never a judgement about whether the entry's data is recoverable or its name is trustworthy:
/// </para>
/// <list type="bullet">
///   <item><description><see cref="VolumeFileState.Live"/> — an allocated entry still in a directory.</description></item>
///   <item><description><see cref="VolumeFileState.Deleted"/> — the file system no longer lists it, but its entry still exists. The data itself may or may not now be overwritten; this layer does not look, and never claims recoverability.</description></item>
///   <item><description><see cref="VolumeFileState.Orphan"/> — an allocated entry whose parent directory is gone or was never read.</description></item>
/// </list>
///
/// <para>
/// A field that could not be read appears as null rather than being filled in.
/// </para>
/// </remarks>
public sealed record VolumeFileEntry
{
    /// <summary>The volume the entry was read from — a device path or an image file.</summary>
    public required string Volume { get; init; }

    /// <summary>
    /// The full path as far as the file system could still give it. For a record whose parent
    /// could not be resolved this is the bare name.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>The final path component, for a row that is not showing the wider path.</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>True when the entry itself is marked deleted.</summary>
    public bool IsDeleted { get; init; }

    /// <summary>True when an ancestor directory is itself deleted, so <see cref="Path"/> reaches through it.</summary>
    public bool InDeletedFolder { get; init; }

    /// <summary>Size in bytes per the directory entry; zero when the attribute was not present.</summary>
    public long SizeBytes { get; init; }

    /// <summary>Creation time, or null when it was not read.</summary>
    public DateTimeOffset? Created { get; init; }

    /// <summary>Last-modification time, or null when it was not read.</summary>
    public DateTimeOffset? Modified { get; init; }

    /// <summary>Last-access time, or null when it was not read.</summary>
    public DateTimeOffset? Accessed { get; init; }

    /// <summary>True when the times were recorded without a time zone.</summary>
    public bool TimesWithoutZone { get; init; }

    /// <summary>Live, deleted, or an orphan entry — see the type remarks.</summary>
    public VolumeFileState State { get; init; }

    /// <summary>
    /// The byte ranges that held this entry's data, as far as the file system still records them.
    /// On a deleted entry these may or may not still hold the file's content.
    /// </summary>
    public IReadOnlyList<ByteRange> Extents { get; init; } = [];

    /// <summary>Non-fatal notes — withheld times, a damaged record, a name that could not be read.</summary>
    public string? Note { get; init; }
}
