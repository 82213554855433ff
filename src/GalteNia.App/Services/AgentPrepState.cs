namespace GalteNia.App.Services;

/// <summary>Where the agent's install-and-open sequence stands.</summary>
public enum AgentPrepState { Idle, NotNeeded, Checking, Installing, Opening, WaitingForOwner, Ready, Blocked, Failed }
