namespace GalteNia.App.ViewModels;

/// <summary>Where one phone stands.</summary>
public enum PhonePhase { Ready, Scanning, UsbDebuggingOff, TapAllow, Trust, AgentNeedsOwner, Offline, DriverFix, ReadyForExtraction, PasscodeNeeded }

/// <summary>
/// NotDetected is zero here, whereas an unset PhonePhase reads as Ready.
/// </summary>
public enum ReadyState { NotDetected, FileTransferOnly, WaitingForAllow, Offline, Ready, DriverProblem }

public enum IosReadyState { NoAppleSupport, NotDetected, PhotosOnly, WaitingForTrust, Ready }
