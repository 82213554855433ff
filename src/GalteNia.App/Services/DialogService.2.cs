using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteNia.App.Services;

/// <summary>
/// Modal dialogs rendered by the window-root ContentPresenter, so they always cover the whole
/// window instead of being clipped into one tab's pane. A dialog is any ViewModel with a bindable
/// OK/Cancel result.
/// </summary>
public sealed partial class DialogService : ObservableObject
{
    private TaskCompletionSource<bool>? _pending;

    /// <summary>The dialog VM currently on screen, or null. Bound to the window-root ContentPresenter.</summary>
    [ObservableProperty]
    private object? _current;

    /// <summary>Shows a dialog and returns its OK (true) / Cancel (false) outcome.</summary>
    public Task<bool> ShowAsync(object dialog)
    {
        // A dialog opened while another is showing replaces it, and the earlier caller's task
        // completes as Cancel.
        _pending?.TrySetResult(false);
        // Continuations run asynchronously so caller code awaiting the dialog does not run inside
        // Close while the state is being reset.
        _pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Current = dialog;
        return _pending.Task;
    }

    /// <summary>Called by a dialog VM when the user picks a button; closes the dialog and completes the task.</summary>
    public void Close(bool result)
    {
        // The task is detached before it is completed, so if a continuation opens a new dialog,
        // that new task is not cleared.
        Current = null;
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(result);
    }

    /// <summary>Simple two-button confirmation dialog (built-in, shown immediately).</summary>
    public Task<bool> ConfirmAsync(string title, string message, string primary, string secondary = "Cancel", bool danger = false)
        => ShowAsync(new ViewModels.ConfirmDialogViewModel(this)
        {
            Title = title,
            Message = message,
            PrimaryText = primary,
            SecondaryText = secondary,
            IsDanger = danger,
        });

    /// <summary>Single-button informational/alert dialog.</summary>
    public Task<bool> AlertAsync(string title, string message, bool isError = false)
        => ShowAsync(new ViewModels.ConfirmDialogViewModel(this)
        {
            Title = title,
            Message = message,
            PrimaryText = "OK",
            SecondaryText = null,
            IsDanger = isError,
        });
}
