using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace GalteNia.Engine.Images;

/// <summary>
/// A seekable, read-only view of an EnCase evidence image (EWF format, <c>.E01</c>…):
/// the raw media, byte for byte, however many segment files the image is split over.
/// <para>
/// Each segment file starts with the <c>EVF\t\r\n\xff\x00</c> signature and its segment number, followed by a chain
/// of 76-byte section descriptors. The volume section gives the geometry. The table sections list where every data
/// chunk lives: either zlib-compressed, or stored with its 4-byte Adler-32 behind it. A <c>table2</c> copy replaces a
/// table that fails its checksum. The <c>header</c>/<c>header2</c>, <c>hash</c>, <c>digest</c> and <c>xhash</c> sections
/// supply the case details and the hashes recorded when the image was taken.
/// </para>
/// <para>
/// <b>Multi-segment images</b> (<c>.E01</c>…<c>.E99</c>, <c>.EAA</c>…, or numeric extensions) are one logical image split
/// across several files. Any segment can be opened: the first one is found from its name and number, and every
/// segment stays open for the stream's whole life.
/// </para>
/// <para>
/// Each chunk is located through the packed table entries; its stored size is the gap to the next chunk or section.
/// Decompressed chunks are kept in a small cache, because a scan reads a chunk as many small pages.
/// </para>
/// <para>
/// Malformed or truncated images fail with a clear <see cref="InvalidDataException"/>.
/// </para>
/// </summary>
public sealed class EwfStream: Stream
{
    /// <summary> "EVF\t\r\n\xff\x00"— the 8- byte per segment file signature.</summary>
    internal static ReadOnlySpan<byte> EvfMagic => [ 0x45, 0x56, 0x46, 0x09, 0x0d, 0x0a, 0xff, 0x00 ];

    private const int FileHeaderSize = 13;  // signature + fields start + segment number + fields end
    private const int DescriptorSize = 76;  // 16 type + 8 next + 8 size + 40 padding + 4 checksum
    private const int CacheSlots = 8;

    // A table entry packs the compressed flag (bit 63), the segment index (bits 62..48) and the absolute offset (bits 47..0)
    // into one word: the chunk's stored size is the gap to the next.
    private const long OffsetMask = 0xffff_ffff_ffffL;

    private readonly List<Segment> _segments = [];
    private readonly long[] _chunks;     // packed entry per data chunk, in media order
    private readonly long _chunkCount;

    private readonly long[] _cacheIndex = new long[CacheSlots];
    private readonly byte[][] _cacheData = new byte[CacheSlots][];
    private readonly long[] _cacheUse = new long[CacheSlots];

    private long _position;
    private bool _disposed;
    private long _useClock;

    /// <summary>Opens the image containing <paramref name= "anySegmentPath">any one of its segment files</paramref>. The other segments are found from the first file alone (<c>.E01</c>…/<c>.Ennn</c>/<c>.Ennx</c>… naming): they must be alongside it.</summary>
    public EwfStream(string anySegmentPath)
    {
        try
        {
            // Opening always starts from segment 1, whichever segment was named.
            string firstPath = FirstSegmentPath(anySegmentPath, out Func<int, string?> nameOf);
            var chunkEntries = new List<long>();
            Volume? volume = null;
            bool finished = false;
            for (int expected = 1; !finished; expected++)
            {
                // Segments are read strictly in order; segment n + 1 is needed only when segment n
                // ends with a "next" section.
                string? path = expected == 1 ? firstPath : nameOf(expected);
                if (path is null)
                {
                    throw new InvalidDataException(
                        $"The image continues past segment {expected - 1}, but no name exists for segment {expected} in this naming scheme.");
                }

                if (!File.Exists(path))
                {
                    string message = expected == 1
                        ? $"The first segment '{Path.GetFileName(path)}' of this image is missing. Keep every segment file of the image in the same folder."
                        : $"Segment file '{Path.GetFileName(path)}' is missing. The image continues past '{Path.GetFileName(_segments[^1].Path)}'; keep every segment file in the same folder.";
                    throw new InvalidDataException(message);
                }

                var seg = new Segment(path, _segments.Count);
                _segments.Add(seg);
                // Unpack keeps the segment index in 15 bits (mask 0x7fff), so indices must stay at
                // or below 32,766; ushort.MaxValue / 2 is 32,767, and the check rejects any set
                // that grows beyond that.
                if (_segments.Count > ushort.MaxValue / 2)
                {
                    throw new InvalidDataException("The image has more segment files than EWF allows.");
                }
                finished = ReadSegment(seg, expected, chunkEntries, ref volume);
            }

            if (volume is null)
            {
                throw new InvalidDataException("The image has no volume section, so its media size is unknown.");
            }
            BytesPerSector = volume.BytesPerSector;
            SectorCount = volume.SectorCount;
            ChunkSize = checked(volume.SectorsPerChunk * volume.BytesPerSector);
            Length = checked(volume.SectorCount * volume.BytesPerSector);
            // Ceiling division, so a partial final chunk still counts. For example, a media size
            // of 1,000,000 bytes with 32,768-byte chunks gives 31 chunks, and the last one holds
            // only 16,960 bytes.
            _chunkCount = (Length + ChunkSize - 1) / ChunkSize;
            if (chunkEntries.Count < _chunkCount)
            {
                throw new InvalidDataException(
                    $"The image is incomplete: its tables list {chunkEntries.Count:N0} of the {_chunkCount:N0} data chunks the media needs (a segment may be missing).");
            }
            // Tables may list more entries than the media needs; only the first _chunkCount are
            // kept, in media order.
            _chunks = [ .. chunkEntries.Take((int) _chunkCount) ];
            // -1 marks an empty slot, so it can never match chunk 0.
            Array.Fill(_cacheIndex, -1);

            // every chunk entry must point at a sane place in its segment: checked now, not when that chunk is finally read
            for (long n = 0; n < _chunkCount; n++)
            {
                var (segmentIndex, offset, _) = Unpack(_chunks[n]);
                if (offset >= _segments[segmentIndex].Length)
                {
                    throw new InvalidDataException(
                        $"Data chunk {n:N0} points past the end of '{Path.GetFileName(_segments[segmentIndex].Path)}' (the segment is cut short or its table is damaged).");
                }
            }
        }
        catch
        {
            // Handles opened before the failure would otherwise leak, since a throwing constructor
            // returns no object to dispose.
            foreach (Segment segment in _segments)
            {
                segment.Dispose();
            }
            throw;
        }
    }

    /// <inheritdoc />
    public override long Length { get; }

    /// <summary> the logical sector size the image was acquired with (512, or 4096/4K-native).</summary>
    public int BytesPerSector { get; }
    /// <summary>the media length in sectors, as the evidence records it.</summary>
    public long SectorCount { get; }
    /// <summary>Bytes per EWF data chunk (32 768 for a standard image).</summary>
    public int ChunkSize { get; }

    /// <summary> Paths of the segment files making up this image, in order (first segment first).</summary>
    public IReadOnlyList<string> SegmentFiles
    {
        get
        {
            return [ .. _segments.Select(s => s.Path) ];
        }
    }

    /// <summary>decoded header values from the case/examiner text sections ("c"/"n"/"ex"…), keyed by the section's own keys (empty when the image has no text sections).</summary>
    public IReadOnlyDictionary<string, string> HeaderValues { get; private set; } = new Dictionary<string, string>();

    /// <summary>Lower- case MD5 stored in the evidence (hash section, digest section or XHASH) when one is recorded and not all zero— the
    /// imaging record. <see langword="null"/> when there is none.</summary>
    public string? StoredMd5 { get; private set; }
    /// <summary>lower- case SHA-1 from a digest section or an XHASH, when recorded— likewise <see langword="null"/>if there is none.</summary>
    public string? StoredSha1 { get; private set; }

    /// <inheritdoc />
    public override bool CanRead => !_disposed;
    /// <inheritdoc />
    public override bool CanSeek => !_disposed;
    /// <inheritdoc />
    public override bool CanWrite => false;

    /// <inheritdoc />
    public override long Position
    {
        get => _position;
        // Positions past Length are allowed; Read then returns 0.
        set => _position = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    /// <inheritdoc />
    public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
    {
        SeekOrigin.Begin => offset,
        SeekOrigin.Current => _position + offset,
        SeekOrigin.End => Length + offset,
        _ => throw new ArgumentOutOfRangeException(nameof(origin)),
    };

    /// <inheritdoc />
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    /// <inheritdoc />
    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        int read = 0;
        while (buffer.Length > 0 && _position < Length)
        {
            long chunk = _position / ChunkSize;
            int offsetInChunk = (int) (_position % ChunkSize);
            byte[] data = Chunk(chunk);
            // data.Length is less than ChunkSize for the last chunk, so reads never run past the
            // media.
            int take = Math.Min(buffer.Length, data.Length - offsetInChunk);
            data.AsSpan(offsetInChunk, take).CopyTo(buffer);
            buffer = buffer[take..];
            _position += take;
            read += take;
        }
        return read;
    }

    /// <inheritdoc />
    public override void Flush() { }
    /// <inheritdoc />
    public override void SetLength(long value) => throw new NotSupportedException("Evidence images are read-only.");
    /// <inheritdoc />
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("Evidence images are read-only.");

    // The media is plain data; the per- segment handles are managed resources.
    /// <inheritdoc />
    /// <param name= "disposing"> <see langword= "true" /> when called by <see cref= "Stream.Dispose()"/>; <see langword= "false"/> when the object is being finalized.</param>
    protected override void Dispose(bool disposing)
    {
        // Segments are disposed only once, and only on an explicit Dispose.
        if (!_disposed && disposing)
        {
            foreach (Segment segment in _segments)
            {
                segment.Dispose();
            }
        }

        _disposed = true;
        base.Dispose(disposing);
    }

    // The scan reads a chunk as many 4 KiB pages, and decompressing that
    // chunk each time would dominate the whole run; a small cyclic cache
    // keeps the recently used chunks.
    private byte[] Chunk(long index)
    {
        for (int slot = 0; slot < CacheSlots; slot++)
        {
            if (_cacheIndex[slot] == index)
            {
                // The use clock makes the cache least-recently-used: a hit refreshes its slot.
                _cacheUse[slot] = ++_useClock;
                return _cacheData[slot];
            }
        }
        byte[] data = DecodeChunk(index);
        // Empty slots keep use 0 and lose to every used slot, so they fill first.
        int victim = 0;
        for (int slot = 1; slot < CacheSlots; slot++)
        {
            if (_cacheUse[slot] < _cacheUse[victim])
            {
                victim = slot;
            }
        }
        _cacheIndex[victim] = index;
        _cacheData[victim] = data;
        _cacheUse[victim] = ++_useClock;
        return data;
    }

    /// <summary>
    /// Bit 63 is the sign bit, so a negative packed word means the chunk is compressed; the
    /// unsigned shift keeps the sign from smearing into the segment bits.
    /// </summary>
    private static (int Segment, long Offset, bool Compressed) Unpack(long packed) =>
        ((int) (((ulong) packed >> 48) & 0x7fff), packed & OffsetMask, packed < 0);

    private static long Pack(int segment, long offset, bool compressed)
    {
        // Offsets must fit the 48 bits below the segment field, or they would overwrite the
        // segment index.
        if ((ulong) offset > OffsetMask)
        {
            throw new InvalidDataException("A chunk offset is larger than any real segment file (damaged table).");
        }
        // The segment lands in bits 48 and up; Unpack reads back only 15 of them, with bit 63
        // reserved for the compressed flag.
        long packed = ((long) segment << 48) | offset;
        return compressed ? packed | unchecked((long) 0x8000_0000_0000_0000) : packed;
    }

    /// <summary> Turns a chunk's stored bytes into the raw media: inflate it when it is compressed, copy it when it is stored raw; check its Adler-32 and cut the last chunk back down to the media size.</summary>
    private byte[] DecodeChunk(long index)
    {
        var (segmentIndex, offset, compressed) = Unpack(_chunks[index]);
        Segment seg = _segments[segmentIndex];
        string where = $"data chunk {index:N0} (media offset {index * ChunkSize:N0}) in '{Path.GetFileName(seg.Path)}'";

        // Every chunk is ChunkSize bytes except the last, which holds only what remains of Length.
        int count = (int) Math.Min((long) ChunkSize, Length - index * ChunkSize);
        // Stored size is not recorded, so the chunk ends at the next section start or, when it is
        // nearer, at the next chunk's offset in the same segment.
        long end = seg.NextSectionStart(offset);
        if (index + 1 < _chunkCount)
        {
            (int Segment, long Offset, bool Compressed) next = Unpack(_chunks[index + 1]);
            // The next chunk only bounds this one when it lies in the same segment and after this
            // offset; an entry in another segment or earlier in the file says nothing about this
            // chunk's end.
            if (next.Segment == segmentIndex && next.Offset > offset && next.Offset < end)
            {
                end = next.Offset;
            }
        }

        long storedSize = end - offset;
        // Upper bound on a plausible stored chunk: twice the chunk size plus 1,024, for example
        // 66,560 bytes for 32 KiB chunks. Anything larger points at a damaged table, not at data.
        if (storedSize <= 0 || storedSize > ChunkSize * 2L + 1024)
        {
            throw new InvalidDataException($"The image is damaged: {where} has an impossible stored size ({storedSize:N0} bytes).");
        }
        if (offset + storedSize > seg.Length)
        {
            throw new InvalidDataException($"The image is damaged: {where} runs past the end of the segment (truncated).");
        }
        var raw = new byte[storedSize];
        seg.ReadExactly(raw, offset, where);

        if (compressed)
        {
            // zlib inflate. The inflater stops at the end of the stream, so the stored size may run past it;
            // the zlib Adler-32 trailer is the chunk's integrity check.
            var media = new byte[ChunkSize];
            int got;
            try
            {
                using var inflater = new ZLibStream(new MemoryStream(raw, writable: false), CompressionMode.Decompress);
                // Reading one byte past a full buffer detects a stream that would inflate to more
                // than a chunk.
                got = inflater.ReadAtLeast(media, media.Length, throwOnEndOfStream: false);  // fills media completely or stops at the stream end
                if (got == media.Length && inflater.ReadByte() >= 0)
                {
                    throw new InvalidDataException($"The image is damaged: {where} decompresses to more than one chunk.");
                }
            }
            catch (InvalidDataException ex) when (!ex.Message.StartsWith("The image is damaged", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"The image is damaged: {where} cannot be decompressed ({ex.Message})", ex);
            }
            // A wrongly claimed size in the chunk table must never look like evidence: the chunk has to hold exactly
            // count bytes— except the last chunk, which may carry an alignment tail beyond the media size.
            if (got < count || (got != count && index != _chunkCount - 1))
            {
                throw new InvalidDataException($"The image is damaged: {where} holds {got:N0} bytes instead of {count:N0}.");
            }
            // The Adler-32 is computed over everything inflated, alignment tail included, because
            // that is what the zlib trailer covers.
            if (!ZlibTrailerMatches(raw, Adler32(media.AsSpan(0, got))))
            {
                throw new InvalidDataException($"The image is damaged: {where} fails its checksum.");
            }
            if (media.Length != count)
            {
                Array.Resize(ref media, count);
            }
            return media;
        }

        // A stored chunk: the bytes and, when the stored size leaves room for one, the 4- byte Adler-32 behind them.
        if (storedSize >= count + 4)
        {
            // The Adler-32 sits directly after the count media bytes, little-endian, unlike the
            // big-endian zlib trailer.
            uint adler = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(count, 4));
            if (Adler32(raw.AsSpan(0, count)) != adler
                // A last chunk may be stored at full chunk size: if "count"
                // bytes fail but a full chunk checks out, it is accepted.
                && !(index == _chunkCount - 1 && count < ChunkSize && storedSize >= ChunkSize + 4
                    && Adler32(raw.AsSpan(0, ChunkSize)) == BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(ChunkSize, 4))))
            {
                throw new InvalidDataException($"The image is damaged: {where} fails its checksum.");
            }
        }
        else if (storedSize < count)
        {
            throw new InvalidDataException($"The image is damaged: {where} is {storedSize:N0} bytes, shorter than the {count:N0} it must hold.");
        }
        // The stored bytes may run past the media they carry (checksum, padding): only count bytes are media.
        return raw.Length == count ? raw : raw[..count];
    }

    /// <summary>Whether the zlib Adler-32 trailer of the stored bytes matches <paramref name="adler"/>. The stored size may run past the end of
    /// the zlib stream into zero padding, so the trailer is looked for at the end and, while the bytes stepped over are zero, up to 16 bytes before.</summary>
    private static bool ZlibTrailerMatches(byte[] raw, uint adler)
    {
        // The scan steps back one byte at a time, at most 16 times. consumed - 4 >= 2 keeps the
        // trailer clear of the 2-byte zlib header.
        for (int consumed = raw.Length, back = 0; back <= 16 && consumed - 4 >= 2; back++, consumed--)
        {
            if (BinaryPrimitives.ReadUInt32BigEndian(raw.AsSpan(consumed - 4, 4)) == adler)
            {
                return true;
            }
            // only zero padding is stepped over
            if (raw[consumed - 1] != 0)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>Adler-32 as zlib and EWF compute it.</summary>
    internal static uint Adler32(ReadOnlySpan<byte> data)
    {
        uint a = 1;
        uint b = 0;
        while (data.Length > 0)
        {
            // 5552 is the largest n for which b cannot exceed 2^32 - 1 before the modulo, starting
            // from values below 65521.
            int block = Math.Min(data.Length, 5552); // the longest run before the sums can overflow
            foreach (byte value in data[..block])
            {
                a += value;
                b += a;
            }
            // 65521 is the largest prime below 2^16, as Adler-32 defines it.
            a %= 65521;
            b %= 65521;
            data = data[block..];
        }
        // b goes in the high 16 bits and a in the low. Empty input gives 1.
        return (b << 16) | a;
    }

    #region Chunk- table discovery (locate every data chunk by walking the section chain)

    private bool ReadSegment(Segment seg, int number, List<long> chunkEntries, ref Volume? volume)
    {
        string name = Path.GetFileName(seg.Path);
        if (seg.Length < FileHeaderSize + DescriptorSize)
        {
            throw new InvalidDataException($"Segment '{name}' is too short to be part of an EWF image (truncated).");
        }
        var header = new byte[FileHeaderSize];
        seg.ReadExactly(header, 0, "the file header");
        // The 13-byte header is the 8-byte signature, one byte, the 16-bit segment number at
        // offset 9, and a final byte.
        if (!((ReadOnlySpan<byte>) header)[..8].SequenceEqual(EvfMagic))
        {
            throw new InvalidDataException($"Segment '{name}' is not an EWF segment (its signature is wrong).");
        }
        // The number in the file must equal its position in the set, so a renamed or foreign file
        // fails here instead of mixing media.
        int segmentNumber = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(9, 2));
        if (segmentNumber != number)
        {
            throw new InvalidDataException(
                $"Segment '{name}' says it is segment {segmentNumber}, but it is in place {number} of the set (files renamed or mixed from different images).");
        }

        var descriptor = new byte[DescriptorSize];
        List<long>? tableEntries = null;   // the current table's packed entries, committed once it is known whether a table2 copy replaces them
        bool tableBad = false;
        long offset = FileHeaderSize;
        // Each hop must move forward (checked at the end of the loop); the hop limit is an extra
        // bound on the walk.
        for (int hops = 1; ; hops++)
        {
            if (hops > 1_000_000)
            {
                throw new InvalidDataException($"Segment '{name}' has a looping section chain (damaged).");
            }
            if (offset + DescriptorSize > seg.Length)
            {
                throw new InvalidDataException($"Segment '{name}' ends early (truncated): a section at offset {offset:N0} is cut off.");
            }
            seg.ReadExactly(descriptor, offset, "a section descriptor");
            // The descriptor checksum covers its first 72 bytes and is stored in the last 4.
            if (Adler32(descriptor.AsSpan(0, 72)) != BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(72, 4)))
            {
                throw new InvalidDataException($"Segment '{name}' is damaged: the section descriptor at offset {offset:N0} fails its checksum.");
            }
            string type = Encoding.ASCII.GetString(descriptor, 0, 16).TrimEnd('\0', ' ');
            long next = (long) BinaryPrimitives.ReadUInt64LittleEndian(descriptor.AsSpan(16, 8));
            long size = (long) BinaryPrimitives.ReadUInt64LittleEndian(descriptor.AsSpan(24, 8));
            // Recorded before done/next returns, so the last chunk before those sections is
            // bounded by them in NextSectionStart.
            seg.AddSectionStart(offset);

            if (type is "done" or "next")
            {
                // A pending table is committed, or rejected when bad, before the segment ends.
                FinishTables(ref tableEntries, ref tableBad, chunkEntries, name);
                return type == "done";  // "next": the image continues in the next segment file
            }
            // Size is checked only after done/next, since those sections may carry a size that
            // does not span a payload.
            if (size < DescriptorSize || offset + size > seg.Length || size < 0)
            {
                throw new InvalidDataException($"Segment '{name}' ends early (truncated) or is damaged: section '{type}' at offset {offset:N0} claims {size:N0} bytes.");
            }
            long payload = offset + DescriptorSize;
            long payloadSize = size - DescriptorSize;

            switch (type)
            {
                case "header2":
                    // "header2" (zlib- compressed UTF- 16 text) takes precedence over "header".
                    if (Header(seg, payload, payloadSize, utf16: true) is { Count: > 0 } h2 )
                    {
                        HeaderValues = h2 ;
                    }
                    break;
                case "header":
                    if (HeaderValues.Count == 0 && Header(seg, payload, payloadSize, utf16: false) is { Count: > 0 } h)
                    {
                        HeaderValues = h ;
                    }
                    break;
                case "volume":
                case "disk":
                case "data":
                    // Only the first geometry section found is used; later copies are ignored.
                    volume ??= ReadVolume(seg, payload, payloadSize, name); // "data", "disk" and "volume" carry the same geometry
                    break;
                case "table":
                    // A new table first commits the previous one. Until then, a following table2
                    // may still replace it.
                    FinishTables(ref tableEntries, ref tableBad, chunkEntries, name);
                    tableEntries = ReadTable(seg, payload, payloadSize, out tableBad);
                    break;
                case "table2": // table2 replaces the preceding table when that one is bad; otherwise it is just an extra copy.
                    // An intact table is never replaced by its table2; a bad table2 leaves the bad
                    // table to fail in FinishTables.
                    if (tableEntries is not null && tableBad)
                    {
                        bool mirrorBad;
                        var mirror = ReadTable(seg, payload, payloadSize, out mirrorBad);
                        if (!mirrorBad)
                        {
                            tableEntries = mirror;
                            tableBad = false;
                        }
                    }
                    FinishTables(ref tableEntries, ref tableBad, chunkEntries, name);
                    break;
                case "hash":
                    ReadHash(seg, payload, payloadSize);
                    break;
                case "digest":
                    ReadDigest(seg, payload, payloadSize);
                    break;
                case "xhash":
                    ReadXHash(seg, payload, payloadSize);
                    break;
            }

            // next must move strictly forward and stay inside the file, so the walk always ends or
            // fails.
            if (next <= offset || next > seg.Length)
            {
                throw new InvalidDataException($"Segment '{name}' ends early (truncated) or is damaged: section '{type}' points to offset {next:N0} (file is {seg.Length:N0} bytes).");
            }
            offset = next;
        }
    }

    /// <summary> A table section: a 24- byte header (entry count, base offset and its checksum), the 32- bit chunk entries, and an optional checksum over the entries.
    /// Each entry's top bit marks a compressed chunk; the rest is an offset from the base.</summary>
    private static List<long> ReadTable(Segment seg, long start, long length, out bool bad)
    {
        bad = false;
        if (length < 24)
        {
            bad = true;
            return [];
        }
        var head = new byte[24];
        seg.ReadExactly(head, start, "a chunk table");
        uint entries = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(0, 4));
        long baseOffset = (long) BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(8, 8));
        // The header checksum covers its first 20 bytes. The entry count must fit the payload, and
        // a base offset read as negative is rejected.
        if (Adler32(head.AsSpan(0, 20)) != BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(20, 4))
            || 24 + (ulong) entries * 4 > (ulong) length
            || baseOffset < 0)
        {
            bad = true;
            return [];
        }
        var entryBytes = new byte[(int) entries * 4];
        seg.ReadExactly(entryBytes, start + 24, "a chunk table");
        // The checksum is only enforced when the section ends exactly after it. A longer section
        // with a mismatch is still accepted.
        if (length >= 24 + entryBytes.Length + 4)  // the trailing checksum is optional: a mismatch only counts when the section ends right after it
        {
            var recorded = new byte[4];
            seg.ReadExactly(recorded, start + 24 + entryBytes.Length, "a chunk table");
            if (Adler32(entryBytes) != BinaryPrimitives.ReadUInt32LittleEndian(recorded) && length == 24 + entryBytes.Length + 4)
            {
                bad = true;
                return [];
            }
        }
        var packedEntries = new List<long>((int) entries);
        for (int n = 0; n < (long) entries; n++)
        {
            uint raw = BinaryPrimitives.ReadUInt32LittleEndian(entryBytes.AsSpan(n * 4, 4));
            // The low 31 bits are added to the base; bit 31 is the compressed flag. For example,
            // base 0x1000 and raw 0x80000200 give offset 0x1200, compressed.
            packedEntries.Add(Pack(seg.Index, baseOffset + (raw & 0x7fff_ffff), (raw & 0x8000_0000u) != 0));
        }
        return packedEntries;
    }

    /// <summary> The volume section payload: sectors per chunk at 8 and bytes per sector at 12, then the sector count at 16— 32 bits in the short
    /// 94- byte layout, 64 bits in the 1052- byte layout. Both end with an Adler-32 over the rest.</summary>
    private static Volume ReadVolume(Segment seg, long start, long length, string name)
    {
        if (length < 94)
        {
            throw new InvalidDataException($"Segment '{name}' is damaged: its volume section is too short.");
        }
        // Payloads shorter than 1,052 bytes are read as the 94-byte layout, with a 32-bit sector
        // count.
        bool small = length < 1052;
        int span = small ? 94 : 1052;
        var body = new byte[span];
        seg.ReadExactly(body, start, "the volume section");
        if (Adler32(body.AsSpan(0, span - 4)) != BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(span - 4, 4)))
        {
            throw new InvalidDataException($"Segment '{name}' is damaged: its volume section fails its checksum.");
        }
        int sectorsPerChunk = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(8, 4));
        int bytesPerSector = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(12, 4));
        long sectorCount = small
            ? BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(16, 4))
            : (long) BinaryPrimitives.ReadUInt64LittleEndian(body.AsSpan(16, 8));
        // The 64 MiB cap keeps ChunkSize within an int and bounds each per-chunk allocation.
        if (sectorsPerChunk <= 0 || bytesPerSector <= 0 || bytesPerSector > 65_536
            || (long) sectorsPerChunk * bytesPerSector > 64 * 1024 * 1024) // chunks are at most 64 MiB
        {
            throw new InvalidDataException($"Segment '{name}' is damaged: its volume section has an impossible chunk layout ({sectorsPerChunk} sectors of {bytesPerSector} bytes).");
        }
        // This makes SectorCount * BytesPerSector fit a long, so computing Length cannot overflow.
        if (sectorCount <= 0 || sectorCount > long.MaxValue / bytesPerSector)
        {
            throw new InvalidDataException($"The image records no media (sector count {sectorCount:N0}).");
        }
        return new Volume(sectorsPerChunk, bytesPerSector, sectorCount);
    }

    /// <summary> The hash section: a 16- byte MD5, padding and an Adler-32 over the first 32 bytes. The MD5 is kept unless one is already known.</summary>
    private void ReadHash(Segment seg, long start, long length)
    {
        if (length < 36)
        {
            return;
        }
        var body = new byte[36];
        seg.ReadExactly(body, start, "the hash section");
        if (Adler32(body.AsSpan(0, 32)) != BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(32, 4)))
        {
            throw new InvalidDataException($"Segment '{Path.GetFileName(seg.Path)}' is damaged: its hash section fails its checksum.");
        }
        string? md5Value = Hex(body.AsSpan(0, 16));
        if (md5Value is not null)
        {
            // The hash section never overrides an MD5 already found, whereas the digest section
            // always does.
            StoredMd5 ??= md5Value;
        }
    }

    /// <summary> The digest section (80 bytes): a 16- byte MD5, a 20- byte SHA-1, padding, and an Adler-32 over the first 76 bytes.
    /// Its digests replace any found before.</summary>
    private void ReadDigest(Segment seg, long start, long length)
    {
        if (length < 80)
        {
            return;
        }
        var body = new byte[80];
        seg.ReadExactly(body, start, "the digest section");
        // DescriptorSize is 76 here, which is also the digest checksum span over the first 76
        // bytes.
        if (Adler32(body.AsSpan(0, DescriptorSize)) != BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(DescriptorSize, 4)))
        {
            throw new InvalidDataException($"Segment '{Path.GetFileName(seg.Path)}' is damaged: its digest section fails its checksum.");
        }
        string? digestMd5 = Hex(body.AsSpan(0, 16));
        if (digestMd5 is not null)
        {
            StoredMd5 = digestMd5;
        }
        string? digestSha1 = Hex(body.AsSpan(16, 20));
        if (digestSha1 is not null)
        {
            StoredSha1 = digestSha1;
        }
    }

    /// <summary> The xhash section: zlib- compressed XML with <c>md5</c> and <c>sha1</c> elements, kept when not all zero and none is known yet.</summary>
    private void ReadXHash(Segment seg, long start, long length)
    {
        byte[]? xml = Inflate(seg, start, length);
        if (xml is null)
        {
            return;
        }
        string text = DecodeText(xml, utf16: false);
        if (Regex.Match(text, @"<md5>\s*([0-9a-fA-F]{32})\s*</md5>") is { Success: true } md5)
        {
            var value = md5.Groups[1].Value;
            // XHASH values fill only digests that are still unknown, and all-zero values count as
            // not recorded.
            if (!IsZeroHex(value) && StoredMd5 is null)
            {
                StoredMd5 = value.ToLowerInvariant();
            }
        }
        if (Regex.Match(text, @"<sha1>\s*([0-9a-fA-F]{40})\s*</sha1>") is { Success: true } sha1)
        {
            var value = sha1.Groups[1].Value;
            if (!IsZeroHex(value) && StoredSha1 is null)
            {
                StoredSha1 = value.ToLowerInvariant();
            }
        }
    }

    private static bool IsZeroHex(string s) => s.All(c => c == '0');

    private static string? Hex(ReadOnlySpan<byte> bytes)
    {
        foreach (byte b in bytes)
        {
            if (b != 0)
            {
                return Convert.ToHexStringLower(bytes);
            }
        }
        // The caller treats null as not recorded, so all-zero digests never reach StoredMd5 or
        // StoredSha1.
        return null; // all zero: not recorded
    }

    // ------------------------------------------------------------------ text sections

    /// <summary>Decodes a header or header2 section's values: zlib- compressed text with a "main" line, a tab- separated key line and a tab- separated value line after it.</summary>
    private static Dictionary<string, string>? Header(Segment seg, long start, long length, bool utf16)
    {
        byte[]? text = Inflate(seg, start, length);
        if (text is null)
        {
            return null;
        }
        // Carriage returns are dropped so CRLF and LF text split the same way.
        string s = DecodeText(text, utf16).Replace("\r", "");
        var lines = s.Split('\n');
        // The key and value lines must both exist after "main". The first "main" block wins, and
        // extra keys or values without a partner are dropped.
        for (int l = 0; l + 2 < lines.Length; l++)
        {
            if (lines[l].Trim() != "main")
            {
                continue;
            }
            var keys = lines[l + 1].Split('\t');
            var values = lines[l + 2].Split('\t');
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int j = 0; j < keys.Length && j < values.Length; j++)
            {
                string key = keys[j].Trim();
                string value = values[j].Trim();
                if (key.Length > 0 && value.Length > 0)
                {
                    result[key] = value;
                }
            }
            return result;
        }
        return null;
    }

    /// <summary>Header text encodings: UTF- 16LE with BOM, UTF- 16BE with BOM, UTF- 8 with BOM, otherwise UTF- 16LE (header2) or Latin- 1 (header).</summary>
    private static string DecodeText(byte[] bytes, bool utf16)
    {
        if (bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe)
        {
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        }
        if (bytes.Length >= 2 && bytes[0] == 0xfe && bytes[1] == 0xff)
        {
            return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        }
        if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
        {
            return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        }
        // Without a BOM, header2 is read as UTF-16LE and header as Latin-1, which maps every byte
        // and never fails.
        return utf16 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
    }

    /// <summary>Reads a zlib- compressed section payload and inflates it, or null when it is too large or not a valid zlib stream.</summary>
    private static byte[]? Inflate(Segment seg, long start, long length)
    {
        // Inputs of two bytes or fewer cannot hold a zlib stream; inputs over 16 MiB are refused
        // before any allocation.
        if (length is <= 2 or > 16 * 1024 * 1024)
        {
            return null;
        }
        var raw = new byte[length];
        seg.ReadExactly(raw, start, "a header section");
        try
        {
            using var inflater = new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            int n;
            while ((n = inflater.Read(buffer)) > 0)
            {
                output.Write(buffer, 0, n);
                // Output is capped at 64 MiB so a small payload cannot inflate without bound.
                if (output.Length > 64 * 1024 * 1024)
                {
                    return null;
                }
            }
            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
    #endregion

    #region Segment plumbing

    /// <summary> The path of the image's first segment, found from any segment's name and number, with <paramref name="nameOf"/> giving the path of segment n (or null outside the naming scheme).</summary>
    internal static string FirstSegmentPath(string path, out Func<int, string?> nameOf)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"The image file '{Path.GetFileName(path)}' does not exist.", path);
        }

        var header = new byte[FileHeaderSize];
        using (var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (probe.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length
                || !header.AsSpan(0, 8).SequenceEqual(EvfMagic))
            {
                throw new InvalidDataException($"'{Path.GetFileName(path)}' is not an EWF (EnCase .E01) segment.");
            }
        }
        int number = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(9, 2));
        if (number < 1)
        {
            throw new InvalidDataException($"'{Path.GetFileName(path)}' has an invalid segment number (0).");
        }

        string extension = Path.GetExtension(path).TrimStart('.');
        // The stem is the full path without the dot and extension. It is the whole path when there
        // is no extension.
        string stem = path[..^(extension.Length == 0 ? 0 : extension.Length + 1)];

        if (extension.Length >= 2 && extension.All(char.IsAsciiDigit))
        {
            // 1) the decimal scheme: numbers padded to the extension's width; two- digit extensions stop at 99
            int width = extension.Length;
            // With 3 or more digits, any number is padded. With 2 digits, names stop at 99: n =
            // 100 gives "100", longer than 2, so null.
            nameOf = n => n.ToString(CultureInfo.InvariantCulture).Length <= width || width >= 3
                ? stem + "." + n.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0')
                : null;
        }
        else if (extension.Length == 3 && char.IsAsciiLetter(extension[0])
                 && ((char.IsAsciiDigit(extension[1]) && char.IsAsciiDigit(extension[2]))
                     || (char.IsAsciiLetter(extension[1]) && char.IsAsciiLetter(extension[2]))))
        {
            // 2) the alphabetic scheme: numbers 1..99 are .E01..E99; past them three letters count up (.EAA…, .FAA…)
            bool lower = char.IsAsciiLetterLower(extension[0]);
            char baseLetter = char.ToUpperInvariant(extension[0]);
            if (number >= 100)
            {
                // The base letter is worked back from this file's number. For example, .FAA as
                // segment 776 gives rest 676, one letter past the base, so the base is E. Below
                // 100, the base is the letter itself.
                baseLetter = (char) (baseLetter - (number - 100) / 676);
            }
            nameOf = n =>
            {
                string? ext = SegmentExtension(baseLetter, n);
                return ext is null ? null : stem + "." + (lower ? ext.ToLowerInvariant() : ext);
            };
        }
        else
        {
            // some other name: keep it, segments after it aren't found automatically
            if (number != 1)
            {
                throw new InvalidDataException(
                    $"'{Path.GetFileName(path)}' is segment {number}, but its name does not follow EWF segment naming, so the first segment cannot be found.");
            }
            nameOf = _ => null;
            return path;
        }

        // Null here means segment 1 has no name in the scheme, for example a base letter pushed
        // below 'A'.
        return nameOf(1) ?? throw new InvalidDataException($"'{Path.GetFileName(path)}' does not follow EWF segment naming.");
    }

    /// <summary> The extension for 1-based segment number <paramref name= "n"/>: the base letter with 01-99, then three letters counting up from the base letter followed by AA; null past Z.</summary>
    internal static string? SegmentExtension(char baseLetter, int n)
    {
        if (n < 1)
        {
            return null;
        }
        if (n <= 99)
        {
            return baseLetter + n.ToString("D2", CultureInfo.InvariantCulture);
        }
        int rest = n - 100;
        char third = (char) (baseLetter + rest / 676);
        // From 100, the suffix counts in base 26 after the base letter. For example, E with 100
        // gives EAA, 126 gives EBA, and 776 gives FAA.
        return third > 'Z' ? null : new string([ third, (char) ('A' + rest / 26 % 26), (char) ('A' + rest % 26) ]);
    }

    /// <summary> Commits the current table's entries; a table that failed its checksum and was not replaced by an intact 'table2' copy makes the segment damaged.</summary>
    internal static void FinishTables(ref List<long>? table, ref bool bad, List<long> all, string segName)
    {
        if (table is null)
        {
            return;
        }
        if (bad)
        {
            throw new InvalidDataException($"Segment '{segName}' is damaged: a chunk table fails its checksum and has no intact copy.");
        }
        all.AddRange(table);
        table = null;
    }

    /// <summary>The media geometry from a volume section.</summary>
    private sealed record Volume(int SectorsPerChunk, int BytesPerSector, long SectorCount);

    /// <summary> One segment file, opened for random access for the whole image's lifetime.</summary>
    private sealed class Segment: IDisposable
    {
        private readonly SafeFileHandle _handle;
        private readonly List<long> _sections = []; // section start offsets, ascending

        public Segment(string path, int index)
        {
            Path = path;
            Index = index;
            _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
            Length = RandomAccess.GetLength(_handle);
        }

        public string Path { get; }
        public int Index { get; }
        public long Length { get; }

        public void AddSectionStart(long offset) => _sections.Add(offset);

        /// <summary> Start offset of the first section strictly after <paramref name= "offset"/>, or <see cref= "Length" /> when there is none.</summary>
        public long NextSectionStart(long offset)
        {
            // Searching for offset + 1 finds the first start strictly greater than offset, whether
            // or not offset itself is a section start.
            int i = _sections.BinarySearch(offset + 1);
            if (i < 0)
            {
                i = ~i;
            }
            return i < _sections.Count ? _sections[i] : Length;
        }

        public void ReadExactly(byte[] buffer, long offset, string what)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                // RandomAccess.Read may return fewer bytes than asked, so reads continue from the
                // new position. Zero means end of file.
                int read = RandomAccess.Read(_handle, buffer.AsSpan(done), offset + done);
                if (read <= 0)
                {
                    throw new InvalidDataException($"Segment '{System.IO.Path.GetFileName(Path)}' ends early (truncated) while reading {what}.");
                }
                done += read;
            }
        }

        public void Dispose() => _handle.Dispose();
    }
    #endregion
}
