using GalteNia.Core;

namespace GalteNia.Extraction;

/// <summary>One application's data store.
/// Every supported application stores its data differently, so the app to
/// target is a first-class, cataloged choice rather than a hard-coded lookup.</summary>
/// <param name="AppName">Display name (e.g. "WhatsApp", "Signal", "Telegram").</param>
/// <param name="Package">Android package / iOS bundle id used to label extracted data.</param>
/// <param name="PrimaryType">The artifact type for this app's selected store.</param>
/// <param name="AndroidDbPath">Android database path, relative, or null when the app has none.</param>
/// <param name="IosBackupRelativePath">iPhone backup relative path, or null when the app has none.</param>
/// <param name="MessageTables">Table names to match, in priority order.</param>
/// <param name="Android">Body/time columns for Android, or null to auto-detect.</param>
/// <param name="Ios">Body/time columns for iOS, or null to auto-detect.</param>
public sealed record AppDataStore(
    string AppName,
    string Package,
    ArtifactType PrimaryType,
    string? AndroidDbPath,
    string? IosBackupRelativePath,
    string[] MessageTables,
    ColumnMap? Android = null,
    ColumnMap? Ios = null);

/// <summary>The body and timestamp columns a message source uses on one
/// platform. A null value asks carving/extraction to auto-detect that column.</summary>
public sealed record ColumnMap(
    string[] Body,
    string? Time = null,
    TimeEpoch Epoch = TimeEpoch.UnixMilliseconds);
