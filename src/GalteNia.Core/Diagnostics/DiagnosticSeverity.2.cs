/*
 * Severity levels for diagnostics. The default value is Ok, and Unknown sorts numerically after
 * Critical.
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
