/*
 * Analyzes an image path plus a key material path into an EncryptionReport.
 */
using GalteNia.Core.Common;

namespace GalteNia.Core.Forensic;

public interface IEncryptionAnalyzer
{
    Result<EncryptionReport> Analyze(string imagePath, string keyMaterialPath, CancellationToken ct = default);
}
