/*
 * Parsed agent status: identity, protocol, session, overall state, and a per-category status with
 * an optional count.
 */
namespace GalteNia.Core.Abstractions;

/// <summary>Parsed view of the agent's HTTP protocol (scan-protocol.md).</summary>
public sealed record AgentStatus(
    string Agent,
    int Protocol,
    string AgentVersion,
    string Session,
    string State,
    IReadOnlyDictionary<string, AgentCategory> Categories)
{
    /// <summary>
    /// Only these two states count as finished; any other state string reads as still running.
    /// </summary>
    public bool IsFinished => State is "complete" or "failed";
}

public sealed record AgentCategory(string Status, int? Count);
