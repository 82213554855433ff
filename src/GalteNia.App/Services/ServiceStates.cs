/*
 * Declares three service-state enums; an unset field of each reads as its first member.
 */
namespace GalteNia.App.Services;

public enum AgentPrepState
{
    Idle,
    NotNeeded,
    Checking,
    Installing,
    Opening,
    WaitingForOwner,
    Ready,
    Blocked,
    Failed,
}

public enum AppTheme { System, Light, Dark }

public enum LicenseState { Unlicensed, Trial, TrialExpired, Licensed }
