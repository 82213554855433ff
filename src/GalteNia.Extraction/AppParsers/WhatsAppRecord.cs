using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.AppParsers;

/// <summary>
/// A recovered WhatsApp artifact together with the identity key it is deduplicated by — a mirror of
/// <see cref="SignalRecord"/>.
/// </summary>
public sealed record WhatsAppRecord(RecoveredArtifact Artifact, string Identity);
