using System;
using GalteNia.App.Converters;
using GalteNia.Core;
using GalteNia.App.Localization;

namespace GalteNia.App.ViewModels;

/// <summary>
/// Support status for one recoverable category of this particular handset.
/// Support is a three-way state, not a yes/no.
/// </summary>
public sealed record CategorySupport(
    ArtifactType Type,
    SupportLevel Level,
    string Detail,
    RecoverHint Hint = RecoverHint.None)
{
    /// <summary>What an agent adds. The two levers, stated plainly.</summary>
    public string Tag => Hint switch
    {
        RecoverHint.Agent       => Loc.Label("With MRP-Agent"),
        RecoverHint.WhatsAppKey => Loc.Label("Needs Backup Key"),
        _                       => Loc.Label("Partly"),
    };

    /// <summary>Category title.</summary>
    public string Title => ArtifactTypeToLabelConverter.Label(Type);

    /// <summary>
    /// Exactly one of these three flags is true when Level is one of the three named states.
    /// </summary>
    public bool IsSupported   => Level is SupportLevel.Supported;
    public bool IsLimited     => Level is SupportLevel.Limited;
    public bool IsUnavailable => Level is SupportLevel.Unavailable;
}
