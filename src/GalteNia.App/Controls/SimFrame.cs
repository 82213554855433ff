using System.Collections.Generic;

namespace GalteNia.App.Controls;

/// One beat of a scripted click-through simulation.
public sealed record SimFrame(
    SimKind Kind, string Title, IReadOnlyList<string> Rows,
    string? Target = null, int Taps = 1, string? Toast = null,
    bool IsToggle = false, bool TurnOff = false, string? Confirm = null,
    int Group = 0, string? Body = null);
