using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.Devices.Adb;

namespace GalteNia.App.Services;

/// <summary>One phone's readiness.</summary>
public sealed partial class AgentPrepItem : ObservableObject
{
    /// <summary>
    /// Every item starts in Checking until its state is derived.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsReady), nameof(NeedsOwner))] private AgentPrepState _state = AgentPrepState.Checking;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string? _hint;
    [ObservableProperty] private string? _fix;
    [ObservableProperty] private double _progress;
    /// <summary>True only when *we* put the APK on — Uninstall may then remove it.
    /// A companion the phone already carried is never ours to remove.</summary>
    [ObservableProperty] private bool _installedByUs;

    /// <summary>Whether the agent grant is pinned on MIUI/HyperOS
    /// (system_security.apk hidden_app). Drives Fix's label and undo.</summary>
    [ObservableProperty] private bool _pinnedByOwner;

    public required string DeviceId { get; init; }

    /// <summary>
    /// NeedsSetup and WaitingForOwner count as busy too, not only Installing.
    /// </summary>
    public bool IsBusy => State is AgentPrepState.Installing or AgentPrepState.Opening or AgentPrepState.WaitingForOwner;
    public bool IsReady => State == AgentPrepState.Ready;
    /// <summary>
    /// Blocked also waits on the phone's owner, so it is grouped with WaitingForOwner.
    /// </summary>
    public bool NeedsOwner => State is AgentPrepState.WaitingForOwner or AgentPrepState.Blocked;
}
