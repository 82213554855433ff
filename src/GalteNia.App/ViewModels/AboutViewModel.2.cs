namespace GalteNia.App.ViewModels;

/// <summary>Bindable state for the About view, exposing the shared Help content.</summary>
public sealed class AboutViewModel
{
    /// <summary>
    /// Takes the shared Help view model rather than building its own.
    /// </summary>
    public AboutViewModel(HelpViewModel help)
    {
        Help = help;
    }

    public HelpViewModel Help { get; }
}
