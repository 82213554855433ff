/*
 * ReadableInPlace is the zero value, so an unset status reads as readable.
 */
namespace GalteNia.Core.Forensic;

public enum DecryptStatus
{
    ReadableInPlace,
    LockedByEncryption,
    EncryptedNeedsDecryptedImage,
    NoUserData,
    Unknown,
}
