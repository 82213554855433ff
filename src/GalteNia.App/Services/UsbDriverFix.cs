using System.Diagnostics;

namespace GalteNia.App.Services;

/// <summary>
/// The elevated side of the USB driver repair (<c>--fix-usb-driver oemNN.inf</c>): a third-party
/// driver package bound to the phone's composite parent in place of usbccgp hides its ADB
/// interface, so the package is removed and the devices rescanned, letting Windows bind usbccgp.
/// Needs Windows and administrator rights.
/// </summary>
public static class UsbDriverFix
{
    /// <summary>Exit codes: 0 done; 2 not an oem*.inf name; otherwise pnputil's own code.</summary>
    public static int RunElevated(string badInf)
    {
        var inf = Path.GetFileName(badInf);
        if (!inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase) || !inf.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
            return 2;
        var code = PnpUtil("/delete-driver", inf, "/uninstall", "/force");
        return code == 0 ? PnpUtil("/scan-devices") : code;
    }

    private static int PnpUtil(params string[] args)
    {
        var psi = new ProcessStartInfo("pnputil.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return p.ExitCode;
    }
}
