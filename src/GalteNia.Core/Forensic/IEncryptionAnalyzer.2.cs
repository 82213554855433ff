using GalteNia.Core.Common;

namespace GalteNia.Core.Forensic;

/// <summary>
/// Classifies the encryption posture of an evidence image. Absence of findable crypto
/// config is reported as <see cref="EncryptionScheme.Unknown"/>, never <see cref="EncryptionScheme.Plain"/>.
/// </summary>
public interface IEncryptionAnalyzer
{
    /// <summary>
    /// keyMaterialPath may be null when no key material is available.
    /// </summary>
    Result<EncryptionReport> Analyze(string imagePath, string? keyMaterialPath,
        CancellationToken ct = default);
}
