using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;
using GalteNia.App.ViewModels;

namespace GalteNia.App.Services;

/// <summary>In-app dialogs: view-models shown by the shell one at a time, whose askers await the answer.
/// Showing a new dialog answers a pending one with <c>false</c>.</summary>
public sealed partial class DialogService : ObservableObject
{
    TaskCompletionSource<bool>? _pending;

    [ObservableProperty] private object? _current;

    public Task<bool> ShowAsync(object dialog)
    {
        // A newer dialog replaces the shown one, and the earlier asker gets false, as if
        // cancelled.
        _pending?.TrySetResult(false);
        // Continuations run asynchronously, so an asker resuming from TrySetResult can't re-enter
        // ShowAsync or Close while _pending is still being updated.
        _pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Current = dialog;
        return _pending.Task;
    }

    public void Close(bool result)
    {
        Current = null;
        // Cleared before completing, so an asker that opens another dialog once answered isn't
        // wiped by this Close. With nothing pending, only Current is cleared.
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(result);
    }

    /// <summary>A two-button confirmation; the primary button's result reads <c>true</c>.</summary>
    public Task<bool> ConfirmAsync(string title, string message, string primary, string secondary = "Cancel", bool destructive = false)
        => ShowAsync(new ConfirmDialogViewModel(this) { Title = title, Message = message, PrimaryText = primary, SecondaryText = secondary, IsDanger = destructive });

    /// <summary>A single-button notice.</summary>
    public Task<bool> AlertAsync(string title, string message, bool isError = false)
        => ShowAsync(new ConfirmDialogViewModel(this) { Title = title, Message = isError ? UserText.Plain(message, null) : message, PrimaryText = "OK", SecondaryText = null, IsDanger = isError });
}
