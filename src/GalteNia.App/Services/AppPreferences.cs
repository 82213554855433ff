namespace GalteNia.App.Services;

/// <summary>What a finished recovery leaves on disk next to the files.</summary>
public enum SaveKind
{
    /// <summary>
    /// Files is zero, the value of an unset SaveKind.
    /// </summary>
    Files,
    Image,
    Both
}

/// <summary>How an owner reads the app — light, dark, or the operating system's
/// own choice.</summary>
public enum AppTheme
{
    System,
    Light,
    Dark
}
