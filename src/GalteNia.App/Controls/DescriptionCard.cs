/*
 * Two enums only; Android and Info are their zero-valued defaults.
 */
namespace GalteNia.App.Controls;

public enum DeviceArt { Android, Apple, Unknown }

public enum InfoSeverity { Info, Success, Warning, Error }
