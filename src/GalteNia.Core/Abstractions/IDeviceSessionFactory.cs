/*
 * Creates an IDeviceSession for a given MobileDevice and returns it inside a Result.
 */
using GalteNia.Core.Common;
using GalteNia.Core.Devices;

namespace GalteNia.Core.Abstractions;

public interface IDeviceSessionFactory
{
    Task<Result<IDeviceSession>> CreateAsync(MobileDevice device, CancellationToken ct = default);
}
