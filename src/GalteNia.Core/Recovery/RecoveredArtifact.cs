/*
 * Holds one recovered item: its kind, where and how it was found, its text or output location,
 * size, hash, integrity and a free-form metadata map. The derived flags read that state. An item
 * with nothing written out yet counts as a pending copy. A pending copy, or an attachment not yet
 * recorded in metadata, means a fetch is still needed. Deletion is inferred from the source, the
 * recovery method or a metadata marker.
 */
namespace GalteNia.Core.Recovery;

using System.Text.Json.Serialization;

public sealed record RecoveredArtifact
{
    public const string AttachmentFileKey = "Attachment file";

    public const string OriginalDeletedKey = "Original deleted";

    public System.Guid Id { get; init; }

    public ArtifactType Type { get; init; }

    public ArtifactSource Source { get; init; }

    public RecoveryMethod Method { get; init; }

    public required string Title { get; init; }

    public string? TextContent { get; init; }

    public string? SourceApp { get; init; }

    public string? OriginalPath { get; init; }

    public string? OutputPath { get; init; }

    public ContentLocator Locator { get; init; }

    public ContentLocator AttachmentLocator { get; init; }

    [JsonIgnore]
    public bool IsPendingCopy
    {
        get
        {
            // An item still awaits copying when no output path is set and there is either a
            // locator to read from or the item came from the file index.
            return this.OutputPath == null && (this.Locator != null || this.Method == RecoveryMethod.FileIndex);
        }
    }

    [JsonIgnore]
    public bool NeedsFetch
    {
        get
        {
            // The && binds tighter than ||, so an attachment counts only when it has a locator and
            // no attachment file has been recorded in Metadata yet.
            return this.IsPendingCopy || this.AttachmentLocator != null && !this.Metadata.ContainsKey(AttachmentFileKey);
        }
    }

    public long SizeBytes { get; init; }

    public string? Sha256 { get; init; }

    public System.DateTimeOffset? ContentTimestampUtc { get; init; }

    public IntegrityScore Integrity { get; init; }

    public bool WasDeleted
    {
        get
        {
            ArtifactSource source = this.Source;
            bool deletedSource;
            if (!(source == ArtifactSource.SqliteDeletedRow || source == ArtifactSource.RecycleBin))
            {
                deletedSource = false;
            }
            else
            {
                deletedSource = true;
            }

            bool deleted = deletedSource;
            if (!deleted)
            {
                RecoveryMethod method = this.Method;
                bool carvedMethod;
                // The unsigned cast folds a range test into one compare. Underlying values 4 to 7
                // become 0 to 3 and count as carved, while lower values wrap to huge numbers and
                // fail. For example, 5 gives 1, which is carved, and 2 gives 4294967294, which is
                // not.
                if (!((uint)(method - 4) > 3u && method != RecoveryMethod.JournalRecovery))
                {
                    carvedMethod = true;
                }
                else
                {
                    carvedMethod = false;
                }

                deleted = carvedMethod;
            }

            return deleted || this.Metadata.ContainsKey(OriginalDeletedKey);
        }
    }

    public System.Collections.Generic.Dictionary<string, string> Metadata { get; init; }

    public RecoveredArtifact()
    {
        // Every instance gets a fresh Guid and its own empty metadata map, so lookups by key never
        // see a null dictionary.
        this.Id = global::System.Guid.NewGuid();
        this.Integrity = IntegrityScore.Unknown;
        this.Metadata = new global::System.Collections.Generic.Dictionary<string, string>();
    }
}
