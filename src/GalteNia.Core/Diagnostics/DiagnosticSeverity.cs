/*
 * Ok is the zero value, so an unset severity reads as Ok.
 */
namespace GalteNia.Core.Diagnostics;

public enum DiagnosticSeverity
{
    Ok,
    Info,
    Warning,
    Critical,
    Unknown,
}
