/*
 * Collects the outcome of one device scan: identity and mode, timing, completion and cancellation
 * flags, checkpoint links, any fatal error, and the recovered artifacts with warnings and device
 * facts. Counts and groupings are computed from the Artifacts list each time they are read, so
 * they match whatever has been added so far. Grouping by category goes through ResultCategories,
 * so reports share its folding of types into categories.
 */
namespace GalteNia.Core.Recovery;

public sealed class RecoveryResult
{
    public required string DeviceId { get; init; }

    public string? DeviceName { get; set; }

    public ScanMode Mode { get; init; }

    public string? OutputDirectory { get; init; }

    public System.DateTimeOffset StartedUtc { get; init; }

    public System.DateTimeOffset CompletedUtc { get; set; }

    public bool Completed { get; set; }

    public bool Cancelled { get; set; }

    public int DuplicateCount { get; set; }

    public string? CheckpointId { get; set; }

    public string? ResumedFromCheckpointId { get; set; }

    public string? FatalError { get; set; }

    public System.Collections.Generic.List<RecoveredArtifact> Artifacts { get; } = new System.Collections.Generic.List<RecoveredArtifact>();

    public System.Collections.Generic.List<string> Warnings { get; } = new System.Collections.Generic.List<string>();

    /// <summary>What is known of the device, as label and value, in the order the report lists them.</summary>
    public System.Collections.Generic.List<(string Label, string Value)> DeviceFacts { get; } = new System.Collections.Generic.List<(string Label, string Value)>();

    /// <summary>Whether records were read on the phone by the companion agent.</summary>
    public bool AgentCollected { get; set; }

    public System.TimeSpan Duration
    {
        get
        {
            // This is meaningful only once CompletedUtc has been set; while it still holds its
            // default value, the difference is negative.
            return this.CompletedUtc - this.StartedUtc;
        }
    }

    public int TotalCount
    {
        get
        {
            return this.Artifacts.Count;
        }
    }

    public int DeletedCount
    {
        get
        {
            // Each of these counts walks the whole artifact list again on every read.
            return global::System.Linq.Enumerable.Count(this.Artifacts, a => a.WasDeleted);
        }
    }

    public int VerifiedCount
    {
        get
        {
            return global::System.Linq.Enumerable.Count(this.Artifacts, a => a.Quality() == ArtifactQuality.Verified);
        }
    }

    public int ReconstructedCount
    {
        get
        {
            return global::System.Linq.Enumerable.Count(this.Artifacts, a => a.Quality() == ArtifactQuality.Reconstructed);
        }
    }

    public global::System.Collections.Generic.IEnumerable<global::System.Linq.IGrouping<ArtifactType, RecoveredArtifact>> ByType()
    {
        // This groups by exact type, and groups appear in the order their first artifact appears
        // in the list.
        return global::System.Linq.Enumerable.GroupBy(this.Artifacts, a => a.Type);
    }

    public global::System.Collections.Generic.IEnumerable<global::System.Linq.IGrouping<ArtifactType, RecoveredArtifact>> ByCategory()
    {
        // This groups by folded category: types outside the category set join ApplicationData, and
        // a Message from a chat app joins MessengerChat.
        return global::System.Linq.Enumerable.GroupBy(this.Artifacts, global::GalteNia.Core.Recovery.ResultCategories.Of);
    }
}
