/*
 * One setup progress step; IsFinal is true for Ready or Failed, and for Blocked only when
 * AgentInstallFailure.IsFinal(Block) holds.
 */
namespace GalteNia.Devices.Agent;

/// <summary>One step of the setup progress UI.</summary>
public sealed record AgentPrepUpdate(
    AgentPrepPhase Phase,
    AgentBlock Block = AgentBlock.None,
    bool InstalledNow = false,
    string? Detail = null)
{
    public bool IsFinal => Phase is AgentPrepPhase.Ready or AgentPrepPhase.Failed
        || Phase == AgentPrepPhase.Blocked && AgentInstallFailure.IsFinal(Block);
}
