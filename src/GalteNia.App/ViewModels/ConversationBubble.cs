using System.Globalization;
using GalteNia.App.Localization;
using GalteNia.Core;

namespace GalteNia.App.ViewModels;

/// <summary>One item projected as a bubble: which side it is on, what it says,
/// and when. A message with nothing sayable (a reaction row, say) is still shown
/// — on the left, since its sender is unknown — rather than dropped, because a
/// reader hunting for the thread has to be able to see what it was.</summary>
public sealed record ConversationBubble(ArtifactItem Item)
{
    /// <summary>Whether it was sent by this phone. WhatsApp writes the direction
    /// as "Sent"/"Sending"; SMS writes "Outgoing"; a message handed over by one of
    /// the apps the extractor does not parse yet may read "Sent via …" — still
    /// outgoing, and still right-aligned with the rest.</summary>
    public bool IsOutgoing
    {
        get
        {
            // A missing Direction becomes empty, matches nothing below, and leaves the bubble
            // incoming, on the left.
            string d = Item.Model.Metadata.GetValueOrDefault("Direction") ?? "";
            // The listed values must match exactly, case included; the prefix test ignores case,
            // so "Sent via …" and "sent" both count as outgoing.
            return d is "Sent" or "Outgoing" or "Sending" or "Queued" or "Draft"
                     or "Failed to send"
                || d.StartsWith("Sent", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only text falls back to the item's title, so a reaction row still
    /// shows something.
    /// </summary>
    public string Text => string.IsNullOrWhiteSpace(Item.Model.TextContent)
        ? Item.Title : Item.Model.TextContent;

    /// <summary>Who sent it, for the side of the exchange the phone owner did not
    /// send; empty for outgoing messages.</summary>
    public string Who =>
        IsOutgoing ? "" : Item.Model.Metadata.GetValueOrDefault("Sender")
                        ?? Item.Model.Metadata.GetValueOrDefault("From") ?? "";

    /// <summary>
    /// No timestamp gives an empty time. Otherwise it is local time in the culture's short pattern,
    /// e.g. "14:05" or "2:05 PM".
    /// </summary>
    public string TimeText => Item.Timestamp?.LocalDateTime
                                .ToString("t", CultureInfo.CurrentCulture) ?? "";

    /// <summary>Whether the message was deleted on the device.</summary>
    public bool IsDeleted => Item.Model.WasDeleted;

    /// <summary>The day chip set above this bubble, or null when it is the same day
    /// as the one before. Set once, when the bubbles are built.</summary>
    public string? DayLabel { get; set; }
    public bool HasDay => DayLabel is not null;

    /// <summary>A day's marker: Today, Yesterday, or the date spelled out. Spelled
    /// out rather than a numeric date, because bubbles are conversational and
    /// nobody reads "06/24/2025" as well as 24 June 2025.</summary>
    public static string DayChip(DateOnly d)
    {
        // Local clock, so "Yesterday" turns over at the viewer's midnight.
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (d == today) return Loc.Label("Today");
        if (d == today.AddDays(-1)) return Loc.Label("Yesterday");
        // E.g. 24 June 2025 in an English culture reads "24 June 2025"; the month name follows the
        // current culture.
        return d.ToString("d MMMM yyyy", CultureInfo.CurrentCulture);
    }
}
