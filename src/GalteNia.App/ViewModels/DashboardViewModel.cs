/*
 * Holds bindable rows for a dashboard: numbered guide steps with done, current and subtitle state,
 * and status rows with detail text and on and hot flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Services;
using GalteNia.Devices;

namespace GalteNia.App.ViewModels;

public sealed partial class GuideStep : ObservableObject
{
    /// <summary>
    /// The toolkit generates a change-notifying IsDone property from this field.
    /// </summary>
    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private bool _isCurrent;

    /// <summary>
    /// Number and Title are fixed once the object is created.
    /// </summary>
    public required int Number { get; init; }
    public required string Title { get; init; }
    [ObservableProperty] private string _sub = "";
}

public sealed partial class StatusRow : ObservableObject
{
    public required string Glyph { get; init; }
    public required string Title { get; init; }
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private bool _isOn;
    [ObservableProperty] private bool _isHot;
}
