namespace GalteNia.Core.Diagnostics;

/// <summary>A single observed fact, with its label and value kept apart.</summary>
public sealed record DiagnosticItem(
    string Label,
    string Value,
    DiagnosticSeverity Severity = DiagnosticSeverity.Info,
    string? Note = null);

/// <summary>A group of related observations, displayed together.</summary>
public sealed record DiagnosticSection(string Title, IReadOnlyList<DiagnosticItem> Items);

/// <summary>A plausible single cause, with a confidence percentage.</summary>
public sealed record LikelyFault(string Title, int ConfidencePercent, string Explanation);

/// <summary>
/// A remediation. <see cref="OwnerPerformed"/> is true when the owner can carry
/// it out themselves.
/// </summary>
public sealed record SuggestedFix(
    string Title,
    string Steps,
    bool OwnerPerformed = true,
    string? Warning = null);
