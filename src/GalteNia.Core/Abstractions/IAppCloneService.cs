using System.Collections.Generic;
using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Carries installed apps from one phone to another.
/// </summary>
public interface IAppCloneService
{
    /// <summary>
    /// Installs, on <paramref name="destinationDeviceId"/>, apps that are installed on
    /// <paramref name="sourceDeviceId"/>. With a <paramref name="packageFilter"/> only the
    /// listed package ids are considered.
    /// </summary>
    Task<Result<AppCloneResult>> CloneAppsAsync(
        string sourceDeviceId,
        string destinationDeviceId,
        IReadOnlyList<string>? packageFilter = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default);
}
