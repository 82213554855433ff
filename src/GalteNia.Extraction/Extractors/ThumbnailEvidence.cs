/*
 * Collects thumbnail artifacts from three sources into three lists, then classifies them against
 * the media library. The three sources are thumbnail files whose path names a media-library item,
 * other loose thumbnail files matched only by file name, and JPEG slots unpacked from a thumbnail
 * data file. Hold and DecodeThumbData fill the lists, and ResolveAsync must run after them.
 * ResolveAsync asks the device for its photo and video ids once, yields each thumbnail with a
 * verdict, and adds one summary warning to the shared context.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.Engine.Carving;
using GalteNia.Extraction.AppParsers;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Thumbnails from the device's media caches, held until the device's media library can be
/// asked which photos and videos it still lists. Each thumbnail is noted as belonging to an item
/// that is still there, marked as a thumbnail of a deleted item when the library no longer lists
/// its original, or left unchecked when the library could not be compared.
/// </summary>
internal sealed class ThumbnailEvidence(ExtractionContext ctx)
{
    /// <summary>
    /// Metadata key used by the slot items, Note and Deleted, so a thumbnail's target is recorded
    /// under the same key whether it was checked, found or judged deleted.
    /// </summary>
    public const string ThumbnailOfKey = "Thumbnail of";

    /// <summary>
    /// Items whose path the media-store parser recognised, with the kind and id it read from that
    /// path.
    /// </summary>
    private readonly List<(RecoveredArtifact Item, ThumbnailOf Of, long Id)> _modern = [];
    /// <summary>
    /// Every other held item, keyed only by its bare file name and matched later against the
    /// device's thumbnail listings.
    /// </summary>
    private readonly List<(RecoveredArtifact Item, string Key)> _legacy = [];
    /// <summary>
    /// Thumbnails carved from a data file; Of is null when the data file's path names no
    /// collection, and such slots always end up not checked.
    /// </summary>
    private readonly List<(RecoveredArtifact Item, ThumbnailOf? Of, long Id)> _slots = [];

    /// <summary>
    /// Uses the same two path tests that Hold and ResolveAsync rely on.
    /// </summary>
    public static bool IsThumbnailFile(string path)
        => ThumbnailCache.MediaStoreThumbnail(path) is not null || ThumbnailCache.IsLegacyThumbnail(path);

    /// <summary>
    /// Any path the media-store parser rejects lands in the legacy list, whether or not the legacy
    /// test would accept it.
    /// </summary>
    public void Hold(RecoveredArtifact item)
    {
        if (ThumbnailCache.MediaStoreThumbnail(item.OriginalPath) is { } modern)
        {
            _modern.Add((item, modern.Item1, modern.Item2));
            return;
        }

        _legacy.Add((item, Path.GetFileName(item.OriginalPath)));
    }

    /// <summary>
    /// Unpacks the thumbnails stored in a media library thumbnail data file and holds each one
    /// for checking. Returns false when the file is too large, cannot be read or is not recognised.
    /// </summary>
    public bool DecodeThumbData(string local, FileSystemNode file, string app)
    {
        var info = new FileInfo(local);
        // The limit is 536,870,912 bytes and is checked before ReadAllBytes, so an oversized file
        // is never loaded into memory.
        if (info.Length > 512L * 1024 * 1024)
        {
            ctx.Warnings.Add(
                "Thumbnail file '" + file.FullPath + "' is larger than 512 MB and was searched only by Raw Scan.");
            return false;
        }

        byte[] body;
        try
        {
            // Only IOException is turned into a false result; other exceptions from the read
            // propagate to the caller.
            body = File.ReadAllBytes(local);
        }
        catch (IOException)
        {
            return false;
        }

        var parsed = ThumbnailCache.ParseThumbData(body, file.Name);
        // A parse problem is reported even when slots were still recovered; only a missing slot
        // size means the format was not recognised at all.
        if (parsed.Problem is not null)
        {
            ctx.Warnings.Add($"Thumbnail file '{file.FullPath}': {parsed.Problem}.");
        }

        if (parsed.SlotSize is null)
        {
            return false;
        }

        // A null collection gives the title word "item" and leaves the slot's Of null, so
        // ResolveAsync cannot check it.
        var collection = ThumbnailCache.ThumbDataCollection(file.FullPath);
        // One scratch path is reused for every slot, overwritten on each pass and deleted once in
        // the finally block.
        string work = Path.Combine(ctx.WorkingDirectory, "read", Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var slot in parsed.Slots)
            {
                // For a slot at offset 0x1000 with length 8000, bytes 4096 to 12095 of the file
                // are written out and validated as JPEG.
                var jpeg = body.AsSpan((int)slot.ImageOffset, slot.ImageLength);
                File.WriteAllBytes(work, jpeg.ToArray());
                var integrity = IntegrityValidator.Validate(work, "jpeg");

                string kind = collection is null ? "item" : Word(collection.Value);
                // The locator points at the slot's offset and length inside the data file, not at
                // the scratch file, so the scratch copy can be deleted. The hash covers only the
                // slot's bytes and is computed only when the request asks for hashes.
                _slots.Add((new RecoveredArtifact
                {
                    Type = ArtifactType.Photo,
                    Source = ArtifactSource.LiveFilesystem,
                    Method = RecoveryMethod.CarvedContent,
                    Title = $"Thumbnail of {kind} {slot.Id}",
                    SourceApp = app ?? "Media library",
                    OriginalPath = file.FullPath,
                    SizeBytes = slot.ImageLength,
                    Sha256 = ctx.Request.HashArtifacts ? Convert.ToHexString(SHA256.HashData(jpeg)) : null,
                    Integrity = integrity,
                    Locator = new ContentLocator
                    {
                        Kind = ContentLocatorKind.DeviceContainedFile,
                        Path = file.FullPath,
                        DeviceId = ctx.Request.DeviceId,
                        Offset = slot.ImageOffset,
                        Length = slot.ImageLength,
                        CarveType = "jpeg",
                        FileName = $"thumbnail-{kind}-{slot.Id}.jpg",
                    },
                    Metadata = new Dictionary<string, string>
                    {
                        [ThumbnailOfKey] = $"{kind} {slot.Id} in the device's media library",
                        ["Found inside"] = file.FullPath,
                        ["Offset"] = "0x" + slot.ImageOffset.ToString("X", CultureInfo.InvariantCulture),
                        ["Cache format"] = $"Android media library thumbnails ({parsed.SlotSize:N0}-byte slots)",
                        ["Listed on device"] = ctx.Request.DeviceId,
                    },
                }, collection, slot.Id));
            }
        }
        finally
        {
            try
            {
                // An IOException on delete is swallowed so that it cannot replace the method's
                // result or an exception already in flight.
                File.Delete(work);
            }
            catch (IOException)
            {
            }
        }

        // Returns true once the format is recognised, even when no slots were found.
        return true;
    }

    // Compares each held thumbnail with the photo and video ids the device still lists, queried
    // once and only when anything was held; thumbnails whose original is gone are marked as
    // thumbnails of deleted items.
    public async IAsyncEnumerable<RecoveredArtifact> ResolveAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // With nothing held, no device queries run and no summary warning is added.
        if (_modern.Count + _legacy.Count + _slots.Count == 0)
        {
            yield break;
        }

        // When the session is not a record source, both id sets come back null and every item is
        // reported as not checked.
        var osSource = ctx.Session as ISystemRecordSource;

        // The answers arrive before the items, so nothing has to be held back while they do.
        var photos = await IdsAsync(osSource, SystemQuery.MediaPhotoIds, ct).ConfigureAwait(false);
        var videos = await IdsAsync(osSource, SystemQuery.MediaVideoIds, ct).ConfigureAwait(false);
        Dictionary<string, (ThumbnailOf Of, long? Id)>? rows = null;
        // Legacy rows are fetched only for Android below 10 and only when both id sets arrived.
        // For example, OsVersion "9.0.1" gives 9 and is queried, while "10" is not.
        if (_legacy.Count > 0 && AndroidMajor(ctx.Session.Device) is { } androidMajor && androidMajor < 10 &&
            photos is not null && videos is not null)
        {
            rows = await LegacyRowsAsync(osSource, ct).ConfigureAwait(false);
        }

        int deleted = 0, stillThere = 0, notChecked = 0;
        foreach (var (item, of, id) in _modern)
        {
            var wanted = Ids(of);
            // Null here means the id query for that kind failed, so the item is yielded with its
            // target but no verdict.
            if (wanted is null)
            {
                notChecked++;
                yield return Note(item, $"{Word(of)} {id} in the device's media library");
            }
            else if (wanted.Contains(id))
            {
                stillThere++;
                yield return Note(item, $"{Word(of)} {id} in the device's media library (still there)");
            }
            else
            {
                deleted++;
                yield return Deleted(item, of, id, $"Probably: the phone's media library no longer lists {Word(of)} {id} (deleted, or removed from the library)");
            }
        }

        foreach (var (item, file) in _legacy)
        {
            var held = item;
            // The creation time is added to every legacy item where it is known, whether or not
            // the item is later checked.
            var madeAt = ThumbnailCache.LegacyMadeAt(item.OriginalPath);
            if (madeAt is not null)
            {
                held = item with
                {
                    Metadata = new Dictionary<string, string>(item.Metadata)
                    {
                        ["Thumbnail made"] = madeAt.Value.ToString("u", CultureInfo.InvariantCulture),
                    },
                };
            }

            if (rows is null)
            {
                notChecked++;
                yield return held;
                continue;
            }

            // The null-forgiving operator on Ids relies on rows only being built when both id sets
            // are non-null.
            if (rows.TryGetValue(file, out var row) && row.Id is { } rowId)
            {
                if (Ids(row.Of)!.Contains(rowId))
                {
                    stillThere++;
                    yield return Note(held, $"{Word(row.Of)} {rowId} in the device's media library (still there)");
                }
                else
                {
                    deleted++;
                    yield return Deleted(held, row.Of, rowId,
                        $"Probably: the phone's media library no longer lists {Word(row.Of)} {rowId}, which this thumbnail was made for");
                }
            }
            else
            {
                // A file name absent from the listings, or one listed without an id, counts as
                // deleted with an unknown target; the default kind passed here is unused because
                // the id is null.
                deleted++;
                yield return Deleted(held, default, null,
                    "Probably: the phone's media library no longer lists this thumbnail, so the photo or video it was made for was removed");
            }
        }

        foreach (var (item, residentOf, slotId) in _slots)
        {
            // Slots without a collection skip the lookup and fall into the not-checked branch.
            var wanted = residentOf is null ? null : Ids(residentOf.Value);
            if (wanted is null)
            {
                notChecked++;
                yield return item with
                {
                    Metadata = new Dictionary<string, string>(item.Metadata)
                    {
                        ["Original on this device"] = "Not checked: the phone's media library could not be compared",
                    },
                };
            }
            else if (wanted.Contains(slotId))
            {
                // Still-present slots are counted but not yielded, unlike modern and legacy items
                // in the same state.
                stillThere++;
            }
            else
            {
                deleted++;
                yield return item with
                {
                    Title = $"Thumbnail of deleted {Word(residentOf!.Value)} {slotId}",
                    Metadata = new Dictionary<string, string>(item.Metadata)
                    {
                        ["Original deleted"] = $"Probably: the phone's media library no longer lists {Word(residentOf!.Value)} {slotId} (deleted, or removed from the library)",
                    },
                };
            }
        }

        // This warning is added whenever anything was held, even if no thumbnail turned out to be
        // deleted.
        ctx.Warnings.Add(
            $"Media library thumbnails: {deleted:N0} thumbnail(s) of photos or videos the phone no longer lists" +
            (stillThere > 0 ? $"; {stillThere:N0} of items still on the phone" : "") +
            (notChecked > 0 ? $"; {notChecked:N0} could not be compared with the phone's media library" : "") + ".");

        // Captures the two id sets fetched above; any kind other than Video maps to the photo set.
        HashSet<long>? Ids(ThumbnailOf of)
            => of == ThumbnailOf.Video ? videos : photos;
    }

    /// <summary>
    /// Copies the metadata instead of changing the original item's dictionary.
    /// </summary>
    private static RecoveredArtifact Note(RecoveredArtifact item, string of) => item with
    {
        Metadata = new Dictionary<string, string>(item.Metadata) { [ThumbnailOfKey] = of },
    };

    /// <summary>
    /// With no id, the export name falls back to the original file name and the title names a
    /// deleted photo or video. With an id, the name and title carry the kind and id.
    /// </summary>
    private static RecoveredArtifact Deleted(RecoveredArtifact item, ThumbnailOf of, long? id, string why) => item with
    {
        Method = RecoveryMethod.CarvedContent,
        Title = "Thumbnail of " + (id is null ? "deleted photo or video" : $"deleted {Word(of)} {id}"),
        Locator = item.Locator with
        {
            FileName = id is null
                ? $"thumbnail-{Path.GetFileName(item.OriginalPath)}"
                : $"thumbnail-{Word(of)}-{id}.jpg",
        },
        Metadata = new Dictionary<string, string>(item.Metadata)
        {
            [ThumbnailOfKey] = id is null
                ? "a photo or video the media library no longer lists"
                : $"{Word(of)} {id} in the device's media library",
            ["Original deleted"] = why,
        },
    };

    private static string Word(ThumbnailOf of) => of == ThumbnailOf.Video ? "video" : "photo";

    private static async Task<HashSet<long>?> IdsAsync(ISystemRecordSource? os, SystemQuery q, CancellationToken ct)
    {
        if (os is null)
        {
            return null;
        }

        var res = await os.QueryAsync(q, ct).ConfigureAwait(false);
        // A failed query yields null, which ResolveAsync treats as "could not be compared".
        return res.IsSuccess ? ThumbnailCache.ParseIds(res.Value) : null;
    }

    // Legacy thumbnails are keyed by file name; the device's photo and video thumbnail listings
    // say which item each file was made for. Null when the device did not answer (thumbnails
    // stay unverified).
    private static async Task<Dictionary<string, (ThumbnailOf, long?)>?> LegacyRowsAsync(ISystemRecordSource? os, CancellationToken ct)
    {
        if (os is null)
        {
            return null;
        }

        // File names compare case-insensitively. The video listing is read after the photo
        // listing, so a name present in both keeps the video entry.
        var rows = new Dictionary<string, (ThumbnailOf, long?)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (query, kind) in new[] { (SystemQuery.MediaPhotoThumbnails, ThumbnailOf.Photo), (SystemQuery.MediaVideoThumbnails, ThumbnailOf.Video) })
        {
            var listing = await os.QueryAsync(query, ct).ConfigureAwait(false);
            if (!listing.IsSuccess || ThumbnailCache.ParseThumbnailRows(listing.Value) is not { } parsed)
            {
                // A single failed or unparsed listing discards both, leaving every legacy item
                // unchecked.
                return null;
            }

            foreach (var (fileName, rowId) in parsed)
            {
                rows[fileName] = (kind, rowId);
            }
        }

        return rows;
    }

    private static int? AndroidMajor(MobileDevice device)
    {
        string? os = device.OsVersion;
        // Takes the part before the first dot, with NumberStyles.None rejecting signs and
        // whitespace. "9.0" gives 9, "Q" gives null, and non-Android devices give null.
        return device.Platform == MobilePlatform.Android &&
               os is not null && int.TryParse(os.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            ? major
            : null;
    }
}
