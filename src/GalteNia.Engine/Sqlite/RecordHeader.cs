namespace GalteNia.Engine.Sqlite;

/// <summary>
/// The header of a record: its column serial types and the body length
/// they imply.
/// </summary>
public sealed class RecordHeader
{
    public required IReadOnlyList<SerialType> Serials { get; init; }
    /// <summary>Bytes including the declared length varint itself.</summary>
    public int HeaderLength { get; init; }
    public long BodyLength { get; init; }
    /// <summary>
    /// Total payload bytes; e.g. a 3-byte header over a 10-byte body gives 13.
    /// </summary>
    public long PayloadLength => HeaderLength + BodyLength;
}

/// <summary>
/// A decoded record. <see cref="Values"/> holds one entry per column, in
/// header order; a column that could not be decoded is null.
/// </summary>
public sealed class DecodedRecord
{
    /// <summary>
    /// Length always equals the header's column count, also for a partial decode.
    /// </summary>
    public required IReadOnlyList<object?> Values { get; init; }
    public int HeaderLength { get; init; }
    /// <summary>Bytes from the record's first byte to where decoding stopped.</summary>
    public int TotalLength { get; init; }

    /// <summary>
    /// Counts header columns, including null and undecoded ones, not just the decoded ones.
    /// </summary>
    public int ColumnCount => Values.Count;
}
