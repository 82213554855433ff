namespace GalteNia.App.Controls;

/// <summary>
/// Info is zero, so an unset severity reads as Info.
/// </summary>
public enum InfoSeverity { Info, Success, Warning, Error }

public enum SimKind { Cable, List, AllowDialog, Permission, Notice }

/// <summary>How a step in a phone path reads — passed, waiting, or ahead.</summary>
public enum StepState { Upcoming, Current, Done }
