using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteNia.Core.Diagnostics;

/// <summary>
/// The full, read-only diagnostics scan result for one (possibly absent)
/// device. Nothing here mutates the device; it is built from properties the
/// OS already exposes plus bounded, non-destructive reads the device itself
/// advertises (USB descriptors, fastboot getvar). The report exists so a
/// support-service or a user can take a screenshot and get useful generic
/// troubleshooting guidance instead of "cannot connect".
/// </summary>
public sealed record DiagnosticReport(
    string DeviceLabel,
    string ModeText,
    IReadOnlyList<DiagnosticSection> Sections,
    IReadOnlyList<LikelyFault> LikelyFaults,
    IReadOnlyList<SuggestedFix> SuggestedFixes,
    IReadOnlyList<string> Limits,
    DateTimeOffset RanAtUtc)
{
    /// <summary>
    /// True only when at least one section exists; a report for an absent device can still carry
    /// faults, fixes and limits while this stays false.
    /// </summary>
    public bool HasData => Sections.Count > 0;

    /// <summary>
    /// With no items at all the result is Info rather than Ok, so an empty scan never reads as
    /// healthy.
    /// </summary>
    public DiagnosticSeverity WorstSeverity =>
        Sections
            .SelectMany(s => s.Items)
            .Select(i => i.Severity)
            .DefaultIfEmpty(DiagnosticSeverity.Info)
            .OrderByDescending(Rank)
            .First();

    /// <summary>
    /// Ordering follows this explicit rank, not the enum's declared order; an unranked value scores
    /// 0 and loses to Ok. Example: items {Ok, Warning, Info} rank {1, 3, 2}, so Warning is the
    /// worst.
    /// </summary>
    private static int Rank(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Critical => 4,
        DiagnosticSeverity.Warning => 3,
        DiagnosticSeverity.Info => 2,
        DiagnosticSeverity.Ok => 1,
        _ => 0,
    };
}

/// <summary>
/// USB mode classification for a connected phone, by its advertised VID/PID
/// (the IDs only — never a serial number or model string, and never the
/// vendor's own BootROM/programmer payloads or service files; see
/// docs/MODE_RECOVERY_RULES.md).
/// </summary>
public sealed record DeviceModeInfo(
    DeviceMode Mode,
    string Vendor,
    string Title,
    string WhatItMeans,
    string ReadableHere,
    string Guidance,
    bool DataReadableInApp);
