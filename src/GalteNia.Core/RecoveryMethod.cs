/*
 * Unknown is the zero value, so an unset method reads as Unknown rather than DirectCopy.
 */
namespace GalteNia.Core;

public enum RecoveryMethod
{
    Unknown,
    DirectCopy,
    BackupExtraction,
    SqliteActiveQuery,
    SqliteFreelistCarve,
    SqliteWalCarve,
    SqliteUnallocatedCarve,
    FileSignatureCarve,
    FileIndex,
    CacheRecord,
    FileSystemRecord,
    SqliteJournalCarve,
}
