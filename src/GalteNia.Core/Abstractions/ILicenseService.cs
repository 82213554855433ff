/*
 * Validates license text into LicenseInfo, exposes a nullable current license, checks features by
 * key and builds activation requests.
 */
using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

public interface ILicenseService
{
    Result<LicenseInfo> Validate(string licenseText);
    LicenseInfo? Current { get; }

    bool IsFeatureEnabled(string featureKey);

    string MachineCode { get; }
    Result<string> CreateActivationRequest(string licenseKey, string appVersion);
}
