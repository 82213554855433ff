namespace GalteNia.Core.Forensic;

/// <summary>
/// None is the zero value, so an unset scheme reads as unencrypted, not Unknown.
/// </summary>
public enum EncryptionScheme
{
    None,
    FileBasedEncryption,
    FullDiskEncryption,
    MetadataEncryption,
    Encrypted,
    NotApplicable,
    Unknown,
}
