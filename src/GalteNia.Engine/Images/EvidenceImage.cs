using System.Globalization;
using System.Security.Cryptography;
using GalteNia.Core.Common;

namespace GalteNia.Engine.Images;

/// <summary>Reader for sector-level evidence images — raw/dd/img (incl. numbered .001/.002 parts) and EnCase EWF .E01. Presented as a plain read-only seekable stream of the media.</summary>

public static class EvidenceImage
{

    #region Identification

    /// <summary>EWF-2 (EnCase 7+) magic. Recognized so the user gets a clear message instead of a generic "not supported".</summary>

    private static ReadOnlySpan<byte> Ewf2Magic =>
        [0x45, 0x56, 0x46, 0x32, 0x0D, 0x0A, 0x81, 0x00]; // "EVF2\r\n\x81\0"

    /// <summary>EnCase logical-evidence (.L01) magic — directory of files, not a disk image.</summary>

    private static ReadOnlySpan<byte> Lef2Magic =>
        [0x4C, 0x45, 0x46, 0x32, 0x0D, 0x0A, 0x81, 0x00]; // "LEF2\r\n\x81\0"

    private static ReadOnlySpan<byte> LvfMagic =>
        [0x4C, 0x56, 0x46, 0x09, 0x0D, 0x0A, 0xFF, 0x00]; // legacy "LVF"

    /// <summary>Sniff the file's signature (ignoring its name or extension). Wins over extension matching, so a <c>.E01</c> that is not actually EWF is treated as raw.</summary>

    public static EvidenceImageFormat Identify(string path)
    {
        try
        {
            if (!File.Exists(path)) return EvidenceImageFormat.Unknown;

            var head = new byte[8];
            int read;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                read = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);

            // Zero bytes read means an empty file; such a file is never offered as raw even with a
            // raw extension.
            if (read == 0) return EvidenceImageFormat.Unknown; // empty file
            // Signatures are compared only when all 8 bytes were read; a shorter file falls
            // through to the name-based checks below.
            if (read == 8)
            {
                // The EWF signature is checked first so a real EWF file opens whatever its name or
                // extension.
                if (head.AsSpan().SequenceEqual(EwfStream.EvfMagic))
                    return EvidenceImageFormat.Ewf;
                // EWF-2 and LEF2 map to one result so both get the EnCase 7+ message rather than a
                // generic failure.
                if (head.AsSpan().SequenceEqual(Ewf2Magic) || head.AsSpan().SequenceEqual(Lef2Magic))
                    return EvidenceImageFormat.Ewf2Unsupported;
                if (head.AsSpan().SequenceEqual(LvfMagic))
                    return EvidenceImageFormat.LogicalEvidenceUnsupported;
            }

            var ext = Path.GetExtension(path);
            // An EnCase-style extension whose content failed the signature checks is reported as
            // unknown, not opened as raw.
            if (IsEwfName(ext)) return EvidenceImageFormat.Unknown; // matching name but not valid evidence
            try
            {
                // Split detection runs before the raw extension check, so a ".001" with sibling
                // parts opens as one joined stream.
                if (SplitRawStream.FindParts(path) is not null) return EvidenceImageFormat.SplitRaw;
            }
            catch (InvalidDataException)
            {
                // An invalid part set still counts as split, so Open and Describe rerun FindParts
                // and its message reaches the user.
                return EvidenceImageFormat.SplitRaw; // extension/name match; structural validation still shows here
            }
            return RawExtensions.Contains(ext) ? EvidenceImageFormat.Raw : EvidenceImageFormat.Unknown;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return EvidenceImageFormat.Unknown;
        }
    }


    #endregion

    #region Opening

    /// <summary>
    /// The comparer ignores case, so ".DD" and ".dd" both match.
    /// </summary>
    private static readonly HashSet<string> RawExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".dd", ".raw", ".img", ".ima", ".bin", ".dsk", ".iso", ".001", ".000", ".aa", // .iso backups used as evidence
    };

    /// <summary>EnCase naming convention: three-character extension starting with E, L or S followed by two digits (<c>.E01</c>–<c>.E99</c>), or <c>.Ex01</c> / <c>.Lx01</c>.</summary>

    private static bool IsEwfName(string ext)
    {
        // Four characters including the dot, e.g. ".E01" or ".s12"; the letter check ignores case.
        var fourCharMatch = ext.Length == 4 && ext[0] == '.';
        if (fourCharMatch)
        {
            var first = char.ToUpperInvariant(ext[1]);
            fourCharMatch = (first == 'E' || first == 'L' || first == 'S') && char.IsAsciiDigit(ext[2]) && char.IsAsciiDigit(ext[3]);
        }
        // A five-character ".Ex.." or ".Lx.." name matches on its prefix alone; the rest is not
        // checked.
        return fourCharMatch
            || (ext.Length == 5 && (ext.StartsWith(".Ex", StringComparison.OrdinalIgnoreCase) ||
                                    ext.StartsWith(".Lx", StringComparison.OrdinalIgnoreCase)));
    }


    /// <summary>Open a recognized image format as a plain read-only stream of the device's bytes. The caller disposes it.</summary>

    public static Result<Stream> Open(string path) => Open(path, Identify(path));

    // Open trusts Identify alone; FindParts is called again here, so a part set that changed
    // since identification can throw and is caught below.
    private static Result<Stream> Open(string path, EvidenceImageFormat format)
    {
        try
        {
            return format switch
            {
                EvidenceImageFormat.Ewf => Result.Ok<Stream>(new EwfStream(path)),
                EvidenceImageFormat.SplitRaw => Result.Ok<Stream>(new SplitRawStream(SplitRawStream.FindParts(path)!)),
                EvidenceImageFormat.Raw => Result.Ok<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                                            bufferSize: 64 * 1024, FileOptions.RandomAccess)),
                _ => Result.Fail<Stream>(Unsupported(path, format)),
            };
        }
        catch (Exception ex) when (IsImageError(ex))
        {
            return Result.Fail<Stream>(Plain(path, ex));
        }
    }


    /// <summary>Open a file's media: the device's bytes for a recognized image format, or the file's own bytes for a file of no image format (a card dump under another name, a backup that holds media). The caller disposes it.</summary>

    public static Result<Stream> OpenMedia(string path)
    {
        var format = Identify(path);
        return Open(path, format == EvidenceImageFormat.Unknown ? EvidenceImageFormat.Raw : format);
    }

    /// <summary>Parse an evidence image's container metadata and the examiner-entered header values from a supported format without reading the media payload. Malformed or unsupported containers return a deterministic user-facing failure.</summary>

    public static Result<EvidenceImageInfo> Describe(string path)
    {
        var format = Identify(path);
        try
        {
            // Only EWF carries sector geometry, stored hashes and examiner fields; split and raw
            // report just size and files.
            switch (format)
            {
                case EvidenceImageFormat.Ewf:
                    using (var ewf = new EwfStream(path))
                    {
                        IReadOnlyDictionary<string, string> values = ewf.HeaderValues;
                        // An empty header value becomes null, so blank examiner fields are never
                        // shown as empty text.
                        static string? Get(string key, ref IReadOnlyDictionary<string, string> h) => h.TryGetValue(key, out var v) && v.Length > 0 ? v : null;
                        return Result.Ok(new EvidenceImageInfo
                        {
                            Format = format,
                            MediaSize = ewf.Length,
                            SegmentFiles = ewf.SegmentFiles,
                            BytesPerSector = ewf.BytesPerSector,
                            SectorCount = ewf.SectorCount,
                            ChunkSize = ewf.ChunkSize,
                            StoredMd5 = ewf.StoredMd5,
                            StoredSha1 = ewf.StoredSha1,
                            CaseNumber = Get("c", ref values),
                            EvidenceNumber = Get("n", ref values),
                            Examiner = Get("e", ref values),
                            Description = Get("a", ref values),
                            Notes = Get("t", ref values),
                            AcquisitionDate = FormatDate(Get("m", ref values)),
                            AcquisitionSoftware = Get("av", ref values),
                            AcquisitionOs = Get("ov", ref values),
                            Model = Get("md", ref values),
                            SerialNumber = Get("sn", ref values),
                            HeaderValues = values,
                        });
                    }
                case EvidenceImageFormat.SplitRaw:
                {
                    using var raw = new SplitRawStream(SplitRawStream.FindParts(path)!);
                    return Result.Ok(new EvidenceImageInfo { Format = format, MediaSize = raw.Length, SegmentFiles = raw.PartFiles });
                }
                case EvidenceImageFormat.Raw:
                {
                    // The path is made absolute so SegmentFiles holds a full path, as it does for
                    // EWF and split images.
                    var full = Path.GetFullPath(path);
                    return Result.Ok(new EvidenceImageInfo
                    {
                        Format = format,
                        MediaSize = new FileInfo(full).Length,
                        SegmentFiles = [full],
                    });
                }
                default:
                    return Result.Fail<EvidenceImageInfo>(Unsupported(path, format));
            }
        }
        catch (Exception ex) when (IsImageError(ex))
        {
            return Result.Fail<EvidenceImageInfo>(Plain(path, ex));
        }
    }

    #endregion

    #region Hashing

    /// <summary>The image is hashed again here — never trusted because a .txt stored next to it says so.</summary>

    public static async Task<Result<string>> ComputeMd5Async(Stream image, IProgress<long>? progress, CancellationToken ct)
    {
        try
        {
            // Hashing starts from offset 0 even when the caller has already read from the stream.
            if (image.CanSeek) image.Position = 0;
            using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            // A 1 MiB buffer; progress is reported once per read with the total bytes hashed so
            // far.
            var buffer = new byte[1024 * 1024];
            long done = 0;
            int n;
            while ((n = await image.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                md5.AppendData(buffer, 0, n);
                done += n;
                progress?.Report(done);
            }
            // A short read that ended without an exception still fails, so a truncated image never
            // yields a hash.
            if (image.CanSeek && done != image.Length)
                return Result.Fail<string>($"The image could only be read up to {done:N0} of {image.Length:N0} bytes.");
            // Lower-case hex, e.g. 32 characters for MD5.
            return Result.Ok(Convert.ToHexStringLower(md5.GetHashAndReset()));
        }
        catch (Exception ex) when (IsImageError(ex))
        {
            // A corrupt/truncated chunk surfaces here; the partial hash is discarded — it must not be trusted as the
            // verified MD5, so the caller's comparison against the image's stored MD5 never gets a false "verified".
            return Result.Fail<string>(ex is InvalidDataException ? ex.Message : $"The image could not be read: {ex.Message}");
        }
    }

    #endregion

    #region Errors

    /// <summary>Errors we turn into friendly recovery results rather than crashes.</summary>

    private static bool IsImageError(Exception e) => e is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException;

    /// <summary>Friendly text for an exception.</summary>

    private static string Plain(string path, Exception e) => e switch
    {
        InvalidDataException => e.Message, // already explains a corrupt/unsupported container
        FileNotFoundException or DirectoryNotFoundException => $"The image file '{Path.GetFileName(path)}' was not found.",
        UnauthorizedAccessException => $"Windows did not allow reading '{Path.GetFileName(path)}'.",
        IOException => $"'{Path.GetFileName(path)}' could not be read: {e.Message}",
        _ => $"'{Path.GetFileName(path)}' could not be opened: {e.Message}",
    };

    /// <summary>
    /// The final branch covers an Unknown format for a path that no longer exists.
    /// </summary>
    private static string Unsupported(string path, EvidenceImageFormat format) => format switch
    {
        EvidenceImageFormat.Ewf2Unsupported =>
            $"'{Path.GetFileName(path)}' is an EnCase 7+ image (Ex01/Lx01, EWF version 2). This format is not supported yet; export it as .E01 or raw (dd) with the acquisition tool.",
        EvidenceImageFormat.LogicalEvidenceUnsupported =>
            $"'{Path.GetFileName(path)}' is EnCase logical evidence (.L01): a collection of files, not a copy of a disk. It cannot be opened as a disk image.",
        _ when File.Exists(path) =>
            $"'{Path.GetFileName(path)}' is not a recognised disk image (raw .dd/.img/.bin, split .001 parts, or EnCase .E01).",
        _ => $"The image file '{Path.GetFileName(path)}' was not found.",
    };

    /// <summary>Normalize an EWF date header (Unix seconds, or "YYYY MM DD hh mm ss") to a readable timestamp; unrecognized shapes pass through verbatim.</summary>

    private static string? FormatDate(string? raw)
    {
        if (raw is null) return null;
        // Only digits are accepted here, so signs and spaces go on to the field-by-field form.
        if (raw.All(char.IsAsciiDigit) && long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var unix)
            && unix > 0 && unix < 253402300800L) // representable by DateTimeOffset
            return DateTimeOffset.FromUnixTimeSeconds(unix).ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Six integer fields, e.g. "2021 3 4 5 6 7" becomes "2021-03-04 05:06:07 (time zone not
        // recorded)".
        if (parts.Length == 6 && parts.All(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
        {
            try
            {
                // Out-of-range fields such as month 13 make the constructor throw; the catch
                // returns the text as it stood.
                var dt = new DateTime(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture),
                                      int.Parse(parts[2], CultureInfo.InvariantCulture), int.Parse(parts[3], CultureInfo.InvariantCulture),
                                      int.Parse(parts[4], CultureInfo.InvariantCulture), int.Parse(parts[5], CultureInfo.InvariantCulture));
                return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " (time zone not recorded)";
            }
            catch (ArgumentOutOfRangeException) { }
        }
        // An unrecognized shape is returned unchanged so nothing the examiner entered is lost.
        return raw;
    }

    #endregion

}
