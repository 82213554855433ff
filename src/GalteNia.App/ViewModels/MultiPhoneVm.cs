using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Controls;
using GalteNia.App.Localization;

namespace GalteNia.App.ViewModels;

/// <summary>One phone tile as the multi-scan progress view shows it.</summary>
public sealed partial class MultiPhoneVm : ObservableObject
{
    public required string DeviceId { get; init; }
    public required string Name { get; init; }
    public required DeviceArt Art { get; init; }
    public required IReadOnlyList<ScanViewModel.PhoneFact> Facts { get; init; }

    /// <summary>System, storage and access facts -- the parts that identify a phone at a glance.</summary>
    public IEnumerable<ScanViewModel.PhoneFact> HeadlineFacts =>
        new[] { "System", "Storage", "Access" }
            .Select(l => Facts.FirstOrDefault(f => f.Label == Loc.Label(l)))
            .Where(f => f != null)!;

    [ObservableProperty] private int _percent;
    [ObservableProperty] private int _found;
    [ObservableProperty] private string _stage = "Queued";
    [ObservableProperty] private bool _isComplete;
    [ObservableProperty] private bool _failed;

    /// <summary>Found items tallied per result category, as in the single scan's tally.</summary>
    public ObservableCollection<LiveGroup> FoundGroups { get; } = new();

    public void UpdateCounts(IReadOnlyDictionary<GalteNia.Core.ArtifactType, int> counts)
    {
        // A null tally leaves the previous counts unchanged.
        if (counts is null) return;
        // Each group gets the sum over every artifact type mapped to its category. For example,
        // two types with 3 and 4 items give 7, and a group with no matching type drops to 0.
        foreach (var g in FoundGroups)
            g.Count = counts.Where(kv => GalteNia.Core.Recovery.ResultCategories.Of(kv.Key) == g.Type).Sum(kv => kv.Value);
    }

    /// <summary>0..1 and 0..100, derived so the ring and the words can never disagree.</summary>
    public double RingValue => IsComplete && !Failed ? 1d : Math.Clamp(Percent / 100d, 0, 1);
    public string PercentText => (IsComplete && !Failed ? 100 : Percent) + "%";

    /// <summary>
    /// RingValue and PercentText are computed, so each change to their inputs must raise them too,
    /// or the ring and the text keep stale values.
    /// </summary>
    partial void OnPercentChanged(int value) { OnPropertyChanged(nameof(RingValue)); OnPropertyChanged(nameof(PercentText)); }
    partial void OnIsCompleteChanged(bool value) { OnPropertyChanged(nameof(RingValue)); OnPropertyChanged(nameof(PercentText)); }
}
