using System.Security.Cryptography;
using System.Text.Json;

namespace GalteNia.App.Services;

/// <summary>
/// A record of the trial clock that is kept apart from the settings file.
/// </summary>
///
/// <list type="number">
///   <item>
///     <description>
///     <b>A high-water mark.</b> The latest moment this machine has been seen
///     by the app is remembered. A "now" more than a day before it is
///     reported as a clock that was set back.
///     </description>
///   </item>
///   <item>
///     <description>
///     <b>Two places to write it.</b> The file under <c>%LOCALAPPDATA%</c>,
///     and the per-user registry. Both are read at start, and the values
///     from the two are merged.
///     </description>
///   </item>
/// </list>
/// <para>
/// Both copies are DPAPI ciphertext bound to the current Windows account,
/// so they cannot be edited by hand.
/// </para>
public sealed class LicenseGuard
{
    /// <summary>
    /// The per-user registry key that holds the second copy.
    /// </summary>
    private const string RegistryKeyPath = @"Software\DravoVia\GalteNiaPro";
    private const string RegistryValue = "ls";

    /// <summary>
    /// Bound into the protection so a blob protected for another purpose
    /// under the same DPAPI user key cannot be read as this one.
    /// </summary>
    private static readonly byte[] Entropy = "GalteNiaPro|license-state|v1"u8.ToArray();

    /// <summary>Clock differences of up to a day are not treated as the clock being set back.</summary>
    private static readonly TimeSpan Tolerance = TimeSpan.FromDays(1);

    private readonly string _file;
    private State _state;

    public LicenseGuard(string? file = null)
    {
        _file = file ?? Path.Combine(AppSettings.AppDataDirectory, "license-state.bin");

        // The higher watermark wins (a stale file must not shadow a fresher
        // registry value), and so does the earlier start date (rewinding the
        // anchor would *extend* a trial).
        var fromFile = Unseal(ReadFile());
        // Only the default location also reads the registry, so a guard pointed at its own file
        // never merges in the app's real registry copy.
        var fromRegistry = file is null ? Unseal(ReadRegistry()) : null;
        // With neither copy readable, the mark starts at MinValue, so ClockSetBack is false on a
        // first run and the first Touch sets the real mark.
        _state = new State(
            Max(fromFile?.LastSeenUtc, fromRegistry?.LastSeenUtc) ?? DateTimeOffset.MinValue,
            Min(fromFile?.TrialStartedUtc, fromRegistry?.TrialStartedUtc));
    }

    /// <summary>The highest "now" this machine has demonstrably had.</summary>
    public DateTimeOffset LastSeenUtc => _state.LastSeenUtc;

    /// <summary>The earliest trial start recorded in either copy.</summary>
    public DateTimeOffset? TrialStartedUtc => _state.TrialStartedUtc;

    /// <summary>Where <paramref name="now"/> is too early for the clock to be believed.</summary>
    public bool ClockSetBack(DateTimeOffset now) => now + Tolerance < _state.LastSeenUtc;

    /// <summary>
    /// Advances the high-water mark (a no-op - and no disk write - unless
    /// <paramref name="now"/> is new).
    /// </summary>
    public void Touch(DateTimeOffset now)
    {
        // An equal or earlier "now" changes nothing, so the mark only ever rises and a set-back
        // clock cannot lower it.
        if (now <= _state.LastSeenUtc)
        {
            return;
        }
        _state = _state with { LastSeenUtc = now };
        Save();
    }

    /// <summary>
    /// Records when the trial was started. An anchor already on file is only
    /// ever moved earlier, never later.
    /// </summary>
    public void RecordTrialStart(DateTimeOffset start)
    {
        // A start equal to or later than the one held is ignored. Example: a held start of the 1st
        // and a new one of the 3rd keeps the 1st.
        if (_state.TrialStartedUtc is { } existing && existing <= start)
        {
            return;
        }
        _state = _state with { TrialStartedUtc = start };
        Save();
    }

    private void Save()
    {
        byte[] blob;
        try
        {
            // If DPAPI cannot protect the state, neither copy is written. The new value then lives
            // only in memory until the next successful Save.
            blob = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(_state), Entropy,
                DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // The whole blob is overwritten each time; the file never holds partial state from an
            // earlier write.
            File.WriteAllBytes(_file, blob);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still try the registry copy below - the two fail independently.
        }

        // A test may point the guard at a file of its own; the registry stays
        // the app's, because HKCU cannot be redirected the same way.
        if (_file != Path.Combine(AppSettings.AppDataDirectory, "license-state.bin"))
        {
            return;
        }

        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            key.SetValue(RegistryValue, blob, Microsoft.Win32.RegistryValueKind.Binary);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Locked-down profile / redirected HKCU - the file copy survives.
        }
    }

    private byte[]? ReadFile()
    {
        try
        {
            return File.Exists(_file) ? File.ReadAllBytes(_file) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static byte[]? ReadRegistry()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            // GetValue hands a binary value back as byte[] - and may hand back
            // null, a string, or nothing at all.
            return key?.GetValue(RegistryValue) as byte[];
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static State? Unseal(byte[]? blob)
    {
        // Empty blobs and blobs over 4096 bytes are dropped before Unprotect; a state record is
        // far smaller than that.
        if (blob is null or { Length: <= 0 or > 4096 })
        {
            return null;
        }
        try
        {
            var plain = ProtectedData.Unprotect(blob, Entropy,
                DataProtectionScope.CurrentUser);
            // A null JSON literal deserializes to null and counts as a missing copy.
            return JsonSerializer.Deserialize<State>(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // A foreign, truncated, or differently-entropied blob is ignored
            // rather than fatal - the other copy may still be good.
            return null;
        }
    }

    /// <summary>
    /// A null side means "no copy", not "smaller". It never wins over a real date, and two nulls
    /// give null.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null ? a : (a.Value > b.Value ? a : b);

    /// <summary>
    /// Same null rule as Max. The earliest recorded start wins, so losing one copy cannot move the
    /// trial later.
    /// </summary>
    private static DateTimeOffset? Min(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null ? a : (a.Value < b.Value ? a : b);

    private sealed record State(DateTimeOffset LastSeenUtc, DateTimeOffset? TrialStartedUtc);
}
