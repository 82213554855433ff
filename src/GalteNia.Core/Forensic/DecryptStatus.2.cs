namespace GalteNia.Core.Forensic;

/// <summary>What the encryption posture means for reading the evidence.</summary>
public enum DecryptStatus
{
    /// <summary>No encryption barrier to reading.</summary>
    ReadableInPlace,
    /// <summary>Encrypted; needs the device unlocked.</summary>
    EncryptedNeedsUnlockedDevice,
    /// <summary>Encrypted; needs a decrypted image.</summary>
    EncryptedNeedsDecryptedImage,
    /// <summary>There's no user data to decrypt.</summary>
    NoUserData,
    /// <summary>
    /// The posture could not be worked out.
    /// </summary>
    Unknown,
}

/// <summary>
/// Unknown means no encryption configuration was found, which does not prove encryption is absent;
/// it differs from None.
/// </summary>
public enum EncryptionScheme
{
    None,
    FileBasedEncryption,
    FullDiskEncryption,
    MetadataEncryption,
    /// <summary>
    /// Encrypted covers cases where encryption is present but the scheme is not told apart.
    /// </summary>
    Encrypted,
    NotApplicable,
    /// <summary>No encryption configuration could be found; this does not prove encryption is absent.</summary>
    Unknown,
}
