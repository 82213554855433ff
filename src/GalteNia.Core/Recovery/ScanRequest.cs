/*
 * Describes what a scan should do: the device, mode, output directory, optional sources, keys,
 * password and checkpoint to resume, and which categories to keep. Wants filters by type before
 * anything is found, while Accepts filters a finished artifact, which may fold into MessengerChat
 * through its source app. Both require the category to be shown in the scan mode and selected.
 */
namespace GalteNia.Core.Recovery;

public sealed class ScanRequest
{
    public required string DeviceId { get; init; }

    public ScanMode Mode { get; init; }

    public System.Collections.Generic.HashSet<ArtifactType> Categories { get; init; } = new System.Collections.Generic.HashSet<ArtifactType>();

    public System.Collections.Generic.HashSet<string> AppFilter { get; init; } = new System.Collections.Generic.HashSet<string>();

    public required string OutputDirectory { get; init; }

    public bool IncludeLocalBackups { get; init; } = true;

    public bool IncludeSdCard { get; init; } = true;

    public bool HashArtifacts { get; init; }

    public string? CaseId { get; init; }

    public string? BackupPassword { get; init; }

    public System.Collections.Generic.IList<string> WhatsAppKeys { get; init; } = new System.Collections.Generic.List<string>();

    public System.Collections.Generic.IList<string> BackupFolders { get; init; } = new System.Collections.Generic.List<string>();

    public string? ResumeCheckpointId { get; init; }

    public string? RawImagePath { get; init; }

    public bool AcquireDeviceImage { get; init; }

    public string? CompanionBundleDirectory { get; init; }

    public bool Wants(ArtifactType type)
    {
        ArtifactType category = ResultCategories.Of(type);
        return ResultCategories.ShownIn(this.Mode, category) && this.Selected(type, category);
    }

    public bool Accepts(RecoveredArtifact artifact)
    {
        ArtifactType category = ResultCategories.Of(artifact);
        return ResultCategories.ShownIn(this.Mode, category) && this.Selected(artifact.Type, category);
    }

    private bool Selected(ArtifactType type, ArtifactType category)
    {
        // An empty Categories set selects everything. Otherwise the folded category must be
        // listed, or, for ApplicationData, the exact type may be listed instead. For example,
        // {Contact} accepts a Contact but not a Photo, and {Message} does not accept a chat-app
        // Message, which folds to MessengerChat.
        return this.Categories.Count == 0 || this.Categories.Contains(category) || category == ArtifactType.ApplicationData && this.Categories.Contains(type);
    }
}
