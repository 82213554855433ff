namespace GalteNia.Core.Abstractions;

/// <summary>One row read from a SQLite table.</summary>
public sealed class SqliteRow
{
    /// <summary>Ordered column values.</summary>
    public required IReadOnlyList<object> Values { get; init; }

    /// <summary>Column names in the order of <see cref="Values"/>; null when unknown.</summary>
    public IReadOnlyList<string>? Columns { get; init; }
}
