using GalteNia.Core.Common;

namespace GalteNia.Devices.Agent;

/// <summary>What an absent or dead agent told us, classified from the device's own install/launch error text. Each value names a distinct owner remediation; keeping them apart is the whole point — "agent failed" alone is not actionable.</summary>
public enum AgentBlock
{
    /// <summary>
    /// No block was classified; every other value maps to its own owner remediation.
    /// </summary>
    None,
    /// <summary>The owner has not allowed installs from this computer (Install via USB is off). The single most common and most fixable block.</summary>
    InstallViaUsbOff,
    /// <summary>An OEM auto-blocker shadows the owner's allow-list (Xiaomi USB-install security, split-screen, etc.); needs a physical tap no ADB action reaches.</summary>
    AutoBlocker,
    /// <summary>Play Protect / package verification intercepted the install.</summary>
    VerifierPrompt,
    /// <summary>Waiting on the owner's confirmation tap on the phone.</summary>
    OwnerConfirm,
    NoSpace,
    AndroidTooOld,
    UnsupportedCpu,
    /// <summary>Device policy (work profile / restricted user) or parental controls refused the install.</summary>
    PolicyRestricted,
    /// <summary>adb lost the device or the shell returned nothing — nothing was reached.</summary>
    Offline,
    BadPackage,
    /// <summary>
    /// Error text that matched none of the other classes.
    /// </summary>
    Unknown,
}

/// <summary>
/// Blocked and Failed are separate end states, so a classified block is not reported as a plain
/// failure.
/// </summary>
public enum AgentPrepPhase { Checking, Installing, Opening, WaitingForOwner, Ready, Blocked, Failed }

/// <summary>The agent's device-side handle: install it, open it, ask what version it is, remove it. Creation/mount/unmount are unconditional shell and stay on <see cref="Adb.AdbClient"/>; these are the pieces gated behind the owner's own enabled APK.</summary>
public interface IAgentDevice
{
    /// <summary>
    /// Install, open and remove report failure through Result. Only the version query signals
    /// absence with null.
    /// </summary>
    Task<Result> InstallAsync(string deviceId, string apkPath, CancellationToken ct);
    Task<Result> OpenAsync(string deviceId, CancellationToken ct);
    /// <summary>null when the agent is absent or the reply is not understood.</summary>
    Task<int?> GetVersionCodeAsync(string deviceId, CancellationToken ct);
    Task<Result> RemoveAsync(string deviceId, CancellationToken ct);
}
