using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Services;

namespace GalteNia.App.ViewModels;

// The first-recovery popup: where recovered files go. Browse or the default; Remember keeps
// the folder across launches. UseFolder confirms it.
public sealed partial class RecoveryFolderViewModel : ObservableObject
{
    private readonly DialogService _dialogs;
    private readonly AppSettings _settings;

    public RecoveryFolderViewModel(DialogService dialogs, AppSettings settings)
    {
        _dialogs = dialogs;
        _settings = settings;
        // A blank or whitespace saved path counts as unset and falls back to the default folder.
        Folder = string.IsNullOrWhiteSpace(settings.OutputDirectory)
            ? RecoveryFolder.Default
            : settings.OutputDirectory;
        // Remember starts on, so a plain confirm keeps the folder unless the user unticks it.
        Remember = true;
    }

    // Kept in the box so the user sees the working folder; defaulting is one
    // "Use default" click away. Re-checks on every edit.
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(UseFolderCommand))]
    private string _folder = "";

    partial void OnFolderChanged(string value) => Check();

    [ObservableProperty] private bool _remember;

    [ObservableProperty] private string? _checkMessage;
    [ObservableProperty] private bool _checkFailed;
    [ObservableProperty] private bool _checkWarning;

    public string DefaultFolder => RecoveryFolder.Default;

    private void Check()
    {
        var c = RecoveryFolder.Validate(Folder);
        CheckMessage = c.Message;
        CheckFailed = !c.Ok;
        // A low-space warning only shows on an accepted folder; a failure takes priority.
        CheckWarning = c.Ok && c.LowSpace;
    }

    [RelayCommand]
    private void Browse()
    {
        // The shell's own folder dialog.
        var chosen = Shell.PickFolder("Choose where recovered data is saved", Folder);
        // A null result means the dialog was cancelled, so the typed folder stays as it was.
        if (chosen is not null) Folder = chosen;
    }

    [RelayCommand]
    private void UseDefault() => Folder = RecoveryFolder.Default;

    private bool CanUse => !string.IsNullOrWhiteSpace(Folder);

    [RelayCommand(CanExecute = nameof(CanUse))]
    private void UseFolder()
    {
        // Checks again at confirm time because the folder may have changed on disk since the last
        // edit.
        Check();
        if (CheckFailed) return;   // folder rejected: keep the popup open

        // Stored trimmed and made absolute, so a relative entry is resolved against the current
        // directory once, now.
        _settings.OutputDirectory = Path.GetFullPath(Folder.Trim());
        _settings.RecoveryFolderConfirmed = Remember;   // off: ask again every recovery
        _settings.Save();
        _dialogs.Close(true);
    }
}
