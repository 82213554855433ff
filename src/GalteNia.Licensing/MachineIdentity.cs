using System.Text;

namespace GalteNia.Licensing;

/// <summary>
/// What identifies this computer: a few signals, each sent only as a hash (32 hex characters),
/// and the machine code computed over them.
/// </summary>
public static class MachineIdentity
{
    /// <summary>This computer's identifiers. The machine id is Windows' MachineGuid, or
    /// /etc/machine-id elsewhere; a signal that cannot be read is left out.</summary>
    public static Dictionary<string, string> Current()
    {
        var raw = new Dictionary<string, string?>
        {
            ["machine"] = OperatingSystem.IsWindows()
                ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null,
            ["computer"] = Environment.MachineName,
            ["cpu"] = $"{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}/{Environment.ProcessorCount}",
        };
        var ids = new Dictionary<string, string>();
        foreach (var (name, value) in raw)
            if (!string.IsNullOrWhiteSpace(value))
                ids[name] = Hex(Encoding.UTF8.GetBytes("GalteNiaPro/machine/" + name + "\n" + value))[..32];
        return ids;
    }

    /// <summary>The machine code: twenty key-alphabet characters in groups of five, from a hash
    /// over the identifiers in name order.</summary>
    public static string ComputeCode(Dictionary<string, string> machine)
    {
        var text = string.Concat(machine.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value + "\n"));
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text));
        // Five bits per character: 20 characters take the first 100 bits of the hash.
        var sb = new StringBuilder(20);
        for (var i = 0; i < 20; i++)
        {
            var bit = i * 5;
            var pair = (hash[bit / 8] << 8) | hash[bit / 8 + 1];
            sb.Append(LicenseKey.Alphabet[(pair >> (11 - bit % 8)) & 31]);
        }
        return LicenseKey.Group(sb.ToString());
    }

    static string Hex(byte[] data)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
}
