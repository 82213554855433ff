namespace GalteNia.Core.Forensic;

/// <summary>
/// Plain is the zero value, so an unset scheme reads as unencrypted, not Unknown.
/// </summary>
public enum EncryptionScheme
{
    Plain,
    FileBasedEncryption,
    DmCrypt,
    MetadataEncryption,
    Encrypted,
    NotApplicable,
    Unknown,
}
