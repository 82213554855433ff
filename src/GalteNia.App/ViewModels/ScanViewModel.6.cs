using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Controls;
using GalteNia.App.Infrastructure;
using GalteNia.Core;
using GalteNia.Core.Device;
using GalteNia.Core.Recovery;
using GalteNia.Core.Wizard;
using System.Linq;

namespace GalteNia.App.ViewModels;

/// <summary>The Setup page: scan options on the left, volume, summary and start on the right.</summary>
public sealed partial class ScanViewModel : ObservableObject, IPageBack
{
    /// <summary>
    /// Each change re-queries StartScanCommand's CanExecute, so the Start button enables and
    /// disables with it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartScanCommand))]
    private bool _canStart;

    [ObservableProperty]
    private bool _isChecking;

    /// <summary>
    /// Shown until the output volume's free space is measured.
    /// </summary>
    [ObservableProperty]
    private string _outputFreeText = "0 B free";

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _stageText = "";

    /// <summary>
    /// False while the current stage has not reported a real total yet (the big native parse runs
    /// indeterminately), so the UI can show an animation instead of a dead 0% bar.
    /// </summary>
    [ObservableProperty]
    private bool _stageMeasured;

    [ObservableProperty]
    private double _stageProgress;

    /// <summary>What the scanner is doing right now, stage by stage.</summary>
    [ObservableProperty]
    private string _stageWorkText = "";

    /// <summary>The estimated time left for the current stage.</summary>
    [ObservableProperty]
    private string _stageTimeLeftText = "";

    [ObservableProperty]
    private int _validated;

    [ObservableProperty]
    private int _recoverable;

    [ObservableProperty]
    private int _stageIndex;

    [ObservableProperty]
    private int _stageCount;

    [ObservableProperty]
    private string _currentItem = "";

    [ObservableProperty]
    private int _found;

    [ObservableProperty]
    private string _elapsedText = "";

    /// <summary>
    /// IsBusy and CanPause are computed from IsRunning, so both are re-announced whenever it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(CanPause))]
    private bool _isRunning;

    /// <summary>
    /// IsBusy also depends on the pause state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isPaused;

    /// <summary>
    /// CanPause also depends on IsMulti.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPause))]
    private bool _isMulti;

    [ObservableProperty]
    private int _multiColumns = 3;

    [ObservableProperty]
    private RecoveryResult? _result;

    /// <summary>True once the user stopped the recovery before it reached the end.</summary>
    [ObservableProperty]
    private bool _wasStopped;

    [ObservableProperty]
    private IReadOnlyList<BarSegment> _storageSegments = [];

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Whether the device should also be imaged into an .scdimg archive while recovering.
    /// </summary>
    [ObservableProperty]
    private bool _imageInternalStorage = false;

    /// <summary>
    /// Whether the saving step copies every recovered file (and keeps internal storage) or only
    /// the examined ones.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveFolderText))]
    private bool _saveEverything;

    /// <summary>
    /// OFF, the save goes straight to the device-named folder next to the .scdimg under
    /// %LocalAppData%\GalteNia\Saved (Local, not Roaming: every scan leaves an image of the whole
    /// device and Roaming would put that on network profiles). ON, a folder picker runs first and
    /// whatever it returns becomes the save target.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveFolderText))]
    private bool _chooseFolderManually;

    /// <summary>
    /// SaveFolderText is built from this folder, SaveEverything and ChooseFolderManually, so all
    /// three re-announce it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveFolderText))]
    private string? _manualSaveFolder;

    /// <summary>
    /// Between the operator's Save click and recovery reaching its save phase the sidecar still
    /// runs imaging, so the overlay has something to say before fs-save's own status takes over.
    /// </summary>
    [ObservableProperty]
    private string _imagingStatus = "";

    /// <summary>
    /// The save step is a worker like the other pages: Save files (and Save everything) flips this
    /// instead of leaving the page silent, so the shared loading overlay covers the copy.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImageCardCommand))]
    private bool _isImaging;

    partial void OnStepChanged(ScanStep value) => RefreshModeSummary();

    /// <summary>The companion-app hint is only needed while that route is turned on.</summary>
    partial void OnUseCompanionAppChanged(bool value)
    {
        // These three bindings are computed from UseCompanionApp.
        OnPropertyChanged(nameof(ShowAgentHint));
        OnPropertyChanged(nameof(ShowAgentHintNote));
        OnPropertyChanged(nameof(LookPlaces));
    }

    /// <summary>
    /// Changing the mode into or out of Everything decides which categories are on offer.
    /// Items the new mode cannot show hide; any tick the hide loses is remembered and put back
    /// on the way out.
    /// </summary>
    partial void OnSelectedModeChanged(ScanMode oldValue, ScanMode newValue)
    {
        RefreshModeSummary();
        OnPropertyChanged(nameof(StartButtonText));

        // Only a change that crosses the Everything boundary changes which categories are on
        // offer, so moves between two other modes, or any change without a device, stop after
        // refreshing the summary and button text.
        if (Device is null || (oldValue == ScanMode.Everything) ==
            (newValue == ScanMode.Everything))
        {
            return;
        }

        foreach (var category in Categories)
        {
            var shownNow = ResultCategories.ShownIn(newValue, category.Type);
            if (!shownNow && category.IsOffered)
            {
                // The tick is stored per category type before hiding, so it can be put back when
                // the category is offered again; a later hide overwrites it.
                _tickBeforeRaw[category.Type] = category.IsSelected;
                category.IsOffered = false;
                category.IsSelected = false;
            }
            else if (shownNow && !category.IsOffered)
            {
                category.IsOffered = true;
                // An unavailable category always comes back unticked; one with no remembered tick
                // comes back ticked.
                category.IsSelected = !category.Support.IsUnavailable &&
                                      (!_tickBeforeRaw.TryGetValue(category.Type, out var remembered) || remembered);
            }
        }

        // If the mode change left nothing ticked, every tickable category is ticked rather than
        // leaving an empty selection.
        if (!Categories.Any(c => c.IsSelected))
        {
            foreach (var category in Categories)
            {
                category.IsSelected = category.CanTick;
            }
        }

        // Untickable categories leave the selection, so the recoverable count and the Start button
        // must follow the mode's own checkbox state rather than the old list's.
        OnCategoryTicksChanged();
    }

    partial void OnIncludeBackupsChanged(bool value)
    {
        OnPropertyChanged(nameof(SourcesSummary));
        OnPropertyChanged(nameof(LookPlaces));
    }

    partial void OnUseRawImageChanged(bool value)
    {
        // Turning the raw image on moves LiveFilesOnly to LiveImaging; setting SelectedMode here
        // runs OnSelectedModeChanged in turn.
        if (value && SelectedMode == ScanMode.LiveFilesOnly)
        {
            SelectedMode = ScanMode.LiveImaging;
        }

        OnPropertyChanged(nameof(SourcesSummary));
        OnPropertyChanged(nameof(LookPlaces));
    }

    partial void OnHashArtifactsChanged(bool value) => RefreshModeSummary();

    /// <summary>
    /// StartButtonText depends on IsChecking as well as on SelectedMode.
    /// </summary>
    partial void OnIsCheckingChanged(bool value) => OnPropertyChanged(nameof(StartButtonText));

    /// <summary>
    /// StepOfText is built from both StageIndex and StageCount, so either change re-announces it.
    /// </summary>
    partial void OnStageIndexChanged(int value) => OnPropertyChanged(nameof(StepOfText));

    partial void OnStageCountChanged(int value) => OnPropertyChanged(nameof(StepOfText));
}
