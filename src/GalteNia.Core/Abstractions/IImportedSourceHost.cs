/*
 * Adds a local path as a MobileDevice source; removes one by id.
 */
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Core.Abstractions;

public interface IImportedSourceHost
{
    Result<MobileDevice> AddImportedSource(string path);
    bool RemoveImportedSource(string deviceId);
}
