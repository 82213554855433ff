using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>Validates license keys and reports enabled features.</summary>
public interface ILicenseService
{
    /// <summary>
    /// Checks the license text and returns the parsed details or a failure.
    /// </summary>
    Result<LicenseInfo> Validate(string licenseText);
    /// <summary>
    /// The license currently in effect.
    /// </summary>
    LicenseInfo Current { get; }
    /// <summary>
    /// Feature keys are plain strings.
    /// </summary>
    bool IsFeatureEnabled(string featureKey);
    /// <summary>Machine identifier shown during activation.</summary>
    string MachineCode { get; }
    /// <summary>Builds an activation request for a license key.</summary>
    Result<string> CreateActivationRequest(string licenseKey, string appVersion);
}
