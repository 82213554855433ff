using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteNia.App.Services;

/// <summary>
/// User preferences, persisted as JSON under the per-user app data folder.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Where recoveries land.</summary>
    public string OutputDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalteNia", "Output");

    /// <summary>Where third-party tool binaries are looked for.</summary>
    public string ThirdPartyToolsDir { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "tools", "third-party");

    /// <summary>
    /// Left at the default false, so artifact hashing is off unless the user turns it on.
    /// </summary>
    public bool HashArtifacts { get; set; }
    public bool WriteHtmlReport { get; set; } = true;
    public bool WriteJsonReport { get; set; } = false;
    public bool WritePdfReport { get; set; }
    public bool OpenFolderAfterRecovery { get; set; } = true;

    /// <summary>Clean up automatically once a device read has finished (on by default).</summary>
    public bool RemoveAgentAfterCollect { get; set; } = true;

    /// <summary>Path to a custom companion APK. Empty = bundled version.</summary>
    public string CompanionApkPath { get; set; } = "";

    /// <summary>The companion APK shipped with the program.</summary>
    public static string BundledCompanionApk =>
        Path.Combine(AppContext.BaseDirectory, "Companion", "GalteNiaCompanion.apk");

    /// <summary>The custom APK if it exists, else the bundled one if it exists, else empty.</summary>
    public string EffectiveCompanionApk =>
        File.Exists(CompanionApkPath) ? CompanionApkPath
        : File.Exists(BundledCompanionApk) ? BundledCompanionApk
        : "";

    /// <summary>On by default.</summary>
    public bool AutoPrepareAgent { get; set; } = true;

    /// <summary>Concurrency cap for the multi-container scan queue.</summary>
    public int MaxConcurrentScans { get; set; } = 4;

    public bool CheckForUpdatesOnStart { get; set; } = true;
    /// <summary>
    /// Stored as a plain string and not checked here against the languages the UI offers.
    /// </summary>
    public string Language { get; set; } = "en";

    /// <summary>The first-run setup guide has been shown and acknowledged.</summary>
    public bool OnboardingCompleted { get; set; }

    /// <summary>This install has been through the app's own UI tour (separate from OnboardingCompleted).</summary>
    public bool TourDone { get; set; }

    public bool RecoveryFolderConfirmed { get; set; }
    /// <summary>
    /// Saved by name, not by number, through JsonStringEnumConverter.
    /// </summary>
    public AppTheme Theme { get; set; }
    /// <summary>Start of the trial clock. Null means "not tracked yet".</summary>
    public DateTimeOffset? TrialStartedUtc { get; set; }

    /// <summary>Per-user settings directory.</summary>
    public static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNiaPro");

    /// <summary>
    /// settings.json sits under LocalApplicationData, so each Windows user has a separate copy.
    /// </summary>
    private static string FilePath => Path.Combine(AppDataDirectory, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A file holding JSON null deserializes to null and falls back to the defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOpts) ?? new AppSettings();
        }
        // A corrupt settings file must never stop the app from starting; the next save rewrites it.
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // Also reached when no file exists yet, for example on first start.
        return new AppSettings();
    }

    public bool Save()
    {
        // Persistence is best-effort: an unwritable profile folder must never take the app down with
        // it. Failure is reported to the caller.
        try
        {
            Directory.CreateDirectory(AppDataDirectory);
            // The temp file is in the same folder as the target, so the move is a rename rather
            // than a copy across volumes.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
            File.Move(tmp, FilePath, overwrite: true); // atomic replace — never leaves a half-written settings.json
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Shared by Load and Save so enums and layout are read the same way they are written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
