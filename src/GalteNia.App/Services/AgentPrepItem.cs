/*
 * Holds the observable state of one checklist row for one device. Setting State raises change
 * notifications for IsBusy, IsReady and NeedsOwner too, so bindings to those flags refresh without
 * extra calls.
 */
using System.Management;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalteNia.App.Localization;
using GalteNia.Core.Constants;
using GalteNia.Core.Enums;
using GalteNia.Data.Database;
using GalteNia.Devices.Adb;

namespace GalteNia.App.Services;

/// <summary>
/// A single row of the agent-component preparer's checklist.
/// </summary>
public sealed partial class AgentPrepItem : ObservableObject
{
    /// <summary>
    /// The three derived flags below read only this field, so it is listed here to notify them.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsReady), nameof(NeedsOwner))]
    private AgentPrepState _state;
    [ObservableProperty] private string? _hint;
    [ObservableProperty] private string? _fix;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _installedByUs;
    [ObservableProperty] private string _title = "";

    /// <summary>
    /// Set once at creation and fixed for the row's lifetime.
    /// </summary>
    public required string DeviceId { get; init; }

    /// <summary>
    /// Any in-progress state counts as busy.
    /// </summary>
    public bool IsBusy => State is AgentPrepState.Checking or AgentPrepState.Installing or AgentPrepState.Repairing;
    public bool IsReady => State == AgentPrepState.Ready;
    /// <summary>
    /// Both waiting and blocked rows need the owner to act.
    /// </summary>
    public bool NeedsOwner => State is AgentPrepState.WaitingForOwner or AgentPrepState.Blocked;
}
