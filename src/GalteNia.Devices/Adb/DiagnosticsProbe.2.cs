/*
 * Reads a phone's health over the adb shell and turns it into a DiagnosticReport. ReadAsync runs
 * the whole Script batch as one shell call, and Parse splits the output into key=value readings
 * plus a crash-log block between the two marker lines. Parse then builds up to four sections
 * (identity and boot, storage, power and thermal, crash log). Along the way it keeps a 0–2 storage
 * wear score and a set of crash-signature flags. Those drive the likely-fault list and the
 * suggested fixes, which are sorted by confidence at the end. Small helpers map raw hex wear bands
 * to a severity, a message and a wear score.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GalteNia.Core.Common;
using GalteNia.Core.Diagnostics;
using GalteNia.Core.Devices;

namespace GalteNia.Devices.Adb;

/// <summary>
/// Read-only device health probe over the adb <b>shell</b>. It reads Android system properties
/// (<c>getprop</c>), a few storage-health sysfs nodes an unprivileged shell user is allowed to read (<c>/sys/block</c>,
/// <c>/sys/class/power_supply</c>, <c>/sys/class/thermal</c>), and the tail of the kernel/logcat for crash signals — then
/// derives a likely-fault ranking. It never installs anything, drives the agent, writes a file, or flashes: every byte of
/// it is a read, so it is safe in any boot state.
///
/// <para><b>Honest scope of a shell-only diagnosis.</b> A shell-only read can see boot reason, verified-boot/encryption
/// state, storage <i>wear</i> (pre-EOL), battery health, thermal readings and the tail of the crash log — but <b>not</b>
/// a locked bootloader, a BootROM/Download mode, or anything below the OS. The report says so and names what the owner
/// should try next (usually a <i>system-side</i> reflash that keeps the data), never a destructive data wipe.</para>
/// </summary>
public static class DiagnosticsProbe
{
    // One read-only shell batch. Every line is `key=value`; flash-storage wear comes in several shapes depending on the SoC
    // (eMMC exposes pre_eol_info + life_time; UFS exposes a health descriptor), so both are probed and the ones present win.
    // The kernel-log tail is bounded to 40 matching lines and only the crash-signature subset, never the whole log.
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
        "echo dffree=$(df /data 2>/dev/null | tail -n1);" +
        "echo '<<<LOG>>>';" +
        "(cat /proc/last_kmsg 2>/dev/null; cat /sys/fs/pstore/console-ramoops* 2>/dev/null; cat /sys/fs/pstore/dmesg-ramoops* 2>/dev/null) " +
        "| grep -iE 'kernel panic|watchdog|hang_detect|EXT4-fs error|I/O error|mmcblk[0-9].*error|jbd2|Unable to handle|BUG:|thermal.*shutdown|lowmemorykiller|Out of memory' | head -n 40;" +
        "echo '<<<END>>>'";

    /// <summary>Run the probe and parse it into a <see cref="DiagnosticReport"/>.</summary>
    public static async Task<Result<DiagnosticReport>> ReadAsync(AdbClient adb, string serial, MobileDevice? device = null, CancellationToken ct = default)
    {
        // Script goes in as a single sh -c argument, so the whole batch runs in one shell
        // invocation. A failed shell call becomes a Fail result carrying the adb error, and no
        // parsing is attempted.
        var shell = await adb.ShellAsync(serial, ["sh", "-c", Script], ct).ConfigureAwait(false);
        return shell.IsSuccess
            ? Result.Ok(Parse(shell.Value, device))
            : Result.Fail<DiagnosticReport>("Could not read the phone's health over the shell: " + shell.Error);
    }

    /// <summary>Pure: parse <c>key=value</c> probe output into sections and a ranked likely-fault list.</summary>
    public static DiagnosticReport Parse(string? output, MobileDevice? device)
    {
        // Keys compare ordinally, and a repeated key overwrites the earlier value.
        var kv = new Dictionary<string, string>(StringComparer.Ordinal);
        var logLines = new List<string>();
        bool inLog = false;
        // Null output is parsed as empty. Every Get then returns null, so the report has no
        // sections and no faults, only the scope note, with title "Device" and stage "Shell".
        foreach (var raw in (output ?? "").Split('\n'))
        {
            // Carriage returns are stripped so CRLF shell output still matches the marker lines
            // and values do not end in a stray \r.
            var line = raw.Replace("\r", "");
            // The markers switch between key=value mode and log mode. Lines after <<<END>>> go
            // back to key=value parsing.
            if (line.Trim() == "<<<LOG>>>") { inLog = true; continue; }
            if (line.Trim() == "<<<END>>>") { inLog = false; continue; }
            // Inside the log block, each non-blank line is kept trimmed, even if it contains '='.
            if (inLog) { if (line.Trim().Length > 0) logLines.Add(line.Trim()); continue; }
            int eq = line.IndexOf('=');
            // The split is at the first '=', so values may contain '=' ("fp=a=b" gives key fp,
            // value "a=b"). Lines with no '=' or a leading '=' are ignored.
            if (eq > 0) kv[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }

        var sections = new List<DiagnosticSection>();
        var faults = new List<LikelyFault>();
        var fixes = new List<SuggestedFix>();
        var notes = new List<string>();

        // ---- Identity & boot ----
        var idRows = new List<DiagnosticItem>();
        // Get is the local function at the end of Parse. It returns null for a missing key, an
        // empty value or the literal "null", so each row appears only when the phone reported
        // something.
        string? fp = Get("fp");
        if (fp != null) idRows.Add(new DiagnosticItem("Build fingerprint", fp, DiagnosticSeverity.Info));

        string? bootCompleted = Get("bc");
        // ro.boot.bootreason is preferred, and sys.boot.reason is used only when the first is
        // absent.
        string? bootReason = Get("br") ?? Get("abr");
        // A missing bc leaves notBooted false, so an output without getprop values never triggers
        // the no-boot fault or the guided steps.
        bool notBooted = bootCompleted != null && bootCompleted != "1";
        if (bootCompleted != null)
            idRows.Add(new DiagnosticItem("Boot completed", bootCompleted == "1" ? "Yes" : "No",
                bootCompleted == "1" ? DiagnosticSeverity.Ok : DiagnosticSeverity.Critical,
                bootCompleted == "1" ? null : "Android has not finished booting — this shell is a recovery/early stage."));
        // Any case-insensitive match marks the reason as a Warning; for example "kernel_panic"
        // matches "panic". Every other reason is Info.
        if (bootReason != null)
            idRows.Add(new DiagnosticItem("Last boot reason", bootReason,
                Regex.IsMatch(bootReason, @"watchdog|panic|hw_reset|kernel|oemerror", RegexOptions.IgnoreCase) ? DiagnosticSeverity.Warning : DiagnosticSeverity.Info));

        string? cs = Get("cs");
        // Only the two exact values "encrypted" and "unencrypted" rate Ok; any other state is
        // shown as Info.
        if (cs != null) idRows.Add(new DiagnosticItem("Encryption state", cs, cs is "encrypted" or "unencrypted" ? DiagnosticSeverity.Ok : DiagnosticSeverity.Info));
        string? vbs = Get("vbs");
        // Only "green" rates Ok. "orange" is still Info but gets the unlocked-bootloader note.
        if (vbs != null) idRows.Add(new DiagnosticItem("Verified boot", vbs, vbs == "green" ? DiagnosticSeverity.Ok : DiagnosticSeverity.Info,
            vbs == "orange" ? "Bootloader is unlocked (owner-authorised unsigned code)." : null));

        // A section is added only when it has rows. The final "No fault found" check depends on
        // that count.
        if (idRows.Count > 0) sections.Add(new DiagnosticSection("Identity & boot", idRows));

        // ---- Storage health ----
        var store = new List<DiagnosticItem>();
        // Each storage source raises worn through Math.Max, so the worst source wins whatever
        // order the sources are read in.
        int worn = 0; // 0 none, 1 warning, 2 urgent/exceeded

        string? model = Get("emmc_name");
        if (model != null) store.Add(new DiagnosticItem("eMMC model", model, DiagnosticSeverity.Info));

        string? life = Get("emmc_life");
        if (life != null)
        {
            // life_time can hold several hex bytes; every "0x" followed by two hex digits is
            // parsed and the largest wins. Example: "0x01 0x0A" gives [1, 10], worst 10, Critical,
            // worn 2, shown as "~90–100% used (band 0x0A)".
            var ets = Regex.Matches(life, @"0x([0-9A-Fa-f]{2})").Select(m => Convert.ToInt32(m.Groups[1].Value, 16)).ToList();
            if (ets.Count > 0)
            {
                int worst = ets.Max();
                var (lifeSev, lifeText, lifeWear) = LifeBand(worst);
                worn = Math.Max(worn, lifeWear);
                store.Add(new DiagnosticItem("eMMC life used", $"{LifePct(worst)} (band 0x{worst:X2})", lifeSev, lifeText));
            }
        }

        string? preEol = Get("emmc_preeol");
        // TryHex accepts only one or two hex digits with an optional 0x, so longer or non-hex text
        // drops the row entirely.
        if (preEol != null && TryHex(preEol, out int pe))
        {
            var (peSev, peText, peWear) = PreEol(pe);
            worn = Math.Max(worn, peWear);
            store.Add(new DiagnosticItem("eMMC pre-EOL", PreEolText(pe), peSev, peText));
        }

        foreach (var (key, label) in new[] { ("ufs_lta", "UFS life (A)"), ("ufs_ltb", "UFS life (B)") })
        {
            string? v = Get(key);
            // UFS bands of 0 are skipped here. An eMMC band 0x00 instead reaches LifeBand and
            // shows "Not reported".
            if (v != null && TryHex(v, out int band) && band > 0)
            {
                var (utSev, utText, utWear) = LifeBand(band);
                worn = Math.Max(worn, utWear);
                store.Add(new DiagnosticItem(label, $"{LifePct(band)} (band 0x{band:X2})", utSev, utText));
            }
        }
        string? ufsEol = Get("ufs_eol");
        // As with the UFS life bands, an EOL value of 0 adds no row.
        if (ufsEol != null && TryHex(ufsEol, out int ue) && ue > 0)
        {
            var (uSev, uText, uWear) = PreEol(ue);
            worn = Math.Max(worn, uWear);
            store.Add(new DiagnosticItem("UFS EOL", PreEolText(ue), uSev, uText));
        }

        string? df = Get("dffree");
        if (df != null)
        {
            // df line: Filesystem 1024-blocks Used Available Use% Mounted-on → take the column before the percentage.
            var parts = df.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Finds the first token ending in '%'. If that token is missing or is the first one,
            // there is no preceding column and no row is added.
            int pct = Array.FindIndex(parts, t => t.EndsWith('%'));
            string? usedPct = pct >= 1 ? parts[pct - 1] : null;
            if (usedPct != null) store.Add(new DiagnosticItem("/data free", usedPct + "", DiagnosticSeverity.Info));
        }

        if (store.Count > 0) sections.Add(new DiagnosticSection("Storage health", store));

        // ---- Power & thermal ----
        var pow = new List<DiagnosticItem>();
        string? cap = Get("bat_cap");
        // A non-numeric level fails TryParse and rates Ok. A level of 4 gives "4%", a Warning and
        // the charge-first note.
        if (cap != null) pow.Add(new DiagnosticItem("Battery level", cap + "%", int.TryParse(cap, out int c) && c < 5 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok,
            int.TryParse(cap, out int c2) && c2 < 5 ? "Very low — charge before diagnosing a no-boot." : null));
        string? health = Get("bat_health");
        // Battery health rates Ok for "Good" (any case) or the literal "2"; any other text rates
        // Warning.
        if (health != null) pow.Add(new DiagnosticItem("Battery health", health, health.Equals("Good", StringComparison.OrdinalIgnoreCase) || health == "2" ? DiagnosticSeverity.Ok : DiagnosticSeverity.Warning));
        string? bt = Get("bat_temp");
        // The reading is taken in tenths of a degree: 480 shows "48.0 °C" and reaches the Warning
        // threshold.
        if (bt != null && int.TryParse(bt, out int temp)) pow.Add(new DiagnosticItem("Battery temp", $"{temp / 10.0:0.0} °C", temp >= 480 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok));
        string? th = Get("thermal");
        if (th != null && int.TryParse(th, out int thv))
        {
            // Readings above 1000 are scaled by 1/1000, so 45000 shows as 45.0 °C while 45 stays
            // 45.0 °C. Both are below the 70 °C warning.
            double celsius = thv > 1000 ? thv / 1000.0 : thv;
            pow.Add(new DiagnosticItem("Hottest sensor", $"{celsius:0.0} °C", celsius >= 70 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok,
                celsius >= 70 ? "Running hot — a thermal shutdown can cause boot loops." : null));
        }
        if (pow.Count > 0) sections.Add(new DiagnosticSection("Power & thermal", pow));

        // ---- Crash log ----
        bool panicSeen = logLines.Any(l => Regex.IsMatch(l, "kernel panic|Unable to handle|BUG:", RegexOptions.IgnoreCase));
        bool watchdogSeen = logLines.Any(l => Regex.IsMatch(l, "watchdog|hang_detect", RegexOptions.IgnoreCase));
        bool fsSeen = logLines.Any(l => Regex.IsMatch(l, "EXT4-fs error|jbd2|I/O error|mmcblk[0-9].*error", RegexOptions.IgnoreCase));
        bool thermalSeen = logLines.Any(l => Regex.IsMatch(l, "thermal.*shutdown", RegexOptions.IgnoreCase));
        bool lmkSeen = logLines.Any(l => Regex.IsMatch(l, "lowmemorykiller|Out of memory", RegexOptions.IgnoreCase));

        // Only the first 12 lines are displayed, each cut to 160 characters plus an ellipsis. A
        // line rates Warning if it matches panic, error, watchdog or BUG.
        if (logLines.Count > 0)
            sections.Add(new DiagnosticSection("Crash log (read-only)", logLines.Take(12).Select(l => new DiagnosticItem("log", l.Length > 160 ? l[..160] + "…" : l,
                Regex.IsMatch(l, "panic|error|watchdog|BUG", RegexOptions.IgnoreCase) ? DiagnosticSeverity.Warning : DiagnosticSeverity.Info)).ToList()));
        else if (bootCompleted != null) // shell was up but kernel log is empty → say reboot-loop logs are gone, not that there's no fault
            notes.Add("No kernel crash log was retained (last_kmsg / pstore empty) — a clean reboot leaves none, so this alone is not a fault.");

        // ---- Likely-fault ranking ----
        if (worn == 2)
        {
            // Urgent wear gives an 85% fault plus a backup-first fix. Elevated wear gives a 55%
            // fault and no fix.
            faults.Add(new LikelyFault("Storage (flash) is worn out or failing", 85,
                "The eMMC/UFS chip reports it is at or past its rated write life (pre-EOL urgent / life band 0x0A–0x0B). Worn flash causes corruption, random reboots and read failures, and it gets worse."));
            fixes.Add(new SuggestedFix("Back up now — the storage is failing", "Copy everything off the phone immediately while it still reads. In GalteNia: run a scan and Save to PC. Do not keep using the phone; writes accelerate the wear. The chip cannot be repaired — plan a device replacement.",
                RequiresOwnerAction: true, OwnerAdvice: "If the phone will not boot, image it read-only now; a failing chip can stop responding at any time."));
        }
        else if (worn == 1)
        {
            faults.Add(new LikelyFault("Storage is wearing (watch)", 55, "The flash reports elevated wear (pre-EOL warning / life band ~0x0A). Not failing yet, but back up regularly and watch for corruption."));
        }

        if (fsSeen)
        {
            // Corruption is 75%, or 70% when storage is also urgently worn. Either way it ranks
            // below the 85% wear fault.
            faults.Add(new LikelyFault("/data file-system corruption", worn == 2 ? 70 : 75, "The kernel log shows EXT4/JBD2/I-O errors on the data partition. The file system is damaged — often why the phone boot-loops after an interrupted write or a failing sector."));
            fixes.Add(new SuggestedFix("Recover the data read-only, then repair via stock recovery", "First image/scan /data read-only in GalteNia so nothing is lost. The owner can then try Settings or stock recovery; a factory data reset clears the corruption but ERASES everything — recover first.",
                RequiresOwnerAction: true, OwnerAdvice: "Do NOT factory reset before the data is saved — it is unrecoverable afterwards."));
        }

        if (panicSeen || watchdogSeen)
        {
            // Seeing both panic and watchdog gives 70%, one of them 60%. When both appear, the
            // title and text use the panic wording.
            int conf = panicSeen && watchdogSeen ? 70 : 60;
            faults.Add(new LikelyFault(panicSeen ? "Kernel panic on boot (software)" : "Service watchdog reboot (software)", conf,
                panicSeen ? "A kernel panic is logged — a driver/kernel fault, usually software (bad OTA, incompatible mod), not dead hardware if reads are otherwise clean." : "A watchdog/hang_detect reset is logged — a system service hung during boot. Classic interrupted-OTA / system-side corruption; data is usually intact."));
            fixes.Add(new SuggestedFix("Wipe cache, try safe mode, or reflash system-side (keep data)",
                "1) Boot to stock recovery and Wipe cache partition (safe, keeps data). 2) Hold Volume Down during boot for Safe mode (disables third-party apps). 3) If it still loops, reflash the matching stock firmware's SYSTEM side only (not userdata) — the owner does this with the OEM tool.",
                RequiresOwnerAction: true, OwnerAdvice: "Keep userdata: never pick 'wipe data/factory reset' or flash the userdata/metadata partitions if you want the files."));
        }

        if (thermalSeen)
            faults.Add(new LikelyFault("Thermal shutdown", 50, "The log shows a thermal shutdown — overheating (often a charging/PMIC or heavy wake-lock) can force reboots. Let it cool, charge on a known-good charger."));

        // Low-memory activity is reported only when no panic was seen.
        if (lmkSeen && !panicSeen)
            faults.Add(new LikelyFault("Low-memory kills during boot", 35, "Out-of-memory / lowmemorykiller activity during boot — can indicate a runaway service; often paired with a watchdog reset."));

        // This 30% fallback is added only when the phone did not boot and no other fault was
        // found.
        if (notBooted && faults.Count == 0)
            faults.Add(new LikelyFault("Not booting — cause not pinned from these readings", 30, "Android did not finish booting but the crash logs and storage health are clean here. Likely late-userspace software; try the guided cache-wipe / safe-mode steps, then a system-side reflash keeping data."));

        if (notBooted)
        {
            // The title prefix check stops the guided steps from repeating the "Wipe cache…" fix
            // added in the panic/watchdog branch. Renaming that fix's title would cause both to
            // appear.
            if (!fixes.Any(fx => fx.Title.StartsWith("Wipe cache", StringComparison.Ordinal)))
                fixes.Add(new SuggestedFix("Guided no-boot steps (keep data)", "1) Stock recovery › Wipe cache partition. 2) Safe mode (hold Volume Down at boot). 3) Reflash stock SYSTEM side only, keeping userdata. Recover the data read-only first.", RequiresOwnerAction: true, OwnerAdvice: "Never factory-reset or flash userdata before saving the data."));
        }

        // The zero-confidence "no fault" entry requires at least one section, so an empty readout
        // never claims the phone is fine.
        if (faults.Count == 0 && sections.Count > 0)
            faults.Add(new LikelyFault("No fault found in these readings", 0, "Boot, storage health, power and crash logs look normal. If there is still a problem it is outside what a read-only shell shows."));

        // The scope note is always appended after any crash-log note.
        notes.Add("Read-only triage over the shell: it cannot see inside a locked bootloader, a BootROM/Download mode, or below the OS. GalteNia never writes to or flashes the phone — all fixes are steps the owner performs.");

        // The title falls back from the device's display name, to the eMMC model, to "Device".
        string title = device?.DisplayName ?? Get("emmc_name") ?? "Device";
        // "1" means booted, a missing bc means plain shell, and any other value means recovery or
        // early boot.
        string stage = bootCompleted == "1" ? "Booted (adb shell)" : bootCompleted == null ? "Shell" : "Recovery / early boot";
        // Rank sorts by confidence, highest first. OrderByDescending is stable, so faults with
        // equal confidence keep the order they were added.
        return new DiagnosticReport(title, stage, sections, Rank(faults), fixes, notes, DateTimeOffset.UtcNow);

        // Treating an empty value or "null" as missing makes every Get caller skip that reading.
        string? Get(string k) => kv.TryGetValue(k, out var v) && v.Length > 0 && v != "null" ? v : null;
    }

    /// <summary>
    /// Returns a new sorted list and leaves the input list unchanged.
    /// </summary>
    private static IReadOnlyList<LikelyFault> Rank(List<LikelyFault> f) => f.OrderByDescending(x => x.ConfidencePercent).ToList();
    private static bool TryHex(string s, out int val)
    {
        s = s.Trim();
        // "0x03" and "3" both give 3, while "0x103" or "3a3" fail and leave val at 0.
        var m = Regex.Match(s, @"^(0x)?([0-9A-Fa-f]{1,2})$");
        if (m.Success) { val = Convert.ToInt32(m.Groups[2].Value, 16); return true; }
        val = 0; return false;
    }
    // eMMC life band 0x01..0x0A (0xA = 90–100%); 0x0B = exceeded. Returns severity, warning text, and a wear score (0/1/2).
    private static (DiagnosticSeverity sev, string? text, int wear) LifeBand(int band) => band switch
    {
        0 => (DiagnosticSeverity.Unknown, "Not reported.", 0),
        >= 11 => (DiagnosticSeverity.Critical, "The flash has exceeded its rated write life.", 2),
        10 => (DiagnosticSeverity.Critical, "90–100% of the flash's rated write life is used.", 2),
        9 => (DiagnosticSeverity.Warning, "About 80–90% of write life used — back up regularly.", 1),
        _ => (DiagnosticSeverity.Ok, null, 0),
    };
    /// <summary>
    /// Band n reads as ~(n−1)·10 to n·10 percent: band 3 gives "~20–30% used", 11 and above
    /// "exceeded (&gt;100%)", and 0 or below "unknown".
    /// </summary>
    private static string LifePct(int band) => band <= 0 ? "unknown" : band >= 11 ? "exceeded (>100%)" : $"~{(band - 1) * 10}–{band * 10}% used";
    /// <summary>
    /// 3 gives Critical with wear 2, 2 gives Warning with wear 1, and 1 gives Ok. Every other value
    /// is Unknown with wear 0, so it never raises worn.
    /// </summary>
    private static (DiagnosticSeverity sev, string? text, int wear) PreEol(int pe) => pe switch
    {
        3 => (DiagnosticSeverity.Critical, "Urgent: the flash is near end of life (≥90% of reserved blocks consumed).", 2),
        2 => (DiagnosticSeverity.Warning, "Warning: 80% of reserved blocks consumed.", 1),
        1 => (DiagnosticSeverity.Ok, null, 0),
        _ => (DiagnosticSeverity.Unknown, "Not reported.", 0),
    };
    /// <summary>
    /// Values other than 1–3 are shown as two-digit hex, e.g. 5 gives "0x05".
    /// </summary>
    private static string PreEolText(int pe) => pe switch { 3 => "Urgent (0x03)", 2 => "Warning (0x02)", 1 => "Normal (0x01)", _ => $"0x{pe:X2}" };
}
