using System;
using System.Collections.Generic;

namespace GalteNia.Core.Devices;

/// <summary>
/// One row of the embedded device catalog (<c>Resources/device-catalog.json</c>),
/// keyed by hardware model identity rather than serial — see
/// <c>docs/DEVICE_DATABASE_ARCHITECTURE.md</c>. This is deliberately the
/// phone-shaped subset of the fuller schema that document describes: IPSW
/// firmware coordinates and region rollups are iOS-only and left out here
/// (Android and MTK-recovered files only).
/// </summary>
public sealed class DeviceCatalogEntry
{
    /// <summary>
    /// The only required field; it is the catalog key and is always present after deserialization
    /// or construction.
    /// </summary>
    public required string ModelCode { get; init; }
    public string? MarketingName { get; init; }
    public string? Manufacturer { get; init; }
    public MobilePlatform Platform { get; init; }
    public string? Chipset { get; init; }
    /// <summary>
    /// Kept as text, not a number, so it must be parsed as hex before it can be compared with the
    /// ushort IDs the mode classifier uses.
    /// </summary>
    public string? UsbVendorId { get; init; }
    /// <summary>
    /// Null when the catalog row lists no product IDs; treat that as unknown rather than as an
    /// empty match set.
    /// </summary>
    public string[]? UsbProductIds { get; init; }
    public string? MinOsVersion { get; init; }
    public string? MaxKnownOsVersion { get; init; }
    public string[]? RecoveryNotes { get; init; }
    /// <summary>
    /// Defaults to true when the catalog omits the field, so recovery expectations stay
    /// conservative.
    /// </summary>
    public bool EncryptedByDefault { get; init; } = true;
}

/// <summary>
/// One file or directory the recovery flow knows about. Kept as a small
/// POCO so the tree can be driven by <c>ItemsSource</c> bindings without a
/// full view-model per node — see <c>docs/ARCHITECTURE.md</c>.
/// </summary>
public sealed class FileSystemNode
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public bool IsDirectory { get; init; }
    public long SizeBytes { get; init; }
    public DateTimeOffset? ModifiedUtc { get; init; }
    public string? Permissions { get; init; }
    public string? ContentExtension { get; init; }
    /// <summary>
    /// Tracks lazy loading separately from Children, because an empty Children list can mean either
    /// an empty directory or one not yet read.
    /// </summary>
    public bool ChildrenLoaded { get; set; }
    /// <summary>
    /// Get-only: the list instance never changes, so bindings keep the same collection and children
    /// are added in place.
    /// </summary>
    public List<FileSystemNode> Children { get; } = new();
    /// <summary>
    /// Defaults to true; only nodes explicitly marked otherwise are shown as unreadable.
    /// </summary>
    public bool IsReadable { get; init; } = true;
}
