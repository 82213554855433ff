using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Data;
using GalteNia.Devices;
using GalteNia.Engine;

namespace GalteNia.App.ViewModels;

/// <summary>
/// Drives the Recover step: a category filter, a state filter and search over
/// the results, a preview of the selected result, a destination picker with a
/// space check, and the recovery's progress and outcome.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>Where the step is, from the categories down to the finished report.</summary>
    [ObservableProperty]
    public partial RecoverStep Step { get; set; }

    /// <summary>The top-level category the results are filtered to.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRecordCategory))]
    public partial CategoryTab SelectedTab { get; set; }

    /// <summary>The deleted/existing filter over record results.</summary>
    [ObservableProperty]
    public partial StateFilter StateFilter { get; set; }

    /// <summary>The free-text search over the results.</summary>
    [ObservableProperty]
    public partial string SearchText { get; set; }

    /// <summary>How the results render — large-icon grid or detail list.</summary>
    [ObservableProperty]
    public partial ResultsLayout Layout { get; set; }

    /// <summary>How many columns the thumbnail grid wraps to.</summary>
    [ObservableProperty]
    public partial int GridColumns { get; set; }

    /// <summary>The width of a thumbnail tile.</summary>
    [ObservableProperty]
    public partial double TileWidth { get; set; }

    /// <summary>How many results are currently shown.</summary>
    [ObservableProperty]
    public partial int VisibleCount { get; set; }

    /// <summary>The selected result.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    public partial ArtifactItem? Selected { get; set; }

    /// <summary>Which readable form the selection's preview shows, in the order the tabs read.</summary>
    [ObservableProperty]
    public partial int PreviewTab { get; set; }

    /// <summary>The Hex tab's content.</summary>
    [ObservableProperty]
    public partial string HexDump { get; set; }

    /// <summary>What the Hex tab is showing.</summary>
    [ObservableProperty]
    public partial string HexCaption { get; set; }

    /// <summary>A row's body as text, when the kind has one — the Text tab's content.</summary>
    [ObservableProperty]
    public partial string TextPreview { get; set; }

    /// <summary>How many records are checked to recover.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoDestinationCommand))]
    public partial int SelectedCount { get; set; }

    /// <summary>The checked records' combined bytes.</summary>
    [ObservableProperty]
    public partial long SelectedBytes { get; set; }

    /// <summary>The folder the recovery is written into.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DestinationRoot))]
    public partial string DestinationPath { get; set; }

    /// <summary>The destination picker's chosen row.</summary>
    [ObservableProperty]
    public partial DriveOption? DestinationDrive { get; set; }

    /// <summary>Whether to write the HTML report alongside the export.</summary>
    [ObservableProperty]
    public partial bool WriteHtml { get; set; }

    /// <summary>Whether to keep the machine-readable json summary.</summary>
    [ObservableProperty]
    public partial bool WriteJson { get; set; }

    /// <summary>Whether to write the PDF summary alongside it.</summary>
    [ObservableProperty]
    public partial bool WritePdf { get; set; }

    /// <summary>Whether to open the report folder once the run settles.</summary>
    [ObservableProperty]
    public partial bool OpenFolderWhenDone { get; set; }

    /// <summary>Whether the destination has room for what's checked.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartRecoveryCommand))]
    public partial bool HasEnoughSpace { get; set; }

    /// <summary>The reason the destination can't take what's checked.</summary>
    [ObservableProperty]
    public partial string DestinationNote { get; set; }

    /// <summary>How far the recovery pass has got.</summary>
    [ObservableProperty]
    public partial double RecoverProgress { get; set; }

    /// <summary>How many results the pass has settled.</summary>
    [ObservableProperty]
    public partial int DoneCount { get; set; }

    /// <summary>The record the pass is on now.</summary>
    [ObservableProperty]
    public partial ArtifactItem? Current { get; set; }

    /// <summary>How long the pass has been running, in mm:ss.</summary>
    [ObservableProperty]
    public partial string ElapsedText { get; set; }

    /// <summary>Recovery speed over the last stretch.</summary>
    [ObservableProperty]
    public partial string SpeedText { get; set; }

    /// <summary>How the recovery pass ended.</summary>
    [ObservableProperty]
    public partial RecoverOutcome Outcome { get; set; }

    /// <summary>The result page's heading.</summary>
    [ObservableProperty]
    public partial string OutcomeTitle { get; set; }

    /// <summary>The result page's line underneath the heading.</summary>
    [ObservableProperty]
    public partial string OutcomeMessage { get; set; }

    /// <summary>The written report's path, once there is one.</summary>
    [ObservableProperty]
    public partial string? ReportPath { get; set; }

    /// <summary>How long the finished pass took, in mm:ss.</summary>
    [ObservableProperty]
    public partial string DurationText { get; set; }

    /// <summary>The destination's free space.</summary>
    [ObservableProperty]
    public partial string DestinationFreeText { get; set; }

    /// <summary>The collection shown in the explorer.</summary>
    [ObservableProperty]
    public partial FolderNode? SelectedFolder { get; set; }

    /// <summary>Whether the advanced filter tree is shown.</summary>
    [ObservableProperty]
    public partial bool ShowTree { get; set; }
}
