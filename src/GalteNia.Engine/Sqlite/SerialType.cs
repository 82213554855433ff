namespace GalteNia.Engine.Sqlite;

/// <summary>
/// SQLite record serial type (file-format §2.1). It fully determines the
/// on-disk length of its value, which is what lets a decoder measure a
/// candidate without any real content.
/// Codes 10 and 11 are reserved and rejected here.
/// </summary>
public readonly record struct SerialType(long Code)
{
    /// <returns>Content length in bytes, or -1 for the reserved codes 10 and
    /// 11 and for negative codes. Code 13 (empty text, length 0) is legal.</returns>
    public int ContentLength => Code switch
    {
        0 or 8 or 9              => 0,
        1                        => 1,
        2                        => 2,
        3                        => 3,
        4                        => 4,
        5                        => 6,
        6 or 7                   => 8,
        >= 13 when Code % 2 == 1 => (int)((Code - 13) / 2),
        >= 12                    => (int)((Code - 12) / 2),
        _                        => -1,
    };

    /// <summary>
    /// Reserved codes 10 and 11 and negative codes map to -1 and fail this test.
    /// </summary>
    public bool IsValid => ContentLength >= 0;

    /// <summary>An odd code >= 13 is TEXT; an even code >= 12 is a BLOB.</summary>
    public bool IsText => Code >= 13 && Code % 2 == 1;
    /// <summary>
    /// Code 12 is an empty BLOB; e.g. code 20 is an 4-byte BLOB and code 19 a 3-byte TEXT.
    /// </summary>
    public bool IsBlob => Code >= 12 && Code % 2 == 0;
}
