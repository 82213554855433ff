using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteNia.App.ViewModels;

/// <summary>One tile in the Toolkit, with its state and status text.</summary>
public sealed partial class AgentTile : ObservableObject
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Starts as "Idle" with empty status until something reports on this tile.
    /// </summary>
    [ObservableProperty] private string _state = "Idle";
    [ObservableProperty] private string _status = "";
}
