/*
 * Decodes an Apple property list from a byte array into a tree of plain .NET objects. Parse checks
 * the first bytes and sends binary input to BinaryDecoder and everything else to the XML path. The
 * binary path reads the 32-byte trailer, validates and loads the object offset table, then decodes
 * recursively from the top object, reusing finished arrays and dicts. The XML path loads an
 * XmlDocument and maps each element name to a value recursively. Both paths share MaxDepth and
 * report malformed input as FormatException.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml;

namespace GalteNia.Engine.Backups;

/// <summary>
/// Force-free decoding of Apple property lists: binary (<c>bplist00</c>) and XML. The result
/// is an <see cref="object"/> tree of <see cref="Dictionary{String,Object}"/>,
/// <see cref="List{Object}"/>, <see cref="string"/>, <see cref="long"/>/<see cref="double"/>,
/// <see cref="bool"/>, <see cref="byte"/>[], <see cref="DateTime"/> (UTC) and <see cref="PlistUid"/>.
///
/// All input is attacker-influenced (an encrupted or hostile backup can make these files
/// arbitrary bytes): offsets, counts and references are bounds-checked, nesting depth is
/// capped, and XML is parsed with DTD processing ignored. Malformed input throws
/// <see cref="FormatException"/>.
/// </summary>
public static class PropertyList
{
    /// <summary>
    /// Shared by both decoders; the root is at depth 0, so at most 257 nested levels are read
    /// before throwing.
    /// </summary>
    private const int MaxDepth = 256;

    /// <summary>Parses a property list, auto-detecting binary (<c>bplist</c>) vs XML.</summary>
    public static object? Parse(byte[] data)
    {
        // Needs at least 8 bytes but only compares the first 6, so any "bplist" prefix takes the
        // binary path and the two version bytes are not checked.
        if (data.Length >= 8 && data.AsSpan(0, 6).SequenceEqual("bplist"u8))
        {
            return new BinaryDecoder(data).ReadTop();
        }

        // Anything without the binary prefix, including empty input, is handed to the XML reader,
        // which rejects non-XML with a FormatException.
        return ParseXml(data);
    }

    /// <summary>
    /// Reads the whole file into memory first; the token can cancel only the read, not the parse.
    /// </summary>
    public static async Task<object?> ParseFileAsync(string path, CancellationToken ct = default)
        => Parse(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false));

    // ── XML ──────────────────────────────────────────────────────────────────

    private static object? ParseXml(byte[] data)
    {
        // Ignoring the DTD and nulling the resolver stops DOCTYPE declarations and external
        // entities from being fetched or expanded while loading.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Ignore, // never process external entities/DOCTYPEs
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreWhitespace = true,
        };

        try
        {
            // The resolver is also cleared on the document so that Load itself cannot resolve
            // external resources.
            XmlDocument xml = new() { XmlResolver = null };
            using (MemoryStream ms = new(data))
            using (XmlReader reader = XmlReader.Create(ms, settings))
            {
                xml.Load(reader);
            }

            // Valid XML whose root element is not plist is rejected here rather than read as a
            // value.
            if (xml.DocumentElement is not { Name: "plist" } plist)
            {
                throw new FormatException("not a property list");
            }

            // Only the first child element is read; an empty plist element yields null.
            XmlElement? root = plist.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            return root is null ? null : ReadXml(root, depth: 0);
        }
        catch (XmlException ex)
        {
            // XML syntax errors are rewrapped as FormatException, matching the binary decoder,
            // with the original kept as the inner exception.
            throw new FormatException("XML plist malformed: " + ex.Message, ex);
        }
    }

    private static object? ReadXml(XmlElement e, int depth)
    {
        if (depth > MaxDepth)
        {
            throw new FormatException("XML plist nesting too deep");
        }

        switch (e.Name)
        {
            case "dict":
                {
                    Dictionary<string, object?> dict = new(StringComparer.Ordinal);
                    // Whitespace and comments were dropped by the reader settings, so the children
                    // alternate key and value elements.
                    List<XmlElement> kids = e.ChildNodes.OfType<XmlElement>().ToList();
                    // Steps in pairs; with an odd count, the last key has no value and is ignored.
                    for (int i = 0; i + 1 < kids.Count; i += 2)
                    {
                        if (kids[i].Name != "key")
                        {
                            throw new FormatException("XML plist dict entry without <key>");
                        }

                        // A repeated key overwrites the earlier value, so the last occurrence
                        // wins.
                        dict[kids[i].InnerText] = ReadXml(kids[i + 1], depth + 1);
                    }

                    // A dict of exactly {"CF$UID": <uid>} is itself a UID (legacy form).
                    if (dict.Count == 1
                        && dict.TryGetValue("CF$UID", out object? u)
                        && u is long uid
                        && uid >= 0)
                    {
                        // A CF$UID holding a negative number or a non-integer is not converted and
                        // stays an ordinary dict.
                        return new PlistUid((ulong)uid);
                    }

                    return dict;
                }

            case "array":
                // The list is materialized here, so the nested reads run before returning.
                return e.ChildNodes.OfType<XmlElement>()
                    .Select(k => ReadXml(k, depth + 1))
                    .ToList();

            case "string":
                return e.InnerText;

            case "integer":
                // Uses the invariant culture so that a machine's locale cannot change how digits
                // or signs are read.
                return long.Parse(e.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);

            case "real":
                return double.Parse(e.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

            case "true":
                return true;

            case "false":
                return false;

            case "data":
                // Base64 in XML plists is often wrapped across lines and indented, so all
                // whitespace is stripped before decoding.
                return Convert.FromBase64String(new string(e.InnerText.Where(c => !char.IsWhiteSpace(c)).ToArray()));

            case "date":
                // Text without an offset is taken as UTC, and text with an offset is converted, so
                // the Kind is always Utc.
                return DateTime.Parse(e.InnerText.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

            default:
                throw new FormatException($"XML plist element <{e.Name}> unsupported");
        }
    }

    /// <summary>
    /// Binary dates store seconds relative to this instant, e.g. 86400.0 decodes to 2 January 2001
    /// UTC.
    /// </summary>
    private static readonly DateTime AppleEpoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // ── binary plist ─────────────────────────────────────────────────────────

    private sealed class BinaryDecoder
    {
        private readonly byte[] _data;
        /// <summary>
        /// Byte position of each object, indexed by object reference; every entry lies before the
        /// trailer.
        /// </summary>
        private readonly long[] _offsets;
        /// <summary>
        /// Holds decoded arrays and dicts only; scalars are decoded again on each reference.
        /// </summary>
        private readonly object?[] _cache;
        /// <summary>
        /// Width in bytes of each object reference inside arrays and dicts, 1 to 8.
        /// </summary>
        private readonly int _refSize;
        private readonly long _top;

        public BinaryDecoder(byte[] data)
        {
            _data = data;
            // At least an 8-byte header plus the 32-byte trailer must be present.
            if (data.Length < 8 + 32)
            {
                throw new FormatException("binary plist truncated");
            }

            // Trailer layout: byte 6 is the offset-table entry width, byte 7 the reference width,
            // then three big-endian 64-bit values: object count, top object, and table start.
            Span<byte> t = data.AsSpan(data.Length - 32);
            int offsetSize = t[6];
            _refSize = t[7];
            ulong numObjects = BinaryPrimitives.ReadUInt64BigEndian(t.Slice(8, 8));
            ulong topObject = BinaryPrimitives.ReadUInt64BigEndian(t.Slice(16, 8));
            ulong tableOffset = BinaryPrimitives.ReadUInt64BigEndian(t.Slice(24, 8));

            if (offsetSize is < 1 or > 8 || _refSize is < 1 or > 8)
            {
                throw new FormatException("binary plist trailer invalid");
            }

            // The table must begin inside the data and have room for every entry; e.g. 100 bytes,
            // table at 90 and 2-byte entries leave room for 5 objects, so a count of 6 is
            // rejected.
            if (numObjects == 0 || topObject >= numObjects
                || tableOffset >= (ulong)data.Length
                || numObjects > (ulong)(data.Length - (long)tableOffset) / (ulong)offsetSize)
            {
                throw new FormatException("binary plist offset table out of range");
            }

            _top = (long)topObject;
            _offsets = new long[numObjects];
            _cache = new object?[numObjects];
            for (long i = 0; i < (long)numObjects; i++)
            {
                ulong off = ReadUInt((long)tableOffset + (i * offsetSize), offsetSize);
                // Objects must start before the trailer, which also keeps every later marker read
                // at _data[p] in range.
                if (off >= (ulong)(data.Length - 32))
                {
                    throw new FormatException("binary plist object offset out of range");
                }

                _offsets[i] = (long)off;
            }
        }

        public object? ReadTop() => Read(_top, depth: 0);

        private object? Read(long index, int depth)
        {
            if (depth > MaxDepth)
            {
                throw new FormatException("binary plist nesting too deep");
            }

            // References read from arrays and dicts are unchecked until here, so a bad ref fails
            // at the point of use.
            if (index < 0 || index >= _offsets.Length)
            {
                throw new FormatException("binary plist object ref out of range");
            }

            // Arrays and dicts that were already decoded are reused, so shared references are
            // decoded once.
            if (_cache[index] is { } cached)
            {
                return cached;
            }

            long p = _offsets[index];
            // The high nibble selects the type and the low nibble holds a size or count, e.g. 0xA3
            // is an array of 3 refs.
            byte marker = _data[p];
            int type = marker >> 4;
            int lo = marker & 0xF;

            switch (type)
            {
                case 0x0:
                    // Only low nibbles 8 and 9 give booleans; 0 and any other value decode as
                    // null.
                    return lo switch { 0 => null, 8 => false, 9 => true, _ => null };

                case 0x1:
                    {
                        // The low nibble is log2 of the byte width: 0 gives 1 byte and 3 gives 8.
                        // Widths below 8 are read unsigned (0xFF is 255), and 8 bytes are
                        // reinterpreted as signed (all 0xFF is -1).
                        int width = 1 << lo;
                        Need(p + 1, width);
                        return width switch
                        {
                            16 => (long)ReadUInt(p + 1 + 8, 8), // 128-bit ints truncated to low 64 bits
                            8 => (long)ReadUInt(p + 1, 8),
                            _ => (long)ReadUInt(p + 1, width),
                        };
                    }

                case 0x2:
                    {
                        // Same log2 width scheme; only 4- and 8-byte reals are accepted, and
                        // floats are widened to double.
                        int width = 1 << lo;
                        Need(p + 1, width);
                        Span<byte> s = _data.AsSpan((int)(p + 1), width);
                        return width switch
                        {
                            4 => (double)BinaryPrimitives.ReadSingleBigEndian(s),
                            8 => BinaryPrimitives.ReadDoubleBigEndian(s),
                            _ => throw new FormatException($"binary plist real of {width} bytes"),
                        };
                    }

                case 0x3:
                    {
                        Need(p + 1, 8);
                        double secs = BinaryPrimitives.ReadDoubleBigEndian(_data.AsSpan((int)(p + 1), 8));
                        return AppleEpoch.AddSeconds(secs);
                    }

                case 0x4:
                    {
                        (long len, long start) = Count(p, lo);
                        Need(start, len);
                        return _data.AsSpan((int)start, (int)len).ToArray();
                    }

                case 0x5:
                    {
                        (long len, long start) = Count(p, lo);
                        Need(start, len);
                        return Encoding.ASCII.GetString(_data, (int)start, (int)len);
                    }

                case 0x6:
                    {
                        (long len, long start) = Count(p, lo); // code units
                        // UTF-16 counts are code units, so the byte length is twice the count;
                        // e.g. 3 units need 6 bytes.
                        Need(start, len * 2);
                        return Encoding.BigEndianUnicode.GetString(_data, (int)start, (int)(len * 2));
                    }

                case 0x7:
                    {
                        (long len, long start) = Count(p, lo);
                        Need(start, len);
                        return Encoding.UTF8.GetString(_data, (int)start, (int)len);
                    }

                case 0x8:
                    {
                        // The UID width is the low nibble plus one, so 0 means a 1-byte index.
                        Need(p + 1, lo + 1);
                        return new PlistUid(ReadUInt(p + 1, lo + 1));
                    }

                case 0xA:
                case 0xC: // 0xC is the (deprecated) set form; read as an array
                    {
                        (long count, long start) = Count(p, lo);
                        Need(start, count * _refSize);
                        // The starting capacity is capped so a large declared count cannot
                        // preallocate a huge list; the list still grows to the full count.
                        List<object?> arr = new((int)Math.Min(count, 4096));
                        for (long i = 0; i < count; i++)
                        {
                            arr.Add(Read((long)ReadUInt(start + (i * _refSize), _refSize), depth + 1));
                        }

                        // Stored only after every element is decoded, so a reference back to an
                        // array still being read is decoded again, and such loops end at the depth
                        // cap.
                        _cache[index] = arr;
                        return arr;
                    }

                case 0xD:
                    {
                        (long count, long start) = Count(p, lo);
                        Need(start, count * 2 * _refSize);
                        Dictionary<string, object?> dict = new((int)Math.Min(count, 4096), StringComparer.Ordinal);
                        // Dict layout is all key refs followed by all value refs; e.g. count 2
                        // with 1-byte refs puts keys at start and start+1 and values at start+2
                        // and start+3.
                        long valuesStart = start + (count * _refSize);
                        for (long i = 0; i < count; i++)
                        {
                            string key = Read((long)ReadUInt(start + (i * _refSize), _refSize), depth + 1) is string ks
                                ? ks
                                : throw new FormatException("binary plist dict key is not a string");
                            // A repeated key overwrites the earlier value.
                            dict[key] = Read((long)ReadUInt(valuesStart + (i * _refSize), _refSize), depth + 1);
                        }

                        _cache[index] = dict;
                        return dict;
                    }

                default:
                    throw new FormatException($"binary plist marker 0x{marker:X2} unsupported");
            }
        }

        /// <summary>Resolves a count: inline in the low nibble, or — when 0xF — a following encoded integer.</summary>
        private (long len, long start) Count(long off, int lo)
        {
            if (lo != 0xF)
            {
                // Small counts fit in the nibble, e.g. 0x53 is a 3-byte ASCII string starting
                // right after the marker.
                return (lo, off + 1);
            }

            // With nibble 0xF the count follows as an integer object: 0x5F 0x10 0x14 means 20
            // bytes starting at off + 3.
            Need(off + 1, 1);
            byte hi = _data[off + 1];
            if ((hi >> 4) != 0x1)
            {
                throw new FormatException("binary plist length marker invalid");
            }

            int width = 1 << (hi & 0xF);
            if (width > 8)
            {
                throw new FormatException("binary plist length too large");
            }

            Need(off + 2, width);
            ulong len = ReadUInt(off + 2, width);
            // Capped at int.MaxValue because callers cast lengths and counts to int for spans and
            // capacities.
            if (len > int.MaxValue)
            {
                throw new FormatException("binary plist length too large");
            }

            return ((long)len, off + 2 + width);
        }

        private void Need(long start, long len)
        {
            // Every read of the data goes through this check, so negative positions and ranges
            // past the end fail as FormatException instead of an index exception.
            if (start < 0 || len < 0 || start + len > _data.Length)
            {
                throw new FormatException("binary plist object runs past end of data");
            }
        }

        private ulong ReadUInt(long off, int size)
        {
            Need(off, size);
            ulong v = 0;
            for (int i = 0; i < size; i++)
            {
                // Big-endian accumulation: bytes 0x01 0x02 give 0x0102, which is 258.
                v = (v << 8) | _data[off + i];
            }

            return v;
        }
    }
}
