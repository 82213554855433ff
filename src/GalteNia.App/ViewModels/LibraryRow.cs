using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GalteNia.Core;
using GalteNia.Core.Devices;

namespace GalteNia.App.ViewModels;

/// <summary>
/// One row of the Device Library grid. Rows are grouped by device (brand +
/// marketing name) so one phone is one row with all its model codes listed
/// together. OS shows the supported range (“10–16”).
/// </summary>
public sealed record LibraryRow(string Manufacturer, string MarketingName,
    string Codes, MobilePlatform Platform, string Os, string Chipset)
{
    /// <summary>Merges entries by brand + marketing name — one row per device, model
    /// codes joined ("DM-B10F, DM-B10F-2", "AD-T625", "SX-T625") — sorted by brand, then
    /// by product name naturally (numeric runs compare as numbers: T625 before T800).</summary>
    public static List<LibraryRow> Group(IEnumerable<DeviceCatalogEntry> entries) =>
        entries.GroupBy(e => (e.Manufacturer, Name: e.MarketingName ?? e.ModelCode)).Select(g =>
        {
            var first = g.First();
            // Takes the first non-null value in group order, not the lowest version.
            string? min = g.Select(e => e.MinOsVersion).FirstOrDefault(v => v is not null);
            string? max = g.Select(e => e.MaxKnownOsVersion).FirstOrDefault(v => v is not null);
            // Codes differing only by case collapse into one and are listed in case-insensitive
            // order.
            string codes = string.Join(", ", g.Select(e => e.ModelCode).Distinct(System.StringComparer.OrdinalIgnoreCase).Order(System.StringComparer.OrdinalIgnoreCase));
            // Empty when no entry gives a minimum; a single version when the maximum is missing or
            // equal; otherwise "min–max", e.g. "10" and "16" give "10–16".
            string os = min is null ? "" : max is null || max == min ? min : $"{min}–{max}";
            return new LibraryRow(first.Manufacturer, first.MarketingName ?? first.ModelCode,
                codes, first.Platform, os, first.Chipset);
        }).OrderBy(r => r.Manufacturer, System.StringComparer.OrdinalIgnoreCase)
          .ThenBy(r => Natural(r.MarketingName), System.StringComparer.OrdinalIgnoreCase)
          .ToList();

    /// <summary>
    /// Each digit run is left-padded to six digits so a plain string compare orders numbers by
    /// value: "T625" becomes "T000625" and sorts before "T000800". Runs longer than six digits keep
    /// their length and can sort out of value order.
    /// </summary>
    private static string Natural(string s) => Regex.Replace(s ?? "", @"\d+", m => m.Value.PadLeft(6, '0'));
}
