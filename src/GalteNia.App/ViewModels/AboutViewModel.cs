using GalteNia.Core.Devices;

namespace GalteNia.App.ViewModels;

/// <summary>
/// The in-app "About" mode: the full Help document.
/// </summary>
public sealed class AboutViewModel
{
    /// <summary>
    /// Keeps the help view model it is given and builds none itself.
    /// </summary>
    public AboutViewModel(HelpViewModel help) => Help = help;
    public HelpViewModel Help { get; }
}
