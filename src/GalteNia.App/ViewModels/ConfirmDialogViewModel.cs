/*
 * Holds the options of a confirm dialog, fixed at creation through init-only properties with
 * defaults such as an OK primary caption and Enter accepting, plus a status text and a password;
 * both commands end the dialog through the injected DialogService.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Services;

namespace GalteNia.App.ViewModels;

/// <summary>Backs <c>ConfirmDialog</c>: the primary button closes the dialog with true, the
/// secondary one with false.</summary>
public sealed partial class ConfirmDialogViewModel : ObservableObject
{
    private readonly DialogService _dialogs;

    public ConfirmDialogViewModel(DialogService dialogs) => _dialogs = dialogs;

    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public bool IsDanger { get; init; }
    public bool AsksPassword { get; init; }
    public string PrimaryText { get; init; } = "OK";
    public string SecondaryText { get; init; } = Localization.Loc.Label("Cancel");
    public bool EnterAccepts { get; init; } = true;

    [ObservableProperty] private string _status;
    /// <summary>
    /// A plain property with no change notification, so the view is not told when code sets it.
    /// </summary>
    public string Password { get; set; } = "";

    [RelayCommand] private void Primary() => _dialogs.Close(true);
    [RelayCommand] private void Secondary() => _dialogs.Close(false);
}
