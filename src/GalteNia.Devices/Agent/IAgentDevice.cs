using GalteNia.Core.Common;

namespace GalteNia.Devices.Agent;

/// <summary>Device operations needed to install, open and remove the on-phone helper app.</summary>
public interface IAgentDevice
{
    /// <summary>The installed helper's version code, or <c>null</c> when it is not installed.</summary>
    Task<int?> GetVersionCodeAsync(string deviceId, CancellationToken ct);

    /// <summary>
    /// apkPath is a path on the computer, and deviceId is the same id passed to the other members.
    /// </summary>
    Task<Result> InstallAsync(string deviceId, string apkPath, CancellationToken ct);

    /// <summary>
    /// Opening expects the helper to be installed already, but this contract does not enforce that.
    /// </summary>
    Task<Result> OpenAsync(string deviceId, CancellationToken ct);

    /// <summary>
    /// The outcome is reported through Result rather than by throwing.
    /// </summary>
    Task<Result> RemoveAsync(string deviceId, CancellationToken ct);
}
