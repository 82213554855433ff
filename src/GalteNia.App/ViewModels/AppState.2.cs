using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.Core;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.App.ViewModels;

/// <summary>
/// A "show me this category" request, emitted when the user wants to look at what
/// is recoverable without starting a scan.
/// </summary>
public sealed record ResultsRequest(
    ArtifactType? Focus,
    IReadOnlyCollection<ArtifactType>? Preselect);

/// <summary>A request to start a Recovery Setup scan.</summary>
public sealed record ScanLaunch(
    IReadOnlyCollection<ArtifactType> Categories,
    bool UseAgent,
    bool FocusWhatsAppKey);

/// <summary>
/// Application-wide state shared between pages: the selected device, the last
/// recovery result, and which page is active.
/// </summary>
public sealed partial class AppState : ObservableObject
{
    /// <summary>
    /// Null until the user picks a handset; StartScanFor and StartGuidedScan overwrite it before
    /// raising their events, so handlers can read it.
    /// </summary>
    [ObservableProperty] private MobileDevice? _selectedDevice;
    [ObservableProperty] private RecoveryResult? _lastResult;
    [ObservableProperty] private Page _activePage = Page.Scan;
    /// <summary>
    /// Starts as an empty array rather than null, so bindings and loops never need a null check.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ScanCheckpoint> _pendingCheckpoints = System.Array.Empty<ScanCheckpoint>();
    [ObservableProperty] private string? _currentCaseId;

    /// <summary>
    /// Raised when the UI should show recovered data for a category. The host
    /// decides where that belongs — Recover at the root, Scan as a drill-in.
    /// </summary>
    public event System.EventHandler<ResultsRequest>? ResultsRequested;

    /// <summary>
    /// These events are raised only after ActivePage has switched, so a handler runs with the
    /// target page already active.
    /// </summary>
    public event System.EventHandler<ToolKind>? ToolRequested;
    public event System.EventHandler<ScanCheckpoint>? ResumeRequested;
    public event System.EventHandler<ScanLaunch>? ScanLaunchRequested;
    public event System.EventHandler<MobileDevice>? ScanForRequested;

    /// <summary>
    /// Plain page switch with no event; use the Open or Start methods when the destination page
    /// must also act on a request.
    /// </summary>
    public void Navigate(Page page) => ActivePage = page;

    public void OpenResults(ArtifactType? focus = null, IReadOnlyCollection<ArtifactType>? preselect = null)
    {
        // Switching the page first lets the Recover page come into view before it handles the
        // request; reordering would deliver the request while another page is active.
        ActivePage = Page.Recover;
        ResultsRequested?.Invoke(this, new ResultsRequest(focus, preselect));
    }

    public void OpenTool(ToolKind tool)
    {
        ActivePage = Page.Tools;
        ToolRequested?.Invoke(this, tool);
    }

    public void RequestResume(ScanCheckpoint checkpoint)
    {
        ActivePage = Page.Scan;
        ResumeRequested?.Invoke(this, checkpoint);
    }

    /// <summary>
    /// Hand a device to the Recovery Setup agent. Separate from the selection so
    /// the agent can be claimed by the Dashboard without the install prompt
    /// firing just by looking at a card.
    /// </summary>
    public void StartScanFor(MobileDevice device)
    {
        // Setting the selection before raising the event means handlers see the same device they
        // are passed.
        SelectedDevice = device;
        ActivePage = Page.Scan;
        ScanForRequested?.Invoke(this, device);
    }

    /// <summary>
    /// A scan requested directly from the Categories screen, bypassing the
    /// recommendation step.
    /// </summary>
    public void StartGuidedScan(
        MobileDevice device,
        IReadOnlyCollection<ArtifactType> categories,
        bool useAgent,
        bool focusWhatsAppKey = false)
    {
        SelectedDevice = device;
        ActivePage = Page.Scan;
        // Categories are passed through as given; an empty collection is not rejected here.
        ScanLaunchRequested?.Invoke(this, new ScanLaunch(categories, useAgent, focusWhatsAppKey));
    }
}
