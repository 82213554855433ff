using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Reads one phone backup format: enumerates its entries and extracts their content.
/// </summary>
public interface IBackupParser
{
    string FormatName { get; }

    bool CanParse(string backupPath);

    Task<Result<IReadOnlyList<BackupEntry>>> EnumerateAsync(
        string backupPath,
        string? password = null,
        CancellationToken ct = default);

    /// <summary>
    /// Copies one entry's content to <paramref name="localPath"/>, decrypting per-file when
    /// <see cref="BackupEntry.IsEncrypted"/>. Does NOT hash — the caller owns the staged file.
    /// </summary>
    Task<Result> ExtractEntryAsync(
        string backupPath,
        BackupEntry entry,
        string localPath,
        string? password = null,
        CancellationToken ct = default);

    /// <summary>
    /// Extracts many entries at once — implementers may amortize their per-archive setup.
    /// Per-entry results stay independent; one failure never aborts the rest.
    /// </summary>
    public async Task<IReadOnlyList<Result>> ExtractManyAsync(
        string backupPath,
        IReadOnlyList<(BackupEntry Entry, string LocalPath)> items,
        string? password = null,
        CancellationToken ct = default)
    {
        // Pre-sized because exactly one result is added per item.
        var results = new List<Result>(items.Count);
        foreach (var (entry, localPath) in items)
        {
            // Cancellation is checked before each entry, so entries already done keep their staged
            // files when it throws.
            ct.ThrowIfCancellationRequested();
            results.Add(await ExtractEntryAsync(backupPath, entry, localPath, password, ct)
                .ConfigureAwait(false));
        }
        return results;
    }
}

public sealed class BackupEntry
{
    /// <summary>Path inside the backup — e.g. "Library/SMS/sms.db".</summary>
    public required string LogicalPath { get; init; }

    /// <summary>Domain prefix ("AppDomain-com.app"); null when unknown.</summary>
    public string? Domain { get; init; }

    /// <summary>
    /// Size as the backup records it; content is not read to get it.
    /// </summary>
    public long SizeBytes { get; init; }

    /// <summary>Backup-internal id: 40-hex Manifest.db id for iOS 10+, domain-hash for iOS 9.</summary>
    public string? FileId { get; init; }

    /// <summary>True when the entry's content is encrypted and needs <see cref="DecryptionKey"/>.</summary>
    public bool IsEncrypted { get; init; }

    /// <summary>Per-file AES key when <see cref="IsEncrypted"/>.</summary>
    public byte[]? DecryptionKey { get; init; }
}
