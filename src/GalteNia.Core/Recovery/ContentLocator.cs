using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteNia.Core.Recovery;

/// <summary>
/// Where to find an artifact's bytes. Every recovery source records one of these so the
/// differ can pull previews lazily — even for a scan reloaded from history (UI no longer
/// needs an in-memory tree). Bytes are never cached in the artifact itself.
/// </summary>
public sealed record ContentLocator
{
    public required ContentLocatorKind Kind { get; init; }

    /// <summary>CopyFile → source file path; RawOffset → device volume id; Carved → carved file path.</summary>
    public required string Path { get; init; }

    /// <summary>For <see cref="ContentLocatorKind.RawOffset"/>: the device id to reopen.</summary>
    public string? DeviceId { get; init; }

    public long Offset { get; init; }
    public long Length { get; init; } = -1;

    /// <summary>Scattered byte ranges for a fragmented deleted file. Multi-MB backups are rarely
    /// contiguous; reading one contiguous span silently corrupts the backup. Empty/null falls back
    /// to the legacy single <see cref="Offset"/>+<see cref="Length"/> range.</summary>
    public IReadOnlyList<ByteRange>? Extents { get; init; }

    /// <summary>For <see cref="ContentLocatorKind.Carved"/>: the destination file name (e.g.
    /// "manifest.db"). The bytes are already written; this is informational for the Details panel.</summary>
    public string? FileName { get; init; }

    /// <summary>For <see cref="ContentLocatorKind.Carved"/>: the carve signature type (sqlite/image/…)
    /// so the Details panel can show an appropriate "Built from carved bytes" notice even before the
    /// bytes are loaded.</summary>
    public string? CarveType { get; init; }

    /// <summary>For <see cref="ContentLocatorKind.ZipEntry"/>: the entry path inside the parent
    /// <see cref="Path"/> ZIP (e.g. "data/app/.../base.apk"). Bytes are streamed back lazily.</summary>
    public string? EntryPath { get; init; }

    /// <summary>For <see cref="ContentLocatorKind.ZipEntry"/>: the parent ZIP's fileID
    /// (SHA-1 of "<domain>-<path>"). Used to look the entry back up in a live extraction index.
    /// (Also kept because a worker process can't reference GalteNia.App.Extraction's
    /// ManifestEntry type — entries are reconstituted on the UI side from these primitives.)</summary>
    public string? EntryFileId { get; init; }
    public bool EntryEncrypted { get; init; }
    [JsonIgnore] public byte[]? EntryKey { get; init; }   // per-file AES key, in-process only — never serialized
}
