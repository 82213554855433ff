using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;

namespace GalteNia.Engine.Sqlite;

/// <summary>
/// The SQLite record format (file-format §2.1): a varint payload length, a
/// header of serial-type varints, then the body.
/// </summary>
public static class SqliteRecordDecoder
{
    /// <summary>
    /// Largest body still treated as a real row. A base-128 varint read at
    /// the wrong offset decodes to a plausible-looking huge payload; taking
    /// that at face value makes the carver swallow half a volume. 1 MiB is
    /// an order of magnitude above any single iMessage row (file-format
    /// §5.6).
    /// </summary>
    public const long DefaultMaxBodyBytes = 1 << 20;

    /// <summary>
    /// <paramref name="offset"/> is the record's first byte: the start of
    /// the header-length varint. Nothing else is implied.
    /// Returns false on a malformed record rather than guessing.
    /// </summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> buf, int offset,
                                     out RecordHeader? header)
    {
        header = null;
        if (!SqliteVarint.TryRead(buf, offset, out long hlen, out int hlenBytes)) return false;
        // The header-length varint counts itself, so it is at least 1; 32767 caps a header at what
        // a SQLite page could plausibly hold.
        if (hlen < 1 || hlen > 32767) return false;

        int hdrEnd = offset + (int)hlen;
        if (hdrEnd > buf.Length) return false;

        var serials = new List<SerialType>();
        // Serial types start right after the header-length varint, whose own width is part of
        // hlen.
        int p = offset + hlenBytes;
        long bodyLen = 0;
        while (p < hdrEnd)
        {
            // A varint that runs past the buffer rejects the whole header rather than leaving a
            // short serial list.
            if (!SqliteVarint.TryRead(buf, p, out long code, out int n)) return false;
            var st = new SerialType(code);
            if (!st.IsValid) return false;
            serials.Add(st);
            // Summed as long so many large TEXT/BLOB codes cannot overflow before the buffer
            // check.
            bodyLen += st.ContentLength;
            p += n;
        }
        // The last serial varint must end exactly at the declared header end; overrunning it means
        // the length was read at a wrong offset.
        if (p != hdrEnd) return false;

        header = new RecordHeader { Serials = serials, HeaderLength = (int)hlen, BodyLength = bodyLen };
        return true;
    }

    /// <param name="strict">
    /// Apply the plausibility limits: at least one column, at most 512
    /// columns, and a body no larger than <paramref name="maxBodyBytes"/>.
    /// Off, a record only has to fit inside the buffer.
    /// </param>
    /// <param name="maxBodyBytes">Cap on a decodable record's body; see
    /// <see cref="DefaultMaxBodyBytes"/>.</param>
    public static bool TryDecode(ReadOnlySpan<byte> buf, int offset,
                                 out DecodedRecord? record,
                                 bool strict = true,
                                 long maxBodyBytes = DefaultMaxBodyBytes)
    {
        record = null;
        if (!TryReadHeader(buf, offset, out var header)) return false;
        var serials = header!.Serials;
        if (strict)
        {
            // A real row has at least one column.
            if (serials.Count == 0) return false;
        }

        int bodyAt = offset + header.HeaderLength;
        // Computed in long so a huge declared body cannot wrap past int before being compared with
        // the buffer.
        long end = (long)bodyAt + header.BodyLength;
        if (end > buf.Length) return false;

        if (strict)
        {
            // Real rows are a limited number of columns and small; a record
            // with hundreds of columns or half a megabyte of body is noise.
            if (serials.Count > 512) return false;
            // Checked after the fit test, so with strict off a huge body still decodes when the
            // buffer holds it.
            if (header.BodyLength > maxBodyBytes) return false;
        }
        var values = new object?[serials.Count];
        int p = bodyAt;
        for (int i = 0; i < serials.Count; i++)
        {
            values[i] = ReadValue(buf, p, serials[i]);
            // Advancing by the serial's length keeps each column aligned even for zero-length
            // NULL, 0 and 1 columns.
            p += serials[i].ContentLength;
        }
        record = new DecodedRecord
        {
            Values = values,
            HeaderLength = header.HeaderLength,
            TotalLength = (int)(end - offset),
        };
        return true;
    }

    /// <summary>
    /// Decode whatever columns fall inside <paramref name="available"/> bytes
    /// starting at <paramref name="offset"/>. A record whose declared length
    /// crosses the end of the acquired bytes yields its leading, complete
    /// columns; the rest stay null. TotalLength reports the bytes up to the
    /// cut.
    /// </summary>
    public static DecodedRecord DecodePartial(ReadOnlySpan<byte> buf, int offset,
                                              RecordHeader header, int available,
                                              out int completeColumns)
    {
        // The cut is whichever comes first, the acquired bytes or the buffer; e.g. offset 100,
        // available 50 in a 120-byte buffer gives limit 120.
        int limit = Math.Min(buf.Length, offset + available);
        var serials = header.Serials;
        var values = new object?[serials.Count];
        int p = offset + header.HeaderLength;
        completeColumns = 0;
        bool truncated = false;
        for (int i = 0; i < serials.Count; i++)
        {
            var st = serials[i];
            // Once a column is cut, every later column stays null even if its length is zero,
            // since its position can no longer be trusted.
            if (!truncated && p + st.ContentLength <= limit)
            {
                values[i] = ReadValue(buf, p, st);
                completeColumns++;
            }
            else if (!truncated && p < limit && (st.IsText || st.IsBlob))
            {
                // First column past the cut: keep the partial TEXT/BLOB prefix.
                // Partial numeric prefixes are dropped.
                var slice = buf.Slice(p, limit - p);
                values[i] = st.IsText
                    ? Encoding.UTF8.GetString(slice)
                    : (object)slice.ToArray();
                truncated = true;
            }
            else { truncated = true; } // stays null
            // Advanced even for skipped columns so the loop keeps walking the header's full serial
            // list.
            p += st.ContentLength;
        }
        return new DecodedRecord
        {
            Values = values,
            HeaderLength = header.HeaderLength,
            TotalLength = limit - offset,
        };
    }

    /// <summary>Read one value at <paramref name="at"/> given its serial type.</summary>
    private static object? ReadValue(ReadOnlySpan<byte> buf, int at, SerialType st)
    {
        switch (st.Code)
        {
            // Codes 0, 8 and 9 carry no body bytes; the value is implied by the code alone.
            case 0:  return null;
            case 8:  return 0L;
            case 9:  return 1L;
            // The sbyte cast keeps the sign, so byte 0xFF reads as -1.
            case 1:  return (long)unchecked((sbyte)buf[at]);
            case 2:  return (long)BinaryPrimitives.ReadInt16BigEndian(buf.Slice(at, 2));
            // 24-bit and 48-bit integers have no BinaryPrimitives reader and are sign-extended by
            // hand.
            case 3:  return ReadIntBE(buf, at, 3);
            case 4:  return (long)BinaryPrimitives.ReadInt32BigEndian(buf.Slice(at, 4));
            case 5:  return ReadIntBE(buf, at, 6);
            case 6:  return BinaryPrimitives.ReadInt64BigEndian(buf.Slice(at, 8));
            case 7:  return BitConverter.Int64BitsToDouble(
                         BinaryPrimitives.ReadInt64BigEndian(buf.Slice(at, 8)));
        }
        // Only TEXT and BLOB codes reach here; reserved codes were rejected when the header was
        // read.
        var span = buf.Slice(at, st.ContentLength);
        return st.IsText ? Encoding.UTF8.GetString(span) : span.ToArray();
    }

    private static long ReadIntBE(ReadOnlySpan<byte> buf, int at, int len)
    {
        long v = 0;
        bool neg = (buf[at] & 0x80) != 0;
        for (int i = 0; i < len; i++) v = (v << 8) | buf[at + i];
        // Sign extension: 3 bytes FF FF FE give 0xFFFFFE, minus 2^24, which is -2.
        if (neg) v -= 1L << (len * 8);
        return v;
    }
}
