using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Core.Abstractions;

/// <summary>Extension point for non-USB imported evidence sources.</summary>
public interface IImportedSourceHost
{
    /// <summary>
    /// Registers the evidence at path and returns it as a MobileDevice, so imported sources can be
    /// treated like connected devices.
    /// </summary>
    Result<MobileDevice> AddImportedSource(string path);
    /// <summary>
    /// Returns false when no imported source has the given deviceId.
    /// </summary>
    bool RemoveImportedSource(string deviceId);
}
