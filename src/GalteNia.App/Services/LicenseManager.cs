using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.App.Localization;

namespace GalteNia.App.Services;

public sealed partial class LicenseManager : ObservableObject
{
    public const int TrialDays = 30;

    /// <summary>
    /// One client is shared by every activation. Its 30-second timeout bounds each online attempt.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private readonly ILicenseService _licenses;
    private readonly AppSettings _settings;

    /// <summary>
    /// A record of the trial clock kept apart from the settings file: see
    /// <see cref="LicenseGuard"/>. Set the system date back and the trial
    /// notices it happened.
    /// </summary>
    private readonly LicenseGuard _guard = new();

    /// <summary>
    /// Whether the current "now" is too early to believe - which also
    /// overrides a stored <i>licence key</i>. A key declares its own expiry,
    /// and that expiry is computed against "now"; left alone, setting the
    /// clock back a year revives a licence that has run out.
    /// </summary>
    private bool _clockSetBack;

    public LicenseManager(ILicenseService licenses, AppSettings settings)
    {
        _licenses = licenses;
        _settings = settings;
        Load();
    }

    private static string LicensePath =>
        Path.Combine(AppSettings.AppDataDirectory, "license.key");

    /// <summary>
    /// When the trial started: the earlier of the start recorded in the
    /// settings file and the one kept by the guard.
    /// </summary>
    public DateTimeOffset? TrialStarted
    {
        get
        {
            // Nulls are filtered first, so FirstOrDefault yields null only when neither source has
            // a start. Otherwise it returns the earliest one.
            var candidates = new DateTimeOffset?[] { _settings.TrialStartedUtc, _guard.TrialStartedUtc };
            return candidates.Where(d => d is not null).OrderBy(d => d!.Value).FirstOrDefault();
        }
    }

    /// <summary>
    /// Null while no trial has begun. Otherwise 30 days after the start, for example a start of 1
    /// March 09:00 ends on 31 March 09:00.
    /// </summary>
    public DateTimeOffset? TrialEnds => TrialStarted?.AddDays(TrialDays);

    /// <summary>
    /// Once a start is on record in either place, a trial cannot be offered again.
    /// </summary>
    public bool CanStartTrial => TrialStarted is null && State != LicenseState.Licensed;

    public string MachineCode => _licenses.MachineCode;

    public Result<string> CreateActivationRequest(string licenseKey)
    {
        // The version is sent as three parts, for example "2.4.1". "1.0.0" is used when the
        // assembly has no version.
        var request = _licenses.CreateActivationRequest(licenseKey,
            typeof(LicenseManager).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        if (!request.IsSuccess)
        {
            return Result.Fail<string>(Loc.T(
                "This license key is not valid. Check it against your purchase e-mail (letters and numbers only, no O, I, 0 or 1)."));
        }
        return request;
    }

    /// <summary>
    /// Sends the activation request for <paramref name="licenseKey"/> to the
    /// activation server (or to the one named by <c>GALTENIA_ACTIVATION_URL</c>)
    /// and activates the licence it returns.
    /// </summary>
    public async Task<Result<LicenseInfo>> ActivateOnlineAsync(string licenseKey,
        CancellationToken ct = default)
    {
        var request = CreateActivationRequest(licenseKey);
        if (request.IsFailure)
        {
            return Result.Fail<LicenseInfo>(request.Error);
        }
        var envUrl = Environment.GetEnvironmentVariable("GALTENIA_ACTIVATION_URL");
        // An unset, empty or non-absolute variable leaves the URL null, and that null is passed to
        // the client.
        var url = !string.IsNullOrEmpty(envUrl) && Uri.TryCreate(envUrl, UriKind.Absolute, out var parsed)
            ? parsed
            : null;
        var result = await new Licensing.OnlineActivationClient(Http, url)
            .ActivateAsync(request.Value, ct).ConfigureAwait(true);
        return result.IsFailure ? Result.Fail<LicenseInfo>(result.Error) : Activate(result.Value);
    }

    /// <summary>
    /// Whether <paramref name="text"/> is a licence key rather than an
    /// activation file - decided by whether it normalizes as a key.
    /// </summary>
    public static bool IsLicenseKey(string? text) => Licensing.LicenseKey.Normalize(text) is not null;

    public string StatusText => State switch
    {
        LicenseState.Licensed => Loc.F("{0} Edition", Info!.Edition),
        LicenseState.Trial => TrialDaysLeft == 1
            ? Loc.T("Trial · 1 day left")
            : Loc.F("Trial · {0} days left", TrialDaysLeft),
        LicenseState.TrialExpired => Loc.Label("Trial expired"),
        _ => Loc.Label("Not activated")
    };

    public Result<LicenseInfo> Activate(string licenseText)
    {
        if (string.IsNullOrWhiteSpace(licenseText))
        {
            return Result.Fail<LicenseInfo>("Enter or paste a license key first.");
        }
        // Bare keys are refused here and must go through online activation. The "key:" prefix
        // marks this case in the error text.
        if (IsLicenseKey(licenseText))
        {
            return Result.Fail<LicenseInfo>("key: this is a license key, not a license file");
        }

        var result = _licenses.Validate(licenseText.Trim());
        if (result.IsFailure)
        {
            return result;
        }

        try
        {
            Directory.CreateDirectory(AppSettings.AppDataDirectory);
            File.WriteAllText(LicensePath, licenseText.Trim());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The validated licence is applied even when saving fails, so it works for the current
            // session.
            Refresh(result.Value);
            return Result.Fail<LicenseInfo>(Loc.F(
                "The license is valid, but it could not be saved ({0}). It will need to be entered again after a restart.",
                ex.Message));
        }
        Refresh(result.Value);
        return result;
    }

    public Result<LicenseInfo> ActivateFromFile(string path)
    {
        try
        {
            return Activate(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Fail<LicenseInfo>("Could not read the license file: " + ex.Message);
        }
    }

    public void StartTrial()
    {
        // A start is refused while the clock is suspect; otherwise a rewound date would become the
        // new anchor.
        if (!CanStartTrial || _clockSetBack)
        {
            return;
        }
        // Both copies record the start.
        var now = DateTimeOffset.UtcNow;
        _settings.TrialStartedUtc = now;
        _settings.Save();
        _guard.RecordTrialStart(now);
        Refresh(Info);
    }

    private void Load()
    {
        var now = DateTimeOffset.UtcNow;
        // The mark is advanced only when the clock is believed, so a rewound "now" is never
        // written back.
        _clockSetBack = _guard.ClockSetBack(now);
        if (!_clockSetBack)
        {
            _guard.Touch(now);
        }

        // The guard may hold an anchor the settings file does not - a
        // settings file that is gone or was reset. Otherwise the settings
        // anchor is handed to the guard, which only ever keeps the earlier one.
        if (_settings.TrialStartedUtc is { } fromSettings)
        {
            _guard.RecordTrialStart(fromSettings);
        }
        else if (_guard.TrialStartedUtc is { } earlier)
        {
            _settings.TrialStartedUtc = earlier;
            _settings.Save();
        }

        LicenseInfo? licence = null;
        // With no stored licence file there is no error. The manager falls through to the trial or
        // unlicensed state.
        if (File.Exists(LicensePath))
        {
            try
            {
                var validated = _licenses.Validate(File.ReadAllText(LicensePath));
                if (validated.IsSuccess)
                {
                    licence = validated.Value;
                }
                else
                {
                    StoredLicenseError = validated.Error;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StoredLicenseError = ex.Message;
            }
        }
        Refresh(licence);
    }

    /// <summary>
    /// Shown when the system date is earlier than the last recorded use of
    /// the app, and a stored key with an expiry is therefore not trusted.
    /// </summary>
    public static string ClockMessage =>
        Loc.T("Your computer's date is earlier than the last time GalteNia Pro was used. Correct the date and time in Windows, then restart the app.");

    private void Refresh(LicenseInfo? info)
    {
        // This runs before the Licensed check, so an expiring key is dropped even when its own
        // IsExpired reads false.
        if (_clockSetBack && info?.ExpiresUtc is not null)
        {
            // A *perpetual* key still licenses - it has no clock to fool.
            StoredLicenseError = ClockMessage;
            info = null;
        }

        Info = info;
        if (info is { IsExpired: false })
        {
            State = LicenseState.Licensed;
        }
        else if (TrialEnds is { } ends)
        {
            // While the clock is suspect the trial counts as run out, so
            // turning the date back cannot extend it.
            var daysLeft = _clockSetBack
                ? 0
                : (int)Math.Ceiling((ends - DateTimeOffset.UtcNow).TotalDays);
            TrialDaysLeft = Math.Max(0, daysLeft);
            // daysLeft is used unclamped here. Zero or negative means expired, while TrialDaysLeft
            // never goes below 0.
            State = daysLeft > 0 ? LicenseState.Trial : LicenseState.TrialExpired;
        }
        else
        {
            State = LicenseState.Unlicensed;
        }

        // These values are computed, not backed by fields, so their change notifications are
        // raised by hand after every refresh.
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanStartTrial));
        OnPropertyChanged(nameof(TrialStarted));
        OnPropertyChanged(nameof(TrialEnds));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private LicenseState _state;

    /// <summary>Saving needs an active licence; the trial scans and previews only.</summary>
    public bool CanSave => State == LicenseState.Licensed;

    [ObservableProperty]
    private LicenseInfo? _info;

    [ObservableProperty]
    private int _trialDaysLeft;

    [ObservableProperty]
    private string? _storedLicenseError;
}
