/*
 * Picks a session type for a discovered device. Entries that carry an MTP shell path get an MTP
 * session whatever their platform. All other entries are dispatched by platform to an adb, Apple
 * or imported-source session, or fail with a message naming the platform. The constructor only
 * stores the shared clients and the tool locator that the sessions are built from.
 */
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Ios;

namespace GalteNia.Devices;

/// <summary>
/// Turns a discovered <see cref="MobileDevice"/> into an open session.
/// </summary>
public sealed class DeviceSessionFactory : IDeviceSessionFactory
{
    private readonly AdbClient _adb;
    private readonly AppleDeviceClient _ios;
    private readonly ProcessRunner _runner;
    private readonly ToolLocator _tools;
    private readonly Mtp.MtpClient _mtp;

    public DeviceSessionFactory(AdbClient adb, AppleDeviceClient ios, ProcessRunner runner, ToolLocator tools, Mtp.MtpClient mtp)
    {
        _adb = adb;
        _ios = ios;
        _runner = runner;
        _tools = tools;
        _mtp = mtp;
    }

    public async Task<Result<IDeviceSession>> CreateAsync(MobileDevice device, CancellationToken ct = default)
    {
        // MTP-backed entries (phones with no adb) are opened through WPD session ops.
        if (device.MtpShellPath is not null)
        {
            // The MTP devices are enumerated again and matched by serial against the device id
            // with dashes removed, ignoring case; when nothing matches, the shell path stored on
            // the device is used.
            var mtps = await _mtp.ListDevicesAsync(ct).ConfigureAwait(false);
            var mtp = mtps.FirstOrDefault(m => string.Equals(m.Serial,
                device.DeviceId.Replace("-", "", StringComparison.Ordinal), StringComparison.OrdinalIgnoreCase));
            return Result.Ok<IDeviceSession>(new Mtp.MtpDeviceSession(device, _mtp,
                mtp?.ShellPath ?? device.MtpShellPath));
        }
        return device.Platform switch
        {
            MobilePlatform.Android or MobilePlatform.BlackBerry10 => Result.Ok<IDeviceSession>(new AndroidDeviceSession(device, _adb, _runner, _tools.AdbPath ?? "adb")),
            MobilePlatform.Ios or MobilePlatform.IPad => Result.Ok<IDeviceSession>(new IosDeviceSession(device, _ios)),
            MobilePlatform.Imported => Result.Ok<IDeviceSession>(new ImportedSourceSession(device)),
            _ => Result.Fail<IDeviceSession>("Recovery is wired for Android and Apple handsets: " +
                                             device.Platform + " is not supported in this build.")
        };
    }
}
