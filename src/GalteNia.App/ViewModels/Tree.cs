using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.Core;

namespace GalteNia.App.ViewModels;

/// <summary>
/// A leaf in the left tree is an (app, conversation-title) pair whose checkbox governs EVERY item
/// the scanner attributed to that conversation, so the tri-state propagates across all that
/// conversation's artifacts. Tri-state off the children's IsSelected.
/// </summary>
public sealed partial class ConversationThread : ObservableObject
{
    internal Action<IReadOnlyList<ArtifactItem>, bool> Toggle = null!;
    public ConversationThread(string app, string title, IReadOnlyList<ArtifactItem> items)
    {
        App = app; Title = title; Items = items;
        // Items are taken in the given order, so the last one is treated as the latest message.
        var last = items.LastOrDefault();
        // Line breaks become spaces so the preview stays one line; a blank text falls back to the
        // item title.
        LastText = last is null ? "" : string.IsNullOrWhiteSpace(last.Model.TextContent) ? last.Title
                   : last.Model.TextContent!.ReplaceLineEndings(" ");
        LastTime = last?.Timestamp?.LocalDateTime.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture) ?? "";
        Deleted = items.Count(i => i.Model.WasDeleted);
        // First letter of at most the first two words, e.g. "anna maria lopez" gives "AM"; a blank
        // title falls back to "#" below.
        Initials = string.Concat(title.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
                                      .Select(w => char.ToUpper(w[0], System.Globalization.CultureInfo.CurrentCulture)));
        if (Initials.Length == 0) Initials = "#";
        Refresh();
    }
    public string App { get; }
    public string Title { get; }
    // Initials and a "last message" preview so a thread can be recognised and picked at a glance.
    // The preview falls back to the item title.
    public string Initials { get; }
    public IReadOnlyList<ArtifactItem> Items { get; }
    public string LastText { get; }
    public string LastTime { get; }
    public int Deleted { get; }
    public string CountText => Deleted > 0
        ? GalteNia.App.Localization.Loc.F("{0:N0} · {1:N0} deleted", Items.Count, Deleted)
        : Items.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    [ObservableProperty] private bool? _checkState = false;
    /// <summary>
    /// Raised so bindings on IsChecked update whenever CheckState changes.
    /// </summary>
    partial void OnCheckStateChanged(bool? value) => OnPropertyChanged(nameof(IsChecked));
    public bool? IsChecked
    {
        get => CheckState;
        // A null from the tri-state box is ignored; only a concrete true/false reaches Toggle, and
        // the shown state changes only when Refresh sets CheckState afterwards.
        set { if (value is { } v) Toggle?.Invoke(Items, v); }
    }

    public void Refresh()
    {
        // Three-way state from the children: none selected is false, all is true, a mix is null.
        // An empty thread counts as none, so it stays false.
        var n = Items.Count(i => i.IsSelected);
        CheckState = n == 0 ? false : n == Items.Count ? true : null;
    }
}
