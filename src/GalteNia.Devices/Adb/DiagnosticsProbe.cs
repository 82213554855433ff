/*
 * Runs a single read-only shell script on the phone and turns its output into a DiagnosticReport.
 * The script prints `key=value` lines for boot properties, flash wear, battery, the hottest
 * thermal zone and /data free space, then a block of up to 40 crash-log lines that matched its
 * grep, placed between `<<<LOG>>>` and `<<<END>>>`. ReadAsync only handles the transport and hands
 * the text to Parse. Parse builds the Identity, Storage, Power and Crash-log sections, keeps a
 * worst-case wear level of 0–2 and a set of crash flags, and turns those into likely faults and
 * owner fixes. The faults are then sorted by confidence.
 */
using System.Text.RegularExpressions;
using GalteNia.Core.Common;
using GalteNia.Core.Devices;
using GalteNia.Core.Diagnostics;

namespace GalteNia.Devices.Adb;

/// <summary>
/// A read-only health/diagnosis pass over the device's own shell (`adb shell` / `adb
/// recovery shell`): boot reason, boot-completed, battery, eMMC/UFS wear, thermal, last kernel
/// log, and any unclean-unmount hints — then ranks the likely fault with a suggested owner fix.
/// It NEVER writes or flashes; every figure is sampled read-only.
/// </summary>
public static class DiagnosticsProbe
{
    // getprop for the identity/boot picture, then read-only sysfs reads + crash-log greps.
    // Each line is `key=value`; `<<<LOG>>>` introduces the free-form crash log lines.
    internal const string Script =
        "echo br=$(getprop ro.boot.bootreason 2>/dev/null);" +
        "echo abr=$(getprop sys.boot.reason 2>/dev/null);" +
        "echo bc=$(getprop sys.boot_completed 2>/dev/null);" +
        "echo cs=$(getprop ro.crypto.state 2>/dev/null);" +
        "echo vbs=$(getprop ro.boot.verifiedbootstate 2>/dev/null);" +
        "echo fp=$(getprop ro.build.fingerprint 2>/dev/null);" +
        "echo emmc_name=$(cat /sys/block/mmcblk0/device/name 2>/dev/null);" +
        "echo emmc_life=$(cat /sys/block/mmcblk0/device/life_time 2>/dev/null);" +
        "echo emmc_preeol=$(cat /sys/block/mmcblk0/device/pre_eol_info 2>/dev/null);" +
        "echo ufs_lta=$(cat /sys/class/scsi_device/*/device/health_descriptor/life_time_estimation_a 2>/dev/null | head -n1);" +
        "echo ufs_ltb=$(cat /sys/class/scsi_device/*/device/health_descriptor/life_time_estimation_b 2>/dev/null | head -n1);" +
        "echo ufs_eol=$(cat /sys/class/scsi_device/*/device/health_descriptor/eol_info 2>/dev/null | head -n1);" +
        "echo bat_cap=$(cat /sys/class/power_supply/battery/capacity 2>/dev/null);" +
        "echo bat_health=$(cat /sys/class/power_supply/battery/health 2>/dev/null);" +
        "echo bat_temp=$(cat /sys/class/power_supply/battery/temp 2>/dev/null);" +
        "echo bat_status=$(cat /sys/class/power_supply/battery/status 2>/dev/null);" +
        "echo thermal=$(cat /sys/class/thermal/thermal_zone*/temp 2>/dev/null | sort -n | tail -n1);" +
        "echo dffree=$(df -h /data 2>/dev/null | tail -n1);" +
        "echo '<<<LOG>>>';" +
        "(cat /proc/last_kmsg 2>/dev/null; cat /sys/fs/pstore/console-ramoops* 2>/dev/null; cat /sys/fs/pstore/dmesg-ramoops* 2>/dev/null) | " +
        "grep -iE 'kernel panic|watchdog|hang_detect|EXT4-fs error|I/O error|mmcblk[0-9].*error|jbd2|Unable to handle|BUG:|thermal.*shutdown|lowmemorykiller|Out of memory' | head -n 40;" +
        "echo '<<<END>>>'";

    /// <summary>
    /// Passing the script through `sh -c` runs it as one shell invocation, so every probe comes
    /// back in a single output string. The device argument is used only to name the report.
    /// </summary>
    public static async Task<Result<DiagnosticReport>> ReadAsync(AdbClient adb, string serial,
        MobileDevice? device = null, CancellationToken ct = default)
    {
        // Every probe redirects stderr, so a path missing on this device yields an empty `key=`
        // line rather than an error, and Get then treats that key as absent.
        var raw = await adb.ShellAsync(serial, new[] { "sh", "-c", Script }, ct).ConfigureAwait(false);
        // A transport failure returns before any parsing, so no partial report is built from
        // incomplete output.
        if (!raw.IsSuccess) return Result.Fail<DiagnosticReport>("Could not read the phone's health over the shell: " + raw.Error);
        return Result.Ok(Parse(raw.Value, device));
    }

    /// <summary>Pure parse + reasoning (unit-testable from canned output).</summary>
    public static DiagnosticReport Parse(string output, MobileDevice? device)
    {
        // Later duplicate keys overwrite earlier ones. A value is split only at the first '=', so
        // a value that contains '=' keeps it intact.
        var kv = new Dictionary<string, string>(StringComparer.Ordinal);
        var log = new List<string>();
        bool inLog = false;
        // Null output is treated as empty text, which still yields a report with just the evidence
        // note. Stripping '\r' lets CRLF output from the shell parse the same way as LF output.
        foreach (var raw in (output ?? "").Split('\n'))
        {
            var line = raw.Replace("\r", "", StringComparison.Ordinal);
            if (line.Trim() == "<<<LOG>>>") { inLog = true; continue; }
            if (line.Trim() == "<<<END>>>") { inLog = false; continue; }
            // Inside the log block, lines that contain '=' are kept as log text and are never read
            // as keys. Blank lines are dropped.
            if (inLog) { if (line.Trim().Length > 0) log.Add(line.Trim()); continue; }
            int eq = line.IndexOf('=');
            // Skips lines with no '=' and lines that start with '=', because neither has a key.
            if (eq <= 0) continue;
            kv[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }

        var sections = new List<DiagnosticSection>();
        var likely = new List<LikelyFault>();
        var fixes = new List<SuggestedFix>();
        var evidence = new List<string>();

        // ---------- Identity & boot ----------
        var ident = new List<DiagnosticItem>();
        // When `br` is missing or empty, the boot reason falls back to `abr`.
        string? fp = Get("fp", kv); if (fp != null) ident.Add(new("Build fingerprint", fp, DiagnosticSeverity.Info));
        string? bootCompleted = Get("bc", kv);
        string? bootReason = Get("br", kv) ?? Get("abr", kv);
        // A missing `bc` does not count as "not booted". Only a value other than "1" does, so a
        // shell that answers getprop with nothing leaves notBooted false.
        bool notBooted = bootCompleted != null && bootCompleted != "1";
        if (bootCompleted != null)
            ident.Add(new("Boot completed", bootCompleted == "1" ? "Yes" : "No",
                bootCompleted == "1" ? DiagnosticSeverity.Ok : DiagnosticSeverity.Critical,
                bootCompleted == "1" ? null : "Android has not finished booting — this shell is a recovery/early stage."));
        if (bootReason != null)
        {
            // This is a substring match with case ignored. For example, "kernel_panic" gives
            // Warning, while "reboot" stays Info.
            var sev = Regex.IsMatch(bootReason, "watchdog|panic|hw_reset|kernel|oemerror", RegexOptions.IgnoreCase) ? DiagnosticSeverity.Warning : DiagnosticSeverity.Info;
            ident.Add(new("Last boot reason", bootReason, sev));
        }
        string? crypt = Get("cs", kv);
        // Both "encrypted" and "unencrypted" count as Ok. Any other state is shown as Info.
        if (crypt != null) ident.Add(new("Encryption state", crypt, crypt == "encrypted" || crypt == "unencrypted" ? DiagnosticSeverity.Ok : DiagnosticSeverity.Info));
        string? vb = Get("vbs", kv);
        if (vb != null) ident.Add(new("Verified boot", vb, vb == "green" ? DiagnosticSeverity.Ok : DiagnosticSeverity.Info,
            vb == "orange" ? "Bootloader is unlocked (owner-authorised unsigned code)." : null));
        // A section is added only when it has items, so the section count stays zero if no key was
        // readable.
        if (ident.Count > 0) sections.Add(new("Identity & boot", ident));

        // ---------- Storage health ----------
        var health = new List<DiagnosticItem>();
        // The wear level is 0 for none, 1 for warning and 2 for critical. Every storage source
        // raises it through Math.Max, so the worst reading wins.
        int wear = 0;
        string? emmcName = Get("emmc_name", kv);
        if (emmcName != null) health.Add(new("eMMC model", emmcName, DiagnosticSeverity.Info));
        string? lifeRaw = Get("emmc_life", kv);
        if (lifeRaw != null)
        {
            // Only tokens with a `0x` prefix are counted. For example, "0x02 0x0A" gives [2, 10],
            // and the max is 10, so the item is Critical, wear is 2 and the text is "~90–100% used
            // (band 0x0A)". Unlike the UFS path, band 0 is still shown here, as "unknown".
            var nums = Regex.Matches(lifeRaw, "0x([0-9A-Fa-f]{2})").Select(m => Convert.ToInt32(m.Groups[1].Value, 16)).ToList();
            if (nums.Count > 0)
            {
                int band = nums.Max(); // worst of A/B
                var (sev, msg, w) = LifeBand(band);
                wear = Math.Max(wear, w);
                health.Add(new("eMMC life used", $"{LifePct(band)} (band 0x{band:X2})", sev, msg));
            }
        }
        string? pre = Get("emmc_preeol", kv);
        // For example, pre_eol "0x02" parses to 2, which gives Warning and raises wear to at least
        // 1. A value TryHex rejects adds no item.
        if (pre != null && TryHex(pre, out int preEol))
        {
            var (sev, msg, w) = PreEol(preEol);
            wear = Math.Max(wear, w);
            health.Add(new("eMMC pre-EOL", PreEolText(preEol), sev, msg));
        }
        foreach (var (key, label) in new[] {
            ("ufs_lta", "UFS life (A)"), ("ufs_ltb", "UFS life (B)") })
        {
            string? v = Get(key, kv);
            // The `band > 0` check drops an unreported UFS estimate entirely, instead of listing
            // it as Unknown.
            if (v != null && TryHex(v, out int band) && band > 0)
            {
                var (sev, msg, w) = LifeBand(band);
                wear = Math.Max(wear, w);
                health.Add(new(label, $"{LifePct(band)} (band 0x{band:X2})", sev, msg));
            }
        }
        string? ufsEol = Get("ufs_eol", kv);
        // An eol_info of 0 means not reported, so no UFS EOL item is added.
        if (ufsEol != null && TryHex(ufsEol, out int ufs) && ufs > 0)
        {
            var (sev, msg, w) = PreEol(ufs);
            wear = Math.Max(wear, w);
            health.Add(new("UFS EOL", PreEolText(ufs), sev, msg));
        }
        string? df = Get("dffree", kv);
        if (df != null)
        {
            // `df -h /data | tail -n1` e.g. "/dev/block/dm-11   52G   41G   11G  79% /data".
            // Free = second-to-last column (works for 4- or 5-column df); the usage % is the one
            // field ending in '%'. Never index blindly — older toybox has 4 columns, not 5.
            var cols = df.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Tracing the example line: the columns are ["/dev/block/dm-11", "52G", "41G", "11G",
            // "79%", "/data"], so pct is 4 and free is "11G". With no '%' field, or '%' in the
            // first column, no item is added.
            int pct = Array.FindIndex(cols, t => t.EndsWith('%'));
            string? freeStr = pct >= 1 ? cols[pct - 1] : null;
            if (freeStr != null) health.Add(new("/data free", freeStr, DiagnosticSeverity.Info));
        }
        if (health.Count > 0) sections.Add(new("Storage health", health));

        // ---------- Power & thermal ----------
        var power = new List<DiagnosticItem>();
        string? cap = Get("bat_cap", kv);
        // A non-numeric level still shows with "%" and Ok severity. For example, "3" gives Warning
        // plus the charge note.
        if (cap != null) power.Add(new("Battery level", cap + "%", int.TryParse(cap, out int c) && c < 5 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok,
            int.TryParse(cap, out int c2) && c2 < 5 ? "Very low — charge before diagnosing a no-boot." : null));
        string? batteryHealth = Get("bat_health", kv);
        // "Good" in any case, or the numeric code "2", counts as Ok. Every other value, including
        // other numeric codes, gives Warning.
        if (batteryHealth != null) power.Add(new("Battery health", batteryHealth, batteryHealth.Equals("Good", StringComparison.OrdinalIgnoreCase) || batteryHealth == "2" ? DiagnosticSeverity.Ok : DiagnosticSeverity.Warning));
        string? batteryTemp = Get("bat_temp", kv);
        // The raw value is in tenths of a degree. For example, 480 becomes "48.0 °C" and gives
        // Warning. A non-integer value adds nothing.
        if (batteryTemp != null && int.TryParse(batteryTemp, out int tRaw)) power.Add(new("Battery temp", $"{tRaw / 10.0:0.0} °C", tRaw >= 480 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok));
        string? thermal = Get("thermal", kv);
        if (thermal != null && int.TryParse(thermal, out int tz))
        {
            // The script already picked the highest zone. Values above 1000 are read as
            // millidegrees, so 45000 becomes 45.0, while 65 stays 65.
            double c = tz > 1000 ? tz / 1000.0 : tz;
            power.Add(new("Hottest sensor", $"{c:0.0} °C", c >= 70 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok,
                c >= 70 ? "Running hot — a thermal shutdown can cause boot loops." : null));
        }
        if (power.Count > 0) sections.Add(new("Power & thermal", power));

        // ---------- Crash log ----------
        bool panic = log.Any(l => Regex.IsMatch(l, "kernel panic|Unable to handle|BUG:", RegexOptions.IgnoreCase));
        bool watchdog = log.Any(l => Regex.IsMatch(l, "watchdog|hang_detect", RegexOptions.IgnoreCase));
        bool fsErr = log.Any(l => Regex.IsMatch(l, "EXT4-fs error|jbd2|I/O error|mmcblk[0-9].*error", RegexOptions.IgnoreCase));
        bool thermalSd = log.Any(l => Regex.IsMatch(l, "thermal.*shutdown", RegexOptions.IgnoreCase));
        bool lmk = log.Any(l => Regex.IsMatch(l, "lowmemorykiller|Out of memory", RegexOptions.IgnoreCase));
        // Shows only the first 12 of the up to 40 retained lines, each cut to 160 characters plus
        // "…". The clean-reboot note is added only when `bc` was read, which proves the shell
        // actually ran getprop.
        if (log.Count > 0)
            sections.Add(new("Crash log (read-only)", log.Take(12).Select(l => new DiagnosticItem("log", l.Length > 160 ? l[..160] + "…" : l,
                Regex.IsMatch(l, "panic|error|watchdog|BUG", RegexOptions.IgnoreCase) ? DiagnosticSeverity.Warning : DiagnosticSeverity.Info)).ToList()));
        else if (bootCompleted != null)
            evidence.Add("No kernel crash log was retained (last_kmsg / pstore empty) — a clean reboot leaves none, so this alone is not a fault.");

        // ---------- Likely fault + fix ----------
        if (wear == 2)
        {
            // Confidence 85 is the highest fixed score here, so worn flash sorts first.
            likely.Add(new("Storage (flash) is worn out or failing", 85,
                "The eMMC/UFS chip reports it is at or past its rated write life (pre-EOL urgent / life band 0x0A–0x0B). Worn flash causes corruption, random reboots and read failures, and it gets worse."));
            fixes.Add(new("Back up now — the storage is failing", "Copy everything off the phone immediately while it still reads. In GalteNia: run a scan and Save to PC. Do not keep using the phone; writes accelerate the wear. The chip cannot be repaired — plan a device replacement.", true,
                "If the phone will not boot, image it read-only now; a failing chip can stop responding at any time."));
        }
        else if (wear == 1)
        {
            // Wear level 1 adds a fault but no fix.
            likely.Add(new("Storage is wearing (watch)", 55, "The flash reports elevated wear (pre-EOL warning / life band ~0x0A). Not failing yet, but back up regularly and watch for corruption."));
        }

        if (fsErr)
        {
            // With worn flash, corruption scores 70 so it ranks below the storage fault (85).
            // Otherwise it scores 75, which places it above the "wearing" fault (55).
            likely.Add(new("/data file-system corruption", wear == 2 ? 70 : 75, "The kernel log shows EXT4/JBD2/I-O errors on the data partition. The file system is damaged — often why the phone boot-loops after an interrupted write or a failing sector."));
            fixes.Add(new("Recover the data read-only, then repair via stock recovery", "First image/scan /data read-only in GalteNia so nothing is lost. The owner can then try Settings or stock recovery; a factory data reset clears the corruption but ERASES everything — recover first.", true,
                "Do NOT factory reset before the data is saved — it is unrecoverable afterwards."));
        }

        if (panic || watchdog)
        {
            // Both signs together score 70, and either one alone scores 60. The title uses the
            // panic wording whenever panic is set, even if a watchdog reset was also logged.
            int conf = (panic && watchdog) ? 70 : 60;
            likely.Add(new(panic ? "Kernel panic on boot (software)" : "Service watchdog reboot (software)", conf,
                panic ? "A kernel panic is logged — a driver/kernel fault, usually software (bad OTA, incompatible mod), not dead hardware if reads are otherwise clean."
                      : "A watchdog/hang_detect reset is logged — a system service hung during boot. Classic interrupted-OTA / system-side corruption; data is usually intact."));
            fixes.Add(new("Wipe cache, try safe mode, or reflash system-side (keep data)", "1) Boot to stock recovery and Wipe cache partition (safe, keeps data). 2) Hold Volume Down during boot for Safe mode (disables third-party apps). 3) If it still loops, reflash the matching stock firmware's SYSTEM side only (not userdata) — the owner does this with the OEM tool.", true,
                "Keep userdata: never pick 'wipe data/factory reset' or flash the userdata/metadata partitions if you want the files."));
        }

        if (thermalSd)
            likely.Add(new("Thermal shutdown", 50, "The log shows a thermal shutdown — overheating (often a charging/PMIC or heavy wake-lock) can force reboots. Let it cool, charge on a known-good charger."));
        // Low-memory kills are listed only without a panic, because a panic already explains the
        // reboot.
        if (lmk && !panic)
            likely.Add(new("Low-memory kills during boot", 35, "Out-of-memory / lowmemorykiller activity during boot — can indicate a runaway service; often paired with a watchdog reset."));

        // This fallback at 30 applies only when nothing else was inferred for a device that has
        // not booted.
        if (notBooted && likely.Count == 0)
            likely.Add(new("Not booting — cause not pinned from these readings", 30, "Android did not finish booting but the crash logs and storage health are clean here. Likely late-userspace software; try the guided cache-wipe / safe-mode steps, then a system-side reflash keeping data."));

        if (notBooted)
        {
            // This avoids a second no-boot fix when the panic/watchdog branch already added one.
            // It relies on that fix's title starting with "Wipe cache", so renaming that title
            // would produce a duplicate.
            if (!fixes.Any(fx => fx.Title.StartsWith("Wipe cache", StringComparison.Ordinal)))
                fixes.Add(new("Guided no-boot steps (keep data)", "1) Stock recovery › Wipe cache partition. 2) Safe mode (hold Volume Down at boot). 3) Reflash stock SYSTEM side only, keeping userdata. Recover the data read-only first.", true,
                    "Never factory-reset or flash userdata before saving the data."));
        }

        // "No fault" at 0 requires at least one section. Empty output leaves the fault list empty
        // rather than claiming health.
        if (likely.Count == 0 && sections.Count > 0)
            likely.Add(new("No fault found in these readings", 0, "Boot, storage health, power and crash logs look normal. If there is still a problem it is outside what a read-only shell shows."));

        // This scope note is appended after any crash-log note, so it is always the last evidence
        // entry.
        evidence.Add("Read-only triage over the shell: it cannot see inside a locked bootloader, a BootROM/Download mode, or below the OS. GalteNia never writes to or flashes the phone — all fixes are steps the owner performs.");

        // The name falls back in order: the caller's device name, then the eMMC model, then
        // "Device".
        var name = device?.DisplayName ?? Get("emmc_name", kv) ?? "Device";
        // A missing `bc` gives "Shell", "1" gives "Booted", and any other value gives "Recovery /
        // early boot".
        var bootMode = bootCompleted == "1" ? "Booted (adb shell)" : bootCompleted == null ? "Shell" : "Recovery / early boot";

        // Only the faults are re-sorted. The fixes and sections keep the order in which they were
        // added.
        return new DiagnosticReport(name, bootMode, sections, Rank(likely), fixes, evidence, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// OrderByDescending is a stable sort, so faults with equal confidence keep their insertion
    /// order.
    /// </summary>
    private static IReadOnlyList<LikelyFault> Rank(List<LikelyFault> f) => f.OrderByDescending(x => x.ConfidencePercent).ToList();

    /// <summary>
    /// An empty value, or the literal text "null", is treated as absent, so each caller has to
    /// handle only null.
    /// </summary>
    private static string? Get(string k, Dictionary<string, string> d) => d.TryGetValue(k, out var v) && v.Length > 0 && v != "null" ? v : null;
    private static bool TryHex(string s, out int val)
    {
        s = s.Trim();
        // Accepts one or two hex digits, with or without `0x`. For example, "0x0A" gives 10, while
        // "0x101" or "A0B" fail.
        var m = Regex.Match(s, "^(0x)?([0-9A-Fa-f]{1,2})$");
        if (m.Success) { val = Convert.ToInt32(m.Groups[2].Value, 16); return true; }
        val = 0; return false;
    }
    /// <summary>
    /// Bands 1–8 fall to the default and give Ok with wear 0. Band 9 gives wear 1, and band 10 and
    /// above give wear 2.
    /// </summary>
    private static (DiagnosticSeverity, string?, int) LifeBand(int band) => band switch
    {
        0 => (DiagnosticSeverity.Unknown, "Not reported.", 0),
        // Bands are 10% (0x01=0–10% … 0x0A=90–100%); ≥80% used is the warning/critical zone.
        9 => (DiagnosticSeverity.Warning, "About 80–90% of write life used — back up regularly.", 1),
        10 => (DiagnosticSeverity.Critical, "90–100% of the flash's rated write life is used.", 2),
        >= 11 => (DiagnosticSeverity.Critical, "The flash has exceeded its rated write life.", 2),
        _ => (DiagnosticSeverity.Ok, null, 0),
    };
    /// <summary>
    /// Band 3 gives "~20–30% used", band 10 gives "~90–100% used", and band 11 or more gives
    /// "exceeded (&gt;100%)".
    /// </summary>
    private static string LifePct(int band) => band <= 0 ? "unknown" : (band <= 10 ? $"~{(band - 1) * 10}–{band * 10}% used" : "exceeded (>100%)");
    /// <summary>
    /// Only 1, 2 and 3 map to Ok, Warning and Critical. A value of 0, or anything above 3, is
    /// reported as Unknown with wear 0.
    /// </summary>
    private static (DiagnosticSeverity, string?, int) PreEol(int pe) => pe switch
    {
        3 => (DiagnosticSeverity.Critical, "Urgent: the flash is near end of life (≥90% of reserved blocks consumed).", 2),
        2 => (DiagnosticSeverity.Warning, "Warning: 80% of reserved blocks consumed.", 1),
        1 => (DiagnosticSeverity.Ok, null, 0),
        _ => (DiagnosticSeverity.Unknown, "Not reported.", 0),
    };
    /// <summary>
    /// Values without a name, such as 0x00 or 0x04, are shown as raw two-digit hex.
    /// </summary>
    private static string PreEolText(int pe) => pe switch { 0x01 => "Normal (0x01)", 0x02 => "Warning (0x02)", 0x03 => "Urgent (0x03)", _ => $"0x{pe:X2}" };
}
