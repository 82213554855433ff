/*
 * Holds an editable copy of the persisted app settings: Reload copies values in from AppSettings,
 * only Save writes them back, and IsDirty compares each copy against its stored value. Theme and
 * language work differently and take effect at once. Theme goes through ThemeService, and language
 * is saved immediately and then offers a restart. The generated change hooks keep the derived
 * texts, the folder check and the concurrency step commands current. Save validates the recovery
 * folder first; on success it trims paths, clamps concurrency, persists, and lets the optional
 * agent prep service sync.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Services;
using GalteNia.App.Localization;

namespace GalteNia.App.ViewModels;

/// <summary>
/// App preferences: theme, where recovered files go, concurrency, and maintenance helpers.
/// Applying is manual (Save).
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly ThemeService _theme;
    private readonly DialogService _dialogs;
    private readonly AgentPrepService? _agentPrep;

    public SettingsViewModel(AppSettings settings, ThemeService theme, DialogService dialogs, UpdateService updates, AgentPrepService? agentPrep = null)
    {
        _settings = settings;
        _theme = theme;
        _dialogs = dialogs;
        Updates = updates;
        _agentPrep = agentPrep;
        // Keep the Theme switch in sync when the theme is changed elsewhere.
        _theme.ThemeChanged += (_, _) => OnPropertyChanged(nameof(Theme));
        // Reload assigns through the generated setters, so the change hooks run for every loaded
        // value that differs from the field's default; for example, OutputCheck is filled for the
        // stored folder.
        Reload();
    }

    public UpdateService Updates { get; }

    /// <summary>Short friendly status for the agent-app row (Advanced fields stay for power users).</summary>
    public string AgentAppText => !string.IsNullOrWhiteSpace(CompanionApkPath)
        ? Path.GetFileName(CompanionApkPath.Trim())
        : Loc.Label("Built-in agent");

    public bool HasCustomApk => !string.IsNullOrWhiteSpace(CompanionApkPath);

    /// <summary>Friendly status for the Advanced tools folder row.</summary>
    public string ToolsDirText => !string.IsNullOrWhiteSpace(ThirdPartyToolsDir)
        ? ThirdPartyToolsDir.Trim()
        : Loc.Label("Built-in");

    /// <summary>Interface languages; changing one asks to restart (string lookup is read at startup).</summary>
    public IReadOnlyList<UiLanguage> Languages => Loc.Languages;

    public UiLanguage SelectedLanguage
    {
        // An unset or unknown stored code falls back to Languages[0], so the picker still has a
        // selection.
        get => Languages.FirstOrDefault(l => l.Code == _settings.Language) ?? Languages[0];
        set
        {
            // Returning on null or an unchanged code keeps a binding that re-sets the same value
            // from saving again and re-offering a restart.
            if (value == null || value.Code == _settings.Language)
                return;

            _settings.Language = value.Code;
            // Language is persisted here rather than in Save, so it never counts towards IsDirty
            // and Revert does not undo it.
            _settings.Save();
            OnPropertyChanged();
            OnPropertyChanged(nameof(LanguageNote));
            // The restart prompt is not awaited; the setter returns and the dialog runs on its
            // own.
            _ = OfferRestartAsync();
        }
    }

    /// <summary>
    /// Compares the stored code with the language the app is running in; picking another code shows
    /// the note, and picking the running language again hides it.
    /// </summary>
    public string? LanguageNote =>
        _settings.Language != Loc.Language.Code
            ? Loc.T("The new language is used after the app restarts.")
            : null;

    private async Task OfferRestartAsync()
    {
        if (await _dialogs.ConfirmAsync(
                Loc.Label("Restart to change language?"),
                Loc.T("GalteNia Pro restarts in the new language. A running scan or recovery is stopped; scans can be resumed afterwards."),
                Loc.Label("Restart now"),
                Loc.Label("Later")))
        {
            App.Restart();
        }
    }

    public AppTheme Theme
    {
        get => _theme.Preference;
        set
        {
            // ThemeChanged, subscribed in the constructor, raises the Theme notification after
            // Apply, so the setter does not raise it itself.
            if (value == _theme.Preference)
                return;

            _theme.Apply(value);
        }
    }

    /// <summary>
    /// Step values for MoreScans and FewerScans. From 4, More goes to 6 and Fewer to 3; from a
    /// stored 5, More goes to 6 and Fewer to 4.
    /// </summary>
    public int[] ConcurrencyOptions { get; } = { 1, 2, 3, 4, 6, 8 };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private string _outputDirectory = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private string _thirdPartyToolsDir = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private string _companionApkPath = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private int _maxConcurrentScans;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private bool _hashArtifacts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private bool _removeAgentAfterCollect;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private bool _autoPrepareAgent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private bool _askRecoveryFolder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private bool _checkForUpdates;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private bool _showWelcomeAtStart;

    [ObservableProperty]
    private string? _outputCheck;

    [ObservableProperty]
    private bool _outputCheckFailed;

    [ObservableProperty]
    private string? _savedMessage;

    [ObservableProperty]
    private bool _saveFailed;

    /// <summary>
    /// False at 8 or above and true below 8; this disables the step commands at the ends of the
    /// list.
    /// </summary>
    private bool CanMoreScans => ConcurrencyOptions.Any(o => o > MaxConcurrentScans);
    private bool CanFewerScans => ConcurrencyOptions.Any(o => o < MaxConcurrentScans);

    /// <summary>
    /// AskRecoveryFolder and ShowWelcomeAtStart hold the negation of their stored flags, so "=="
    /// means they differ. For example, RecoveryFolderConfirmed true loads AskRecoveryFolder as
    /// false, and ticking it makes both true, which marks the form dirty.
    /// </summary>
    public bool IsDirty =>
        OutputDirectory != _settings.OutputDirectory
        || ThirdPartyToolsDir != _settings.ThirdPartyToolsDir
        || CompanionApkPath != _settings.CompanionApkPath
        || MaxConcurrentScans != _settings.MaxConcurrentScans
        || HashArtifacts != _settings.HashArtifacts
        || RemoveAgentAfterCollect != _settings.RemoveAgentAfterCollect
        || AutoPrepareAgent != _settings.AutoPrepareAgent
        || AskRecoveryFolder == _settings.RecoveryFolderConfirmed
        || CheckForUpdates != _settings.CheckForUpdatesOnStart
        || ShowWelcomeAtStart == _settings.OnboardingCompleted;

    public string AppDataFolder => AppSettings.AppDataDirectory;

    public string LogsFolder => Path.Combine(AppSettings.AppDataDirectory, "logs");

    private void Reload()
    {
        OutputDirectory = _settings.OutputDirectory;
        ThirdPartyToolsDir = _settings.ThirdPartyToolsDir;
        CompanionApkPath = _settings.CompanionApkPath;
        MaxConcurrentScans = _settings.MaxConcurrentScans;
        HashArtifacts = _settings.HashArtifacts;
        RemoveAgentAfterCollect = _settings.RemoveAgentAfterCollect;
        AutoPrepareAgent = _settings.AutoPrepareAgent;
        // Stored as "confirmed", shown as "ask", hence the inversion; Save inverts it back.
        AskRecoveryFolder = !_settings.RecoveryFolderConfirmed;
        CheckForUpdates = _settings.CheckForUpdatesOnStart;
        ShowWelcomeAtStart = !_settings.OnboardingCompleted;
    }

    [RelayCommand]
    private void Save()
    {
        // Validation runs before any field is written, so a rejected folder leaves every stored
        // setting untouched.
        var folderCheck = RecoveryFolder.Validate(OutputDirectory);
        if (!folderCheck.Ok)
        {
            SaveFailed = true;
            SavedMessage = Loc.F("Not saved — recovery folder: {0}", folderCheck.Message);
            return;
        }
        _settings.OutputDirectory = Path.GetFullPath(OutputDirectory.Trim());
        _settings.RemoveAgentAfterCollect = RemoveAgentAfterCollect;
        _settings.AutoPrepareAgent = AutoPrepareAgent;
        _settings.RecoveryFolderConfirmed = !AskRecoveryFolder;
        _settings.ThirdPartyToolsDir = ThirdPartyToolsDir.Trim();
        _settings.CompanionApkPath = CompanionApkPath.Trim();
        // The clamp covers values that did not come from the option list. A stored 0 is saved as 1
        // and 20 is saved as 16.
        _settings.MaxConcurrentScans = Math.Clamp(MaxConcurrentScans, 1, 16);
        _settings.HashArtifacts = HashArtifacts;
        _settings.CheckForUpdatesOnStart = CheckForUpdates;
        _settings.OnboardingCompleted = !ShowWelcomeAtStart;
        // The message depends on the bool that Save returns, and the success text uses the short
        // time format.
        SaveFailed = !_settings.Save();
        SavedMessage = SaveFailed ? Loc.T("Settings could not be written to disk.") : Loc.F("Settings saved at {0:t}.", DateTime.Now);
        // The writes above go to AppSettings, which does not notify this view model, so IsDirty
        // must be raised by hand.
        OnPropertyChanged(nameof(IsDirty));
        // Runs only after the values are written, so the agent prep service, when one was
        // supplied, sees the saved settings.
        _agentPrep?.Sync();
    }

    [RelayCommand]
    private void Revert()
    {
        // Reassigning the fields from the stored settings raises IsDirty through each property, so
        // it turns false without an explicit notification.
        Reload();
        SavedMessage = null;
    }

    [RelayCommand]
    private void BrowseOutput()
    {
        var folder = Shell.PickFolder("Choose the case output folder", OutputDirectory);
        // A null result leaves the current path unchanged.
        if (folder != null)
            OutputDirectory = folder;
    }

    [RelayCommand]
    private void BrowseTools()
    {
        var folder = Shell.PickFolder("Choose the third-party tools folder (platform-tools, libimobiledevice)", ThirdPartyToolsDir);
        if (folder != null)
            ThirdPartyToolsDir = folder;
    }

    [RelayCommand]
    private void BrowseApk()
    {
        var file = Shell.PickFile("Choose the signed MRP-Agent APK", Loc.Label("Android package|*.apk"), CompanionApkPath);
        if (file != null)
            CompanionApkPath = file;
    }

    [RelayCommand]
    private void OpenOutput()
    {
        // Missing but recoverable -> create it, so the button works before the first scan.
        try { Directory.CreateDirectory(OutputDirectory); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        // The folder is opened even when creation threw, because the filtered exceptions are
        // swallowed.
        Shell.OpenFolder(OutputDirectory);
    }

    [RelayCommand]
    private void OpenLogs() => Shell.OpenFolder(LogsFolder);

    [RelayCommand]
    private void OpenAppData() => Shell.OpenFolder(AppDataFolder);

    /// <summary>
    /// An empty path means the built-in agent, which AgentAppText and HasCustomApk both show.
    /// </summary>
    [RelayCommand]
    private void UseBuiltInApk() => CompanionApkPath = "";

    [RelayCommand(CanExecute = nameof(CanMoreScans))]
    private void MoreScans() => MaxConcurrentScans = ConcurrencyOptions.First(o => o > MaxConcurrentScans);

    [RelayCommand(CanExecute = nameof(CanFewerScans))]
    private void FewerScans() => MaxConcurrentScans = ConcurrencyOptions.Last(o => o < MaxConcurrentScans);

    /// <summary>Teaches again — for returning users who want a reminder of the steps.</summary>
    [RelayCommand]
    private async Task ShowWelcomeAsync() => await _dialogs.ShowAsync(new OnboardingViewModel(_dialogs, _settings));

    partial void OnOutputDirectoryChanged(string value)
    {
        // Runs on every edit, so problems with the folder show inline before Save repeats the same
        // check.
        var check = RecoveryFolder.Validate(value);
        OutputCheck = check.Message;
        OutputCheckFailed = !check.Ok;
    }

    partial void OnThirdPartyToolsDirChanged(string value) => OnPropertyChanged(nameof(ToolsDirText));

    partial void OnCompanionApkPathChanged(string value)
    {
        OnPropertyChanged(nameof(AgentAppText));
        OnPropertyChanged(nameof(HasCustomApk));
    }

    partial void OnMaxConcurrentScansChanged(int value)
    {
        // Both commands depend on MaxConcurrentScans, so their enabled state is rechecked after
        // each change.
        MoreScansCommand.NotifyCanExecuteChanged();
        FewerScansCommand.NotifyCanExecuteChanged();
    }
}
