/*
 * Immutable records that carry diagnostic results for display: titled sections of labeled items
 * with a note and severity, plus separate rows for faults and fixes.
 */
using System.Collections.Generic;

namespace GalteNia.App.ViewModels;

public sealed record DiagSectionRow(
    string Title,
    IReadOnlyList<DiagItemRow> Items);

public sealed record DiagItemRow(
    string Label,
    string Value,
    string Note,
    string Severity);

public sealed record FaultRow(
    string Title,
    string Confidence,
    string Explanation);

public sealed record FixRow(
    string Title,
    string Steps,
    string Warning,
    bool HasWarning);
