/*
 * Top-level pages AppState can navigate to.
 */
namespace GalteNia.App.ViewModels;

public enum Page
{
    Home,
    Devices,
    Setup,
    Scan,
    Recover,
    Tools,
    Forensics,
    Diagnostics,
    Reports,
    Settings,
    License,
    Help,
    About
}
