/*
 * Declares the enums that view models use for pages, steps, filters, layouts and outcomes; no
 * logic lives here. An uninitialised field or default value of each enum is its first member, such
 * as Page.Home or ScanStep.NoDevice.
 */
namespace GalteNia.App.ViewModels;

public enum CheckState { Pending, Pass, Warn, Fail }

public enum DeviceFilter { All, Android, Apple }

public enum FileKind { None, Image, Text, Video, Audio }

public enum IosReadyState { NoAppleSupport, NotDetected, PhotosOnly, WaitingForTrust, Ready }

public enum LicenseMethod { Key, File, Trial }

public enum LicenseStep { Activate, Success, Failed, Offline }

public enum LogKind { Info, Success, Warning, Error, Running, Paused }

/// <summary>
/// Members run from 0 for Home to 12 for About in declared order, so inserting or reordering
/// members renumbers every member after that point.
/// </summary>
public enum Page
{
    Home,
    Devices,
    Setup,
    Scan,
    Recover,
    Tools,
    Forensics,
    Diagnostics,
    Reports,
    Settings,
    License,
    Help,
    About,
}

public enum PairStage { Waiting, Pairing, Connecting, Connected, Failed }

public enum PhonePhase { Ready, Scanning, UsbDebuggingOff, TapAllow, Trust, AgentNeedsOwner, Offline }

public enum PreviewKind { None, Loading, Image, Text, Media, Message }

public enum ReadyState { NotDetected, FileTransferOnly, WaitingForAllow, Offline, Ready }

public enum RecoverHint { None, Agent, WhatsAppKey }

public enum RecoverOutcome { Success, CompletedWithWarnings, Cancelled, Failed }

public enum RecoverStatus { Waiting, Recovering, Completed, Failed }

public enum RecoverStep { Empty, Browse, Destination, Recovering, Completed }

public enum ResultsLayout { List, Grid, Tiles, Conversation }

public enum ScanStep { NoDevice, Source, Mode, Categories, Prepare, Running, Completed, Failed }

/// <summary>
/// ScanOrder is member zero, so an unset SortOption reads as ScanOrder.
/// </summary>
public enum SortOption { ScanOrder, Newest, Oldest, Name, Largest, Smallest, BestQuality }

public enum StageState { Next, Current, Done }

/// <summary>
/// All is member zero, so an unset StateFilter reads as All.
/// </summary>
public enum StateFilter
{
    All,
    Verified,
    Reconstructed,
    Partial,
    Damaged,
    NotCopied,
    DeletedOnly,
    ExistingOnly,
}

public enum SupportLevel { Supported, Limited, Unavailable }
