using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace GalteNia.Core.Common;

/// <summary>
/// Bundles the last few days of local logs into one zip the user can attach to a bug report.
/// Nothing leaves the machine on its own: the zip is created where the user points it.
/// </summary>
public static partial class DiagnosticsExporter
{
    /// <summary>
    /// Writes <c>galtenia-diagnostics-yyyyMMdd-HHmmss.zip</c> into <paramref name="outputDir"/> and returns
    /// its path. Logs are read shared, so one that is still being written is bundled as it stands.
    /// </summary>
    public static string Export(string logsDir, string outputDir, int days = 7)
    {
        // Creating the output folder first means ZipFile.Open never fails just because the folder
        // is missing.
        Directory.CreateDirectory(outputDir);
        // The file name has one-second resolution, so two exports into the same folder within the
        // same second collide. ZipArchiveMode.Create does not overwrite an existing file.
        var zipPath = Path.Combine(outputDir, $"galtenia-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        // The age of each log is judged in local time against its LastWriteTime. With days = 0,
        // only logs written since the moment of the call are included.
        var cutoff = DateTime.Now.AddDays(-days);

        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        var info = new StringBuilder()
            .AppendLine($"App: {typeof(DiagnosticsExporter).Assembly.GetName().Version}")
            .AppendLine($"OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")})")
            .AppendLine($".NET: {Environment.Version}")
            .AppendLine($"Private temp encrypted: {SecureTemp.IsEncrypted}");
        // The writer is closed here so system.txt is flushed before the next entry is created,
        // since a Create-mode archive writes one entry at a time.
        using (var w = new StreamWriter(zip.CreateEntry("system.txt").Open()))
        {
            w.Write(info);
        }

        if (Directory.Exists(logsDir))
        {
            foreach (var file in new DirectoryInfo(logsDir).EnumerateFiles("*.log")
                .Where(f => f.LastWriteTime >= cutoff))
            {
                string text;
                // FileShare.ReadWrite allows a log that is still open for writing by the logger to
                // be read.
                using (var src = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(src))
                {
                    text = r.ReadToEnd();
                }
                // This writer is disposed at the end of each loop pass, which closes the entry
                // before the next one is created.
                using var w = new StreamWriter(zip.CreateEntry(file.Name).Open());
                w.Write(Sanitize(text));
            }
        }

        return zipPath;
    }

    /// <summary>
    /// A bundle is meant to be sent off the machine, and logs quote device serials / UDIDs and sometimes
    /// an account e-mail. Replaces the identifier shapes with stable per-kind tokens (so a report can
    /// still say which device it was about, through <c>&lt;udid-1&gt;</c>) and the local user name.
    /// Deliberately not short digit runs, which are what make a log useful.
    /// </summary>
    public static string Sanitize(string text)
    {
        // Matches are compared case-insensitively, so one UDID in upper and lower case gets the
        // same token. Numbering is shared across all kinds: the first value masked is 1, whatever
        // its kind.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string Token(string kind, string value)
            => map.TryGetValue(value, out var t) ? t : map[value] = $"<{kind}-{map.Count + 1}>";

        var user = Environment.UserName;
        if (!string.IsNullOrEmpty(user))
        {
            // Only Users-profile paths are masked, and only as a prefix, so the user name
            // elsewhere in the text is left untouched.
            text = text.Replace("\\Users\\" + user, "\\Users\\<user>", StringComparison.OrdinalIgnoreCase)
                       .Replace("/Users/" + user, "/Users/<user>", StringComparison.OrdinalIgnoreCase);
        }

        // The order matters. UDIDs go before serials so their hex halves are not tokenised
        // separately, and IMEIs go before phone numbers so a 15-digit run gets the IMEI token.
        text = UdidRegex().Replace(text, m => Token("udid", m.Value));
        text = EmailRegex().Replace(text, m => Token("email", m.Value));
        text = ImeiRegex().Replace(text, m => Token("imei", m.Value));
        text = PhoneRegex().Replace(text, m => Token("phone", m.Value));
        text = SerialRegex().Replace(text, m => Token("serial", m.Value));

        return text;
    }

    /// <summary>
    /// An iPhone or iPad UDID: 40 hex digits written two ways — "00008120-0012345A0123456E" and
    /// "1a2b3c4d5e6f708090a0b0c0d0e0f10111213141".
    /// </summary>
    [GeneratedRegex(@"\b[0-9A-F]{8}-[0-9A-F]{16}\b|\b[0-9a-f]{40}\b", RegexOptions.IgnoreCase)]
    private static partial Regex UdidRegex();

    /// <summary>An e-mail address: local@domain, a domain having no spaces of its own.</summary>
    [GeneratedRegex(@"\b[\w.+-]+@[\w-]+\.[\w.-]+\b")]
    private static partial Regex EmailRegex();

    /// <summary>A 15-digit IMEI; boundaries keep the digits from being part of a longer number or account id.</summary>
    [GeneratedRegex(@"\b\d{15}\b")]
    private static partial Regex ImeiRegex();

    /// <summary>A phone number in its usual forms and spacings, not a ten-digit byte count.</summary>
    [GeneratedRegex(@"\+?\b\d{2,3}[ -]?\d{5}[ -]?\d{5}\b|\+\d{10,13}\b")]
    private static partial Regex PhoneRegex();

    /// <summary>A plain 8-20 character serial with letters and digits in it</summary>
    [GeneratedRegex(@"\b(?=[A-Z0-9]*\d[A-Z0-9]*\d)(?=[A-Z0-9]*[A-Z][A-Z0-9]*[A-Z])[A-Z0-9]{8,20}\b")]
    private static partial Regex SerialRegex();
}
