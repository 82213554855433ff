using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>A raw SQLite record decoded from recovered bytes, before being mapped to an artifact.</summary>
public sealed record CarvedSqliteRecord
{
    /// <summary>Ordered column values (TEXT arrives trimmed of its trailing NUL).</summary>
    public required IReadOnlyList<object> Values { get; init; }

    /// <summary>The signature that matched and the offset, for traceability.</summary>
    public string? SourceTableGuess { get; init; }

    /// <summary>
    /// Defaults to RecoveryMethod.Unknown (0) when not set.
    /// </summary>
    public RecoveryMethod Method { get; init; }

    /// <summary>
    /// A record that doesn't set a score is rated Partial, never Good.
    /// </summary>
    public IntegrityScore Integrity { get; init; } = IntegrityScore.Partial();
}
