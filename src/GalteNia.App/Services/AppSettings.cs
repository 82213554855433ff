using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteNia.App.Services;

/// <summary>The user's settings, kept as JSON in the local application data folder.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Enums are stored by name, so Theme keeps its meaning if AppTheme's members are reordered.
    /// The file is indented so it can be read by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Where the recovered files go.</summary>
    public string OutputDirectory { get; set; } = RecoveryFolder.Default;
    public string ThirdPartyToolsDir { get; set; } = Path.Combine(AppContext.BaseDirectory, "tools", "third-party");
    /// <summary>
    /// Empty means no custom agent, and EffectiveCompanionApk then falls back to the bundled one.
    /// </summary>
    public string CompanionApkPath { get; set; } = "";

    /// <summary>Trust check: fingerprint every recovered file and write a signed manifest. Off skips the work at the end of a collection — for the plenty of jobs that need no proof.</summary>
    public bool HashArtifacts { get; set; } = true;

    /// <summary>Interface language code. Settings files written before this existed simply don't carry the field and keep
    /// the English default.</summary>
    public string Language { get; set; } = "en";

    /// <summary>Write an HTML report for each recovery.</summary>
    public bool WriteHtmlReport { get; set; } = true;

    /// <summary>Write a spreadsheet of the recovered records for each recovery.</summary>
    public bool WriteRecordSpreadsheet { get; set; } = true;

    /// <summary>Measured seconds of each recovery category under each transport on this machine — feeds the "about N minutes left"
    /// estimates. Outer key: transport name. Absent until a recovery has actually run; old settings files deserialize to an empty map.</summary>
    public Dictionary<string, Dictionary<string, double>> StageSeconds { get; set; } = new();

    public bool OpenFolderAfterRecovery { get; set; } = true;
    /// <summary>Take the MRP-Agent off the phone once its data has been collected.</summary>
    public bool RemoveAgentAfterCollect { get; set; } = true;

    /// <summary>Set once the one-time default for removing the agent after a collection has been applied. <c>null</c> reads as not applied yet.</summary>
    public bool? AgentRemovedWhenDone { get; set; }

    /// <summary>Put the MRP-Agent on the phone when it's plugged in, anticipating it being needed — the agent reads the phone
    /// through the app itself, which gets many more files back than an open drive does.</summary>
    public bool AutoPrepareAgent { get; set; } = true;

    /// <summary>Check for a newer release when the program starts.</summary>
    public bool CheckForUpdatesOnStart { get; set; } = true;

    /// <summary>Set once the one-time default for preparing the agent automatically has been applied. <c>null</c> = not yet applied.</summary>
    public bool? AgentAutoTurnedOn { get; set; }

    /// <summary>Set once the one-time default for leaving the agent in place after a collection has been applied. <c>null</c> = not yet applied.</summary>
    public bool? AgentStaysTurnedOn { get; set; }

    /// <summary>When the trial period started.</summary>
    public DateTimeOffset? TrialStartedUtc { get; set; }

    /// <summary>Set once the one-time default for fingerprinting recovered files has been applied. <c>null</c> = not yet applied.</summary>
    public bool? HashTurnedOn { get; set; }

    public int MaxConcurrentScans { get; set; } = 4;
    public AppTheme Theme { get; set; }
    public bool OnboardingCompleted { get; set; } = false;

    /// <summary>The guided tour runs once, the first item after setup; it can be replayed, never repeated automatically.</summary>
    public bool TourDone { get; set; }

    public bool RecoveryFolderConfirmed { get; set; }

    /// <summary>Machine-readable result summary beside the other result files. Off by default.</summary>
    public bool WriteJsonReport { get; set; } = false;

    /// <summary>A printable summary beside the other result files. Off by default.</summary>
    public bool WritePdfReport { get; set; } = false;

    /// <summary>Off by default: the detailed per-file records are for investigators, available by request.</summary>
    public bool WriteRecordPdfs { get; set; } = false;

    /// <summary>The agent APK shipped beside the executable (<see cref="EffectiveCompanionApk"/> says which one is actually used).</summary>
    public static string BundledCompanionApk => Path.Combine(AppContext.BaseDirectory, "Companion", "GalteNiaCompanion.apk");

    public string EffectiveCompanionApk
    {
        get
        {
            // A custom path to a file that no longer exists also falls back. The result is empty
            // when neither file exists.
            if (File.Exists(CompanionApkPath)) return CompanionApkPath;
            return File.Exists(BundledCompanionApk) ? BundledCompanionApk : "";
        }
    }

    public static string AppDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNiaPro");

    static string FilePath => Path.Combine(AppDataDirectory, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding JSON null yields defaults. Fields absent from an older file keep
                // their initializers.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOpts) ?? new AppSettings();
                // Each one-time default is applied once and recorded, so a later choice by the user is never overridden.
                bool migrated = false;
                if (loaded.AgentAutoTurnedOn != true) { loaded.AutoPrepareAgent = true; loaded.AgentAutoTurnedOn = true; migrated = true; }
                // Order matters here. When this default and the next are both unapplied in one
                // load, the next one runs last and RemoveAgentAfterCollect ends true.
                if (loaded.AgentStaysTurnedOn != true) { if (loaded.AgentRemovedWhenDone != true) loaded.RemoveAgentAfterCollect = false; loaded.AgentStaysTurnedOn = true; migrated = true; }
                if (loaded.AgentRemovedWhenDone != true) { loaded.RemoveAgentAfterCollect = true; loaded.AgentRemovedWhenDone = true; migrated = true; }
                if (loaded.HashTurnedOn != true) { loaded.HashArtifacts = true; loaded.HashTurnedOn = true; migrated = true; }
                // Settings still pointing at the old default folder move to the new default.
                if (string.Equals(Path.TrimEndingDirectorySeparator(loaded.OutputDirectory), Path.TrimEndingDirectorySeparator(RecoveryFolder.OldDefault), StringComparison.OrdinalIgnoreCase))
                { loaded.OutputDirectory = RecoveryFolder.Default; migrated = true; }
                // The file is written back only when something changed, so an ordinary start
                // doesn't rewrite it. If the save fails, the same defaults are reapplied on the
                // next load.
                if (migrated) loaded.Save();
                return loaded;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // A missing, unreadable or malformed file gives plain defaults. Nothing is written, and a
        // bad file stays in place until the next Save.
        return new AppSettings { AgentAutoTurnedOn = true, AgentStaysTurnedOn = true, AgentRemovedWhenDone = true, HashTurnedOn = true };
    }

    public bool Save()
    {
        try
        {
            // This is a no-op when the folder exists, but it is needed before the very first save.
            Directory.CreateDirectory(AppDataDirectory);
            // The settings go to a temporary file that is then moved over settings.json. An
            // interrupted write therefore leaves the previous settings whole, not a truncated file
            // that Load would discard for defaults.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
            File.Move(tmp, FilePath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
