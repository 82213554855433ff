namespace GalteNia.App.Controls;

/// <summary>How whatever is connected reads back on the screen and in the hero;
/// <see cref="Unknown"/> for anything the protocol could not name.</summary>
public enum DeviceArt { Android, Apple, Unknown }
