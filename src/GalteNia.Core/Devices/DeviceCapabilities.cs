using System.Collections.Generic;

namespace GalteNia.Core.Devices;

/// <summary>
/// Describes what a connected device can actually give us. The MRU list and
/// phone picker surface a capability badge per device from this object, and
/// the recovery flow branches on it. A capability is only reported as
/// <c>true</c> when we have a concrete, successful probe behind it — stub
/// backends default every flag to <c>false</c> rather than guessing.
/// </summary>
public sealed class DeviceCapabilities
{
    /// <summary>
    /// Each flag means only that a probe succeeded; false covers both "no" and "not probed".
    /// </summary>
    public bool SupportsAdb { get; set; }
    public bool AdbAuthorized { get; set; }
    public bool IsRooted { get; set; }

    public bool SupportsAdbBackup { get; set; }

    public bool SupportsMtp { get; set; }

    public bool SupportsLockdownPairing { get; set; }
    public bool IsTrusted { get; set; }
    public bool IsJailbroken { get; set; }

    public bool SupportsMobileBackup { get; set; }
    public bool BackupIsEncrypted { get; set; }

    public bool HasAccessibleMediaStore { get; set; }
    /// <summary>
    /// Defaults to true so a device that was never probed is treated as encrypted rather than as
    /// plainly readable.
    /// </summary>
    public bool EncryptedAtRest { get; set; } = true;

    /// <summary>
    /// Settable and mutable; callers append notes to whatever list is assigned.
    /// </summary>
    public List<string> Notes { get; set; } = new();
}
