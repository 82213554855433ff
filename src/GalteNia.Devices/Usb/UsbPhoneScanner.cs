using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using GalteNia.Core;

namespace GalteNia.Devices.Usb;

/// <summary>
/// A phone (or tablet / e-reader) on the USB cable right now, found without
/// running anything on it — the button backstop. Walks the Plug and Play tree
/// for USB functions with a known maker's VID: a root composite phone, with its
/// interfaces as children.
///
/// The phone's own USB identity (usb:VID_xxxx&amp;PID_xxxx[&amp;MI_xx]\serial) IS the
/// device id — stable on a given cable+port, so a pick before the ADB nudge can
/// be matched back after it (which moves the phone to a different identity).
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class UsbPhoneScanner
{
    public const string IdPrefix = "usb:";

    /// <summary>
    /// A null maker still passes the ContainsKey test, so these VIDs are scanned and reported with
    /// a null Maker.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Makers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["18D1"] = "Google", ["04E8"] = "Samsung", ["2717"] = "Xiaomi", ["22B8"] = "Motorola",
        ["2A70"] = "OnePlus", ["22D9"] = "OPPO", ["2D95"] = "vivo", ["12D1"] = "Huawei",
        ["1004"] = "LG", ["0FCE"] = "Sony", ["0BB4"] = "HTC", ["17EF"] = "Lenovo",
        ["2E04"] = "Nokia", ["0B05"] = "ASUS", ["19D2"] = "ZTE", ["1BBB"] = "Alcatel",
        ["2A45"] = "Meizu", ["2AE5"] = "Fairphone", ["1949"] = "Amazon",
        // no maker string tells you these are phones:
        ["0E8D"] = null, ["1782"] = null, ["05C6"] = null,
    };

    /// <summary>Boot and download modes — the phone is on the cable but not running.</summary>
    static readonly HashSet<string> DownloadModes = new(StringComparer.OrdinalIgnoreCase)
    {
        "05C6:9008",  // Qualcomm EDL
        "0E8D:0003",  // MediaTek preloader
        "0E8D:2000",  // MediaTek preloader (unlocked)
        "04E8:685D",  // Samsung Download
        "1782:4D00",  // Spreadtrum boot
    };

    /// <summary>Compatible ids of the ADB and fastboot interfaces.</summary>
    const string AdbInterface = @"USB\Class_FF&SubClass_42&Prot_01";
    const string FastbootInterface = @"USB\Class_FF&SubClass_42&Prot_03";

    public static IReadOnlyList<UsbPhone> Scan()
    {
        // Just what is on the bus right now.
        var ids = PresentUsbIds();

        var nodes = new List<Node>();
        foreach (var id in ids)
        {
            var m = IdRegex().Match(id);
            if (!m.Success) continue;
            // The device can leave between listing and locating. A failed locate drops it.
            if (CM_Locate_DevNodeW(out var inst, id, 0) != 0) continue; // already gone
            // VID and PID are upper-cased so the Makers and DownloadModes lookups and the parent
            // matching compare one form.
            nodes.Add(new(id, inst, m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value.ToUpperInvariant(), m.Groups[3].Success, m.Groups[4].Value));
        }

        var phones = new List<UsbPhone>();
        // Only root nodes (no MI suffix) become phones; interfaces are used only as their
        // children.
        foreach (var n in nodes.Where(n => !n.IsInterface && Makers.ContainsKey(n.Vid)))
        {
            if (DownloadModes.Contains(n.Vid + ":" + n.Pid)) continue;
            // Interfaces count only when their PnP parent is this root node, compared
            // case-insensitively. A parent lookup that fails drops that interface.
            var kids = nodes
                .Where(k => k.IsInterface && k.Vid == n.Vid && k.Pid == n.Pid
                    && ParentId(k.Dev) is { } p && string.Equals(p, n.Id, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Storage, printer, camera, audio, HID or Bluetooth on the parent or any interface
            // means this is not a phone, even when the maker VID matches.
            if (new[] { n }.Concat(kids).Any(n => NotPhoneServices.Contains(RegString(n.Dev, CM_DRP_SERVICE) ?? ""))) continue;
            // Any fastboot interface means the phone is in bootloader mode, so it is skipped like
            // the download modes.
            if (new[] { n }.Concat(kids).Any(n => HasCompat(n.Dev, FastbootInterface))) continue;

            // Reasons, strongest first: a competing OEM driver bound to the composite parent
            // instead of usbccgp, then a device with a problem, then no ADB interface at all,
            // then an ADB interface whose driver has a problem.
            var compatibleIds = RegMulti(n.Dev, CM_DRP_COMPATIBLEIDS);
            var currentService = RegString(n.Dev, CM_DRP_SERVICE) ?? "";
            string? badInf = null;
            UsbOnlyReason cause;
            // This is checked first because without usbccgp no interface children are created for
            // the composite device, so the phone would otherwise read as having no ADB interface.
            // Third-party driver packages are published under oem*.inf names.
            if (compatibleIds.Contains(@"USB\COMPOSITE", StringComparer.OrdinalIgnoreCase) &&
                !string.Equals(currentService, "usbccgp", StringComparison.OrdinalIgnoreCase) &&
                DevString(n.Dev, DriverInfPathKey) is { } inf && inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase))
            { cause = UsbOnlyReason.WrongDriver; badInf = inf; }
            else if (HasProblem(n.Dev))
                cause = UsbOnlyReason.Driver;
            else if (new[] { n }.Concat(kids).FirstOrDefault(k => HasCompat(k.Dev, AdbInterface)) is not { } adb)
                cause = UsbOnlyReason.DebuggingOff;
            else if (HasProblem(adb.Dev))
                cause = UsbOnlyReason.Driver;
            else cause = UsbOnlyReason.NotAnswering;

            // Windows puts '&' in an instance id it generates itself from the port, when the phone
            // reports no serial. Such an id is not the phone's serial, so Serial is left empty.
            var serial = n.Instance.Contains('&') ? "" : n.Instance.ToUpperInvariant();
            phones.Add(new(n.Id, n.Vid, n.Pid, serial, Makers[n.Vid], DevString(n.Dev, BusReportedDescKey), cause, badInf));
        }
        return phones;
    }

    const int CM_GETIDLIST_FILTER_ENUMERATOR = 0x00000001;
    const int CM_GETIDLIST_FILTER_PRESENT = 0x00000100;
    const int CR_BUFFER_SMALL = 26;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_ID_List_SizeW(out int len, string? filter, int flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_ID_ListW(string? filter, [Out] char[] buffer, int bufferLen, int flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, int flags);
    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_Parent(out uint parent, uint devInst, int flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_IDW(uint devInst, [Out] char[] buffer, int bufferLen, int flags);
    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, int flags);
    const uint DN_HAS_PROBLEM = 0x00000400;
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_DevNode_Registry_PropertyW(uint devInst, int property, out int regType, [Out] byte[]? buffer, ref int length, int flags);

    const int CM_DRP_COMPATIBLEIDS = 0x00000003;
    const int CM_DRP_SERVICE = 0x00000005;

    /// <summary>Raw bytes of one registry property. Null when absent.</summary>
    static byte[]? RegBytes(uint dev, int prop)
    {
        int len = 0;
        // The first call only probes the size, so its result code is ignored. A length of zero or
        // less means the property is absent.
        CM_Get_DevNode_Registry_PropertyW(dev, prop, out _, null, ref len, 0);
        if (len <= 0) return null;
        var buf = new byte[len];
        return CM_Get_DevNode_Registry_PropertyW(dev, prop, out _, buf, ref len, 0) == 0 ? buf : null;
    }

    static string? RegString(uint dev, int prop) =>
        RegBytes(dev, prop) is { } b ? Encoding.Unicode.GetString(b).TrimEnd('\0') : null;

    /// <summary>
    /// Drops the empty entries left by the multi-string's double null terminator.
    /// </summary>
    static string[] RegMulti(uint dev, int prop) =>
        RegBytes(dev, prop) is { } b ? Encoding.Unicode.GetString(b).Split('\0', StringSplitOptions.RemoveEmptyEntries) : [];

    struct DEVPROPKEY { public Guid fmtid; public uint pid; }
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DEVPROPKEY key, out uint type, [Out] byte[]? buffer, ref int size, int flags);
    const uint DEVPROP_TYPE_STRING = 0x00000012;
    /// <summary>The description the phone's OWN firmware announced over USB (bus-reported).</summary>
    static readonly DEVPROPKEY BusReportedDescKey = new() { fmtid = new("540b947e-8b40-45bc-a8a2-6a0b894cbda2"), pid = 4 };
    /// <summary>Which .inf is bound to the device.</summary>
    static readonly DEVPROPKEY DriverInfPathKey = new() { fmtid = new("a8b865dd-2e3d-4094-ad97-e593a70c75d6"), pid = 5 };

    /// <summary>One string device property, trimmed. Null when absent or empty.</summary>
    static string? DevString(uint dev, DEVPROPKEY key)
    {
        int size = 0;
        CM_Get_DevNode_PropertyW(dev, ref key, out _, null, ref size, 0);
        if (size <= 0) return null;
        var buf = new byte[size];
        if (CM_Get_DevNode_PropertyW(dev, ref key, out var type, buf, ref size, 0) != 0 || type != DEVPROP_TYPE_STRING) return null;
        // Uses the size from the second call. A value that is only whitespace becomes null.
        return Encoding.Unicode.GetString(buf, 0, size).TrimEnd('\0').Trim() is { Length: > 0 } s ? s : null;
    }

    static List<string> PresentUsbIds()
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Only present devices under the USB enumerator are listed. Any error gives an empty
            // list.
            if (CM_Get_Device_ID_List_SizeW(out var sz, "USB", CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT) != 0 || sz <= 0) return [];
            // The 256 spare chars cover devices that arrive between the size call and the list
            // call. CR_BUFFER_SMALL retries up to three times, then gives an empty list.
            var buf = new char[sz + 256];
            var rc = CM_Get_Device_ID_ListW("USB", buf, buf.Length, CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT);
            if (rc == CR_BUFFER_SMALL) continue;
            return rc != 0 ? [] : [.. new string(buf).Split('\0', StringSplitOptions.RemoveEmptyEntries)];
        }
        return [];
    }

    static string? ParentId(uint dev)
    {
        if (CM_Get_Parent(out var p, dev, 0) != 0) return null;
        var s = new char[400];
        return CM_Get_Device_IDW(p, s, s.Length, 0) == 0 ? new string(s).TrimEnd('\0') : null;
    }

    /// <summary>
    /// Both the problem flag and a nonzero problem code are required.
    /// </summary>
    static bool HasProblem(uint dev) =>
        CM_Get_DevNode_Status(out var status, out var prob, dev, 0) == 0 && (status & DN_HAS_PROBLEM) != 0 && prob != 0;

    /// <summary>
    /// A prefix match, so longer compatible ids that start with the given id also count.
    /// </summary>
    static bool HasCompat(uint dev, string id) =>
        RegMulti(dev, CM_DRP_COMPATIBLEIDS).Any(c => c.StartsWith(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Driver services that mark a USB device as not a phone.</summary>
    static readonly HashSet<string> NotPhoneServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "USBSTOR", "UASPStor", "usbprint", "usbvideo", "usbaudio", "HidUsb", "BTHUSB", "usbscan",
    };

    /// <summary>
    /// Groups: 1 VID, 2 PID, 3 the optional MI suffix that marks an interface, 4 the instance. For
    /// example, USB\VID_18D1&amp;PID_1234\ABC gives 18D1, 1234, a root node and ABC.
    /// </summary>
    [GeneratedRegex(@"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(&MI_[0-9A-F]{2})?\\(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex IdRegex();

    private sealed record Node(string Id, uint Dev, string Vid, string Pid, bool IsInterface, string Instance);

    /// <param name="BadDriverInf">
    /// The oem.inf Windows bound to the composite parent in place of usbccgp.
    /// Non-null only for <see cref="UsbOnlyReason.WrongDriver"/>.
    /// </param>
    public sealed record UsbPhone(string InstanceId, string VendorId, string ProductId, string Serial, string Maker, string? Product, UsbOnlyReason Reason, string? BadDriverInf);
}
