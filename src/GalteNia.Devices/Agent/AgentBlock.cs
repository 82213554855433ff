namespace GalteNia.Devices.Agent;

/// <summary>What stops the on-phone helper app from being installed or opened.</summary>
public enum AgentBlock
{
    /// <summary>
    /// None means nothing blocks the install or open; the other members name the first blocker
    /// found.
    /// </summary>
    None,
    InstallViaUsbOff,
    AutoBlocker,
    VerifierPrompt,
    OwnerConfirm,
    NoSpace,
    AndroidTooOld,
    UnsupportedCpu,
    PolicyRestricted,
    Offline,
    BadPackage,
    /// <summary>
    /// Unknown covers a blocker that matches none of the named cases.
    /// </summary>
    Unknown
}
