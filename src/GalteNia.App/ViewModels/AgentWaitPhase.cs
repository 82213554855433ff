namespace GalteNia.App.ViewModels;

/// <summary>
/// AskingForAllow is zero, the value of an unset phase.
/// </summary>
public enum AgentWaitPhase { AskingForAllow, Copying, Done, Declined }
