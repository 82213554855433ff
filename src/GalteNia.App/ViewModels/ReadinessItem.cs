using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteNia.App.ViewModels;

/// <summary>
/// One row of the readiness card.
/// </summary>
public sealed partial class ReadinessItem : ObservableObject
{
    /// <summary>
    /// The row's fixed heading; set once at creation, so only the detail and state can change while
    /// the card is showing.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// The detail sentence for the row.
    /// </summary>
    [ObservableProperty]
    private string _detail = "";

    /// <summary>
    /// The one-line fix hint for the row.
    /// </summary>
    public string? Hint { get; init; }

    /// <summary>
    /// Short technical detail — an error line or a version string, when
    /// there is one.
    /// </summary>
    public string? TechnicalDetail { get; init; }

    /// <summary>
    /// Where the check stands; changing it notifies bindings, unlike the init-only fields above.
    /// </summary>
    [ObservableProperty]
    private CheckState _state;
}
