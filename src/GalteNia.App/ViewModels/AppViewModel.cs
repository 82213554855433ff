namespace GalteNia.App.ViewModels;

/// <summary>
/// All is zero, so an unset filter shows every device.
/// </summary>
public enum DeviceFilter { All, Android, Apple }

/// <summary>
/// ScanOrder is zero, the sort of an unset option.
/// </summary>
public enum SortOption { ScanOrder, Newest, Oldest, Name, Largest, Smallest, BestQuality }

public enum StateFilter
{
    All,
    Verified,
    Reconstructed,
    Partial,
    Damaged,
    NotCopied,
    DeletedOnly,
    ExistingOnly
}

/// <summary>
/// Pending is zero, the value of an unchecked item.
/// </summary>
public enum CheckState { Pending, Pass, Warn, Fail, Needed }

/// <summary>Where a device scan is in its guided flow.</summary>
public enum ScanStep
{
    /// <summary>No phone connected.</summary>
    NoDevice,
    /// <summary>Internal storage, a removable card, or both.</summary>
    Source,
    Mode,
    Categories,
    /// <summary>Readiness step before starting: shows what will happen.</summary>
    Prepare,
    Running,
    Completed,
    Failed
}

/// <summary>
/// Empty is zero, the value of an unset step.
/// </summary>
public enum RecoverStep { Empty, Browse, Destination, Recovering, Completed }

/// <summary>
/// Success is zero, so an unset outcome reads as Success.
/// </summary>
public enum RecoverOutcome { Success, CompletedWithWarnings, Cancelled, Failed }

public enum RecoverStatus { Waiting, Recovering, Completed, Failed }

/// <summary>
/// None is zero, so an unset hint shows nothing.
/// </summary>
public enum RecoverHint { None, Agent, WhatsAppKey }

/// <summary>Where a page goes back to when the owner presses Back. Only a page
/// that can reach a different parent needs to override <see cref="CanStepBack"/>.</summary>
public interface IPageBack
{
    bool CanStepBack { get; }
    void StepBack();
}

public enum SupportLevel { Supported, Limited, Unavailable }

public enum LogKind { Info, Success, Warning, Error, Running, Paused }
