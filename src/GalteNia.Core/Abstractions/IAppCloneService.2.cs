using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Installs the source device's user apps (not system apps) on a destination device,
/// so that data tied to those apps can be recovered there.
/// </summary>
public interface IAppCloneService
{
    /// <summary>
    /// packageFilter null means every user app; the source device is only read.
    /// </summary>
    Task<Result<AppCloneResult>> CloneAppsAsync(
        string sourceDeviceId,
        string destinationDeviceId,
        IReadOnlyList<string>? packageFilter = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default);
}
