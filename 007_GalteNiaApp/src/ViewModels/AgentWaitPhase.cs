namespace GalteNia.App.ViewModels;

/// <summary>
/// Waiting is zero, the value of an unset phase.
/// </summary>
public enum AgentWaitPhase { Waiting, Copying, Done, Declined }
