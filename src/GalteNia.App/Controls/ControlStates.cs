/*
 * Enum declarations only; each first member is its zero default.
 */
namespace GalteNia.App.Controls;

public enum SimKind { Cable, List, AllowDialog, Permission, Notice }

public enum StepState { Upcoming, Current, Done }
