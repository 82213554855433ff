namespace GalteNia.Devices.Agent;

/// <summary>Stage of getting the on-phone helper app ready.</summary>
public enum AgentPrepPhase
{
    Checking,
    Installing,
    Opening,
    WaitingForOwner,
    Ready,
    /// <summary>
    /// Blocked relates to an AgentBlock reason, while Failed is a plain error; both end
    /// preparation.
    /// </summary>
    Blocked,
    Failed
}
