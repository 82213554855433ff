using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.Core;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.App.ViewModels;

/// <summary>What going back to the Results page must reopen with.</summary>
/// <param name="Focus">The category to open with, or null for the list.</param>
/// <param name="Preselect">
/// Categories to switch on instead of reading back what is on screen.
/// </param>
public sealed record ResultsRequest(
    ArtifactType? Focus, IReadOnlyCollection<ArtifactType>? Preselect);

/// <summary>
/// Everything the Scan view needs to start without asking again.
/// </summary>
/// <param name="FocusWhatsAppKey">
/// Resume into a page asking for the WhatsApp key.
/// </param>
public sealed record ScanLaunch(
    IReadOnlyCollection<ArtifactType> Categories, bool UseAgent,
    bool FocusWhatsAppKey);

public sealed partial class AppState : ObservableObject
{
    [ObservableProperty] private Page _activePage = Page.Scan;
    [ObservableProperty] private MobileDevice? _selectedDevice;
    [ObservableProperty] private RecoveryResult? _lastResult;
    [ObservableProperty] private string? _currentCaseId;
    [ObservableProperty] private IReadOnlyList<ScanCheckpoint> _pendingCheckpoints = [];
    [ObservableProperty] private bool _wantsRoom;

    /// <summary>
    /// Back history, oldest first; the last entry is the page GoBack returns to.
    /// </summary>
    private readonly List<Page> _history = [];
    private bool _goingBack;

    /// <summary>Where the view moved, so it can put the same page back.</summary>
    public event EventHandler<ResultsRequest>? ResultsRequested;
    public event EventHandler<ToolKind>? ToolRequested;
    public event EventHandler<ScanCheckpoint>? ResumeRequested;
    public event EventHandler<ScanLaunch>? ScanLaunchRequested;
    public event EventHandler<MobileDevice>? ScanForRequested;

    public void Navigate(Page page)
    {
        ActivePage = page;
    }

    public bool CanGoBack => _history.Count > 0;

    public void GoBack()
    {
        // With no history, going back does nothing.
        if (_history.Count == 0) return;
        var last = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        // Stops OnActivePageChanging from pushing the page being left; finally clears it even if a
        // change handler throws.
        _goingBack = true;
        try { ActivePage = last; }
        finally { _goingBack = false; }
        // CanGoBack is computed, so its change has to be raised by hand.
        OnPropertyChanged(nameof(CanGoBack));
    }

    /// <summary>
    /// Every ActivePage change records the page left, including those made by the Open and Start
    /// methods, so Back undoes them too. Setting the same page records nothing.
    /// </summary>
    partial void OnActivePageChanging(Page oldValue, Page newValue)
    {
        if (_goingBack || oldValue == newValue) return;
        _history.Add(oldValue);
        // Capped at 40 pages; the oldest is dropped first.
        if (_history.Count > 40) _history.RemoveAt(0);
        OnPropertyChanged(nameof(CanGoBack));
    }

    /// <summary>
    /// Brings the user to the preview page, optionally with one category already
    /// focused.
    /// </summary>
    public void OpenResults(ArtifactType? focus = null,
        IReadOnlyCollection<ArtifactType>? preselect = null)
    {
        // The page switches before the event, so subscribers act with Recover already active.
        ActivePage = Page.Recover;
        ResultsRequested?.Invoke(this, new ResultsRequest(focus, preselect));
    }

    /// <summary>Opens the tool home with the requested tool already focused.</summary>
    public void OpenTool(ToolKind tool)
    {
        ActivePage = Page.Tools;
        ToolRequested?.Invoke(this, tool);
    }

    /// <summary>
    /// Brings back a checkpoint found on startup and switches to the scan page
    /// so the question appears straight away.
    /// </summary>
    public void RequestResume(ScanCheckpoint checkpoint)
    {
        ActivePage = Page.Scan;
        ResumeRequested?.Invoke(this, checkpoint);
    }

    /// <summary>
    /// Puts one handset in the scanner and moves to the scan page. This is how
    /// the phone list offers a scan without sending the user anywhere first.
    /// </summary>
    public void StartScanFor(MobileDevice device)
    {
        // The device is set before the page and event, so handlers already read the new device.
        SelectedDevice = device;
        ActivePage = Page.Scan;
        ScanForRequested?.Invoke(this, device);
    }

    /// <summary>
    /// Brings the user to the guided scan with what they picked already in it.
    /// This is how the home page starts a scan without sending them on to the
    /// scanner first.
    /// </summary>
    public void StartGuidedScan(MobileDevice device,
        IReadOnlyCollection<ArtifactType> categories, bool useAgent,
        bool focusWhatsAppKey = false)
    {
        SelectedDevice = device;
        ActivePage = Page.Scan;
        ScanLaunchRequested?.Invoke(this,
            new ScanLaunch(categories, useAgent, focusWhatsAppKey));
    }
}
