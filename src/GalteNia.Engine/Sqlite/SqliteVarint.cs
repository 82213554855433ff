namespace GalteNia.Engine.Sqlite;

/// <summary>
/// SQLite varint: big-endian base-128, up to 9 bytes. The ninth byte, if
/// reached, contributes all 8 of its bits rather than 7.
/// </summary>
public static class SqliteVarint
{
    public static bool TryRead(ReadOnlySpan<byte> buf, int offset,
                               out long value, out int bytesRead)
    {
        value = 0; bytesRead = 0;
        if (offset < 0 || offset >= buf.Length) return false;

        ulong acc = 0;
        // The first eight bytes each give 7 bits with the high bit as continuation, at most 56
        // bits.
        for (int i = 0; i < 8; i++)
        {
            if (offset + i >= buf.Length) return false;
            byte b = buf[offset + i];
            acc = (acc << 7) | (uint)(b & 0x7F);
            if ((b & 0x80) == 0)
            {
                // Values with the top bit set become negative longs, which header checks then
                // reject.
                value = (long)acc;
                bytesRead = i + 1;
                return true;
            }
        }
        // A ninth byte is always final and needs to exist in the buffer; a nine-byte varint yields
        // the full 64 bits.
        if (offset + 8 >= buf.Length) return false;
        acc = (acc << 8) | buf[offset + 8];
        value = (long)acc;
        bytesRead = 9;
        return true;
    }
}
