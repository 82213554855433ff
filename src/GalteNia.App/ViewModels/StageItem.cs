using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;

namespace GalteNia.App.ViewModels;

/// <summary>
/// Whether a step of the stage list has not started, is running,
/// or is finished.
/// </summary>
public enum StageState { Pending, Current, Done }

/// <summary>
/// One row of the stage list: whether a step has not started, is
/// running, or is finished — plus the line of detail under its name
/// (page-scan.jsx's Stage, but with real work behind every tick).
/// </summary>
public sealed partial class StageItem : ObservableObject
{
    /// <summary>
    /// Numbered from 1, not 0: IsFirst checks for 1.
    /// </summary>
    public required int Index { get; init; }
    /// <summary>
    /// Computed from the index, while IsLast is set from outside, because only the owner of the
    /// list knows which row ends it.
    /// </summary>
    public bool IsFirst => Index == 1;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _detail = "";

    [ObservableProperty]
    private StageState _state;

    /// <summary>
    /// Must be set by the list's owner and cleared again if rows are appended after it.
    /// </summary>
    [ObservableProperty]
    private bool _isLast;
}
