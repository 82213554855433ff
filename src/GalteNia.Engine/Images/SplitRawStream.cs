using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace GalteNia.Engine.Images;

/// <summary>
/// A read-only stream over a raw image stored as several sequential part files
/// (<c>image.001</c>, <c>image.002</c>, … or <c>image.aa</c>, <c>image.ab</c>, …).
/// Parts are concatenated in part order, so the stream presents the whole image.
/// </summary>
public sealed partial class SplitRawStream : Stream
{
    /// <summary>
    /// Part handles, in part order; _starts and _lengths share the same index, so entry i of all
    /// three arrays describes one part.
    /// </summary>
    private readonly SafeFileHandle[] _parts;
    private readonly long[] _starts;
    private readonly long[] _lengths;
    private long _position;
    private bool _disposed;

    public SplitRawStream(IReadOnlyList<string> partPaths)
    {
        if (partPaths.Count == 0)
            throw new ArgumentException("A split image needs at least one part.", nameof(partPaths));

        PartFiles = [.. partPaths];
        _parts = new SafeFileHandle[partPaths.Count];
        _starts = new long[partPaths.Count];
        _lengths = new long[partPaths.Count];

        long total = 0;
        try
        {
            for (int i = 0; i < partPaths.Count; i++)
            {
                _parts[i] = File.OpenHandle(partPaths[i],
                    FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
                _lengths[i] = RandomAccess.GetLength(_parts[i]);
                // Empty parts are rejected so that every start is strictly greater than the one
                // before it. Read's binary search depends on the starts being distinct.
                if (_lengths[i] == 0)
                    throw new InvalidDataException($"Part '{Path.GetFileName(partPaths[i])}' of the split image is empty.");
                _starts[i] = total;
                total += _lengths[i];
            }
        }
        catch
        {
            // Release any handle already opened before the failure propagates.
            foreach (var h in _parts) h?.Dispose();
            throw;
        }
        // Length is fixed from the sizes measured at open and is not re-read later.
        Length = total;
    }

    public IReadOnlyList<string> PartFiles { get; }
    public override long Length { get; }
    public override bool CanRead => !_disposed;
    public override bool CanSeek => !_disposed;
    public override bool CanWrite => false;
    public override long Position
    {
        get => _position;
        // Positions past Length are accepted. Read then returns 0, as an end-of-stream read does.
        set => _position = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
    {
        SeekOrigin.Begin => offset,
        SeekOrigin.Current => _position + offset,
        SeekOrigin.End => Length + offset,
        _ => throw new ArgumentOutOfRangeException(nameof(origin))
    };

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        int total = 0;
        while (buffer.Length > 0 && _position < Length)
        {
            // The starts are sorted, so a miss returns the complement of the first larger start.
            // Example: with starts {0, 100, 250} and position 180, ~i is 2 and i becomes 1, which
            // gives local offset 80.
            int i = Array.BinarySearch(_starts, _position);
            if (i < 0) i = ~i - 1;                       // index of the segment holding _position

            long local = _position - _starts[i];
            // The request is clamped to what is left of the current part, so one RandomAccess.Read
            // never crosses into the next file. The cast cannot overflow because the result is at
            // most buffer.Length.
            int want = (int)Math.Min(buffer.Length, _lengths[i] - local);
            int got = RandomAccess.Read(_parts[i], buffer[..want], local);
            // A zero read below Length means the file shrank after its length was taken at open.
            if (got <= 0)
                throw new InvalidDataException(
                    $"Part '{Path.GetFileName(PartFiles[i])}' of the split image became shorter while it was being read.");

            buffer = buffer[got..];
            _position += got;
            total += got;
        }
        return total;
    }

    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException("Evidence images are read-only.");
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("Evidence images are read-only.");

    protected override void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
            foreach (var h in _parts) h.Dispose();
        _disposed = true;
        base.Dispose(disposing);
    }

    // ----- part discovery from any one part ----------------------------------

    /// <summary>A numeric part extension of two to four digits, such as <c>001</c>.</summary>
    [GeneratedRegex("^\\d{2,4}$")]
    private static partial Regex NumericExt();

    /// <summary>A two-letter part extension in one case, such as <c>aa</c> or <c>AB</c>.</summary>
    [GeneratedRegex("^([a-z]{2}|[A-Z]{2})$")]
    private static partial Regex AlphaExt();

    /// <summary>
    /// Finds every part of a split image from any one of them, ordered, or returns
    /// <c>null</c> when the chosen file is not part of a split image. Only unambiguous
    /// evidence-container conventions are recognised (<c>.001</c>, zero-padded three-digit
    /// <c>.000</c>, two-letter <c>.aa</c>/<c>.ab</c>); an ordinary archive such as
    /// <c>backup.tar.gz</c> is never mistaken for a split member.
    /// </summary>
    public static IReadOnlyList<string>? FindParts(string anyPart)
    {
        anyPart = Path.GetFullPath(anyPart);
        string ext = Path.GetExtension(anyPart).TrimStart('.');
        // Strips ".ext" from the full path. Example: "/x/image.002" gives stem "/x/image" and ext
        // "002".
        string stem = anyPart[..^(ext.Length + 1 > anyPart.Length ? 0 : ext.Length + 1)];
        string? dir = Path.GetDirectoryName(anyPart);
        string baseName = Path.GetFileName(stem);
        if (ext.Length == 0 || !Directory.Exists(dir)) return null;

        // Map every part of the family present in the folder to its ordinal position.
        var found = new SortedDictionary<int, string>();
        Func<string, int?> ordinal;
        Func<int, string> extFor;

        if (NumericExt().IsMatch(ext))
        {
            int width = ext.Length;
            // The width must equal the chosen part's width, so "image.01" is not mixed into a
            // ".001" family. Example: "010" maps to 10.
            ordinal = e => e.Length == width && e.All(char.IsAsciiDigit)
                ? int.Parse(e, System.Globalization.CultureInfo.InvariantCulture) : null;
            extFor = n => $"{stem}.{n.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(width, '0')}";
        }
        else if (AlphaExt().IsMatch(ext))
        {
            // The case of the chosen part fixes the family's case. Ordinals run "aa"=0, "ab"=1,
            // "ba"=26.
            char a = char.IsAsciiLetterLower(ext[0]) ? 'a' : 'A';
            ordinal = e =>
            {
                if (e.Length != 2 || e[0] < a || e[0] >= a + 26 || e[1] < a || e[1] >= a + 26) return null;
                return (e[0] - a) * 26 + (e[1] - a);
            };
            // This is the inverse of ordinal, used only to name a missing part. Example: 27 gives
            // ".bb".
            extFor = n => $"{stem}.{(char)(a + n / 26)}{(char)(a + n % 26)}";
        }
        else return null;

        foreach (string file in Directory.EnumerateFiles(dir!, baseName + ".*"))
        {
            string fileName = Path.GetFileName(file);
            // The wildcard result is re-checked against the name itself, so the slice past
            // baseName plus the dot stays valid.
            if (!fileName.StartsWith(baseName + ".", StringComparison.OrdinalIgnoreCase)) continue;
            string e = fileName[(baseName.Length + 1)..];
            if (e.Contains('.')) continue;                      // deeper than a plain part
            if (ordinal(e) is int n) found[n] = file;
        }

        // Numeric families may start at .000 or .001, while letter families must start at "aa".
        // Any later first member means the family's head is absent.
        int first = found.Count > 0 ? found.Keys.First() : -1;
        bool numeric = NumericExt().IsMatch(ext);
        if (first < 0 || first > (numeric ? 1 : 0))
        {
            // A numeric family whose first member is absent is a hard, explainable error:
            // silently proceeding would hash a wrong concatenation and declare it verified.
            if (numeric && ext.Length == 3 && ordinal(ext) is int n && n > 1)
                throw new InvalidDataException(
                    $"The first part of the split image ('{Path.GetFileName(extFor(1))}') is missing. Keep every part in the same folder.");
            return null;
        }
        // A lone matching file is treated as an ordinary single image.
        if (found.Count < 2) return null;

        // Every ordinal from the first present onwards must be present: a gap is an error,
        // never a number to skip over.
        var parts = new List<string>();
        int expected = first;
        foreach (var (n, path) in found)
        {
            // Example: present ordinals {1, 2, 4} fail at 4 and name ".003" as missing.
            if (n != expected)
                throw new InvalidDataException(
                    $"Part '{Path.GetFileName(extFor(expected))}' of the split image is missing. Keep every part in the same folder.");
            parts.Add(path);
            expected++;
        }
        return parts;
    }
}
