using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;

namespace GalteNia.App.ViewModels;

// First-run welcome: pick a language, acknowledge, then finish or go to device setup.
public sealed partial class OnboardingViewModel : ObservableObject
{
    private readonly DialogService _dialogs;
    private readonly AppSettings _settings;

    public OnboardingViewModel(DialogService dialogs, AppSettings settings)
    {
        _dialogs = dialogs;
        _settings = settings;
    }

    // Steps 0-2: welcome, your-data, offered setup. The last step offers
    // the guided device setup instead of dumping the user on the device page.
    public const int LastStep = 2;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLastStep), nameof(IsFirstStep))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand))]
    private int _step;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(NextCommand))] private bool _acknowledged;

    /// <summary>
    /// Acknowledged gates this command too, but its attribute only notifies Next, so the setup
    /// button is refreshed by hand.
    /// </summary>
    partial void OnAcknowledgedChanged(bool value) => OpenSetupGuideCommand.NotifyCanExecuteChanged();

    public bool IsLastStep => Step == LastStep;
    public bool IsFirstStep => Step == 0;
    private bool CanNext => Acknowledged;
    private bool CanBack => Step > 0;

    // Finishes onboarding.
    [RelayCommand(CanExecute = nameof(CanNext))]
    private void Next() => Complete();

    // Last step's offered choice: finish onboarding, then go straight to device setup.
    [RelayCommand(CanExecute = nameof(CanNext))]
    private void OpenSetupGuide()
    {
        // Complete runs first so the flag is saved and the dialog closed before navigation; the
        // page change is skipped when no AppState is registered.
        Complete();
        (App.Services.GetService(typeof(AppState)) as AppState)?.Navigate(Page.Setup);
    }

    private void Complete()
    {
        // Saving the flag is what stops the welcome from showing on the next launch.
        _settings.OnboardingCompleted = true;
        _settings.Save();
        _dialogs.Close(true);
    }

    [RelayCommand(CanExecute = nameof(CanBack))]
    private void Back() => Step--;

    // Changing the language saves it and restarts the app.
    public IReadOnlyList<UiLanguage> Languages => Loc.Languages;

    public UiLanguage SelectedLanguage
    {
        // Falls back to the first listed language when the saved code matches none, so the picker
        // always shows a selection.
        get => Languages.FirstOrDefault(l => l.Code == _settings.Language) ?? Languages[0];
        set
        {
            // Re-selecting the current language returns here; without the check, binding the same
            // value back would restart the app for nothing.
            if (value is null || value.Code == _settings.Language) return;
            _settings.Language = value.Code;
            // Saved before the restart so the new process starts in the chosen language.
            _settings.Save();
            App.Restart();
        }
    }
}
