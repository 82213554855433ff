/*
 * Backs the licence pane by turning LicenseManager state into display strings and commands for the
 * activation, offline, failure, success and plans pages. The constructor subscribes to the
 * manager's PropertyChanged, so any manager change re-raises every derived status property through
 * NotifyStatus; it also starts computing the machine code in the background. The key box, the
 * agreement checkbox and the machine code each re-query the save-request and online-activation
 * commands when they change. The activation routes (online, key, picked file, dropped file) first
 * pass AgreedOrNudge and then hand their Result to Apply, which records a masked attempt and moves
 * Step to Success or Failed.
 */
using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;

namespace GalteNia.App.ViewModels;

/// <summary>
/// Drives the activation pane (Figma: “Activate GalteNia Pro”): seven-step
/// flow (see, get a key, request activation, offline file, success, failure,
/// plans) plus the already-licensed status and the 30-day trial figures.
/// Activation and trial start go through the real <see cref="LicenseManager"/>.
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject, IPageBack
{
    public LicenseViewModel(LicenseManager manager, AppState state)
    {
        Manager = manager;
        _state = state;
        // The handler ignores which manager property changed and refreshes the whole derived set,
        // because most status properties read several manager members at once.
        manager.PropertyChanged += (_, _) => NotifyStatus();

        // Already licensed (auto-activated from a local file): open on the plan
        // summary, which is the pane's success page.
        if (manager.State == LicenseState.Licensed)
        {
            // In any other state, Step keeps default(LicenseStep) until a command changes it.
            Step = LicenseStep.Success;
        }

        // The Machine-Code card (Figma: online activation, step one) shows the
        // request code immediately; it is computed off the UI thread.
        _ = LoadMachineCodeAsync();
    }

    private async Task LoadMachineCodeAsync()
    {
        try
        {
            // The getter runs on a pool thread. ConfigureAwait(true) resumes on the captured
            // context, so the property set and its change notifications are raised there.
            this.MachineCode = await Task.Run(() => this.Manager.MachineCode).ConfigureAwait(true);
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException)
        {
            // Only these two exception types are turned into the localized fallback text; any
            // other exception ends the discarded task without setting MachineCode.
            this.MachineCode = Loc.T("Not available");
        }
    }

    /// <summary>This computer's machine code; “…” until it has been computed.</summary>
    [ObservableProperty]
    private string _machineCode = "…";

    /// <summary>
    /// Both command gates read MachineCode through CanSaveRequest, so they must be re-queried when
    /// it leaves the "…" placeholder.
    /// </summary>
    partial void OnMachineCodeChanged(string value)
    {
        this.SaveRequestCommand.NotifyCanExecuteChanged();
        this.ActivateOnlineCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Set when Activate is asked for before the user agreed to the terms: the
    /// UI highlights the agreement box instead (Activate stays a live command).
    /// </summary>
    [ObservableProperty]
    private bool _agreementNudge;

    /// <summary>
    /// True while the online activation is in flight. The Activate button is
    /// disabled then, so a double click cannot start a second request.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateOnlineCommand))]
    private bool _isActivatingOnline;

    /// <summary>
    /// Result of saving the activation request: where the file went and what
    /// to do with it. The file is uploaded under My Account; e-mail to support
    /// stays only as a fallback.
    /// </summary>
    [ObservableProperty] private string? _requestStatus;

    /// <summary>
    /// Whether the text is a key is decided entirely by LicenseManager.IsLicenseKey; this view
    /// model adds no format rule of its own.
    /// </summary>
    public bool KeyIsValid
        => LicenseManager.IsLicenseKey(this.LicenseKey);

    /// <summary>
    /// Text that is not a valid key but is longer than 40 characters after trimming is taken as a
    /// pasted full licence. A 41-character non-key gives true; a valid key gives false whatever its
    /// length.
    /// </summary>
    public bool LooksLikeLicense
        => !this.KeyIsValid && this.LicenseKey.Trim().Length > 40;

    /// <summary>
    /// Checks run in order: empty text, then a valid key, then long text versus short text. An
    /// empty box therefore always shows the purchase hint.
    /// </summary>
    public string KeyHint
    {
        get
        {
            if (this.LicenseKey.Trim().Length == 0)
            {
                return Loc.T("In your purchase e-mail. Starts with MRP-.");
            }

            if (this.KeyIsValid)
            {
                return Loc.T("Key is valid.");
            }

            return this.LooksLikeLicense ? Loc.T("A full license. Choose Activate.") : Loc.T("Key incomplete or mistyped.");
        }
    }

    /// <summary>
    /// Compares with the exact placeholder literal, so the gate opens as soon as MachineCode holds
    /// any other value.
    /// </summary>
    private bool CanSaveRequest
        => this.KeyIsValid && this.MachineCode != "…";

    /// <summary>True when the terms were agreed; otherwise nudges the checkbox and returns false.</summary>
    private bool AgreedOrNudge()
    {
        if (this.Agreed)
        {
            return true;
        }

        // The nudge stays set until Agreed changes; OnAgreedChanged clears it.
        this.AgreementNudge = true;
        return false;
    }

    // Ungated (like the offline route) so the terms-agreement check below is
    // reached even with the documented "not yet agreed" start state.
    [RelayCommand(CanExecute = nameof(CanActivateOnline))]
    private async Task ActivateOnlineAsync()
    {
        if (!this.AgreedOrNudge())
        {
            return;
        }

        // The in-flight flag is raised before the await, which disables the command. The finally
        // block lowers it again even when the manager call throws.
        this.IsActivatingOnline = true;
        this.RequestStatus = Loc.T("Contacting the activation server…");
        try
        {
            // Resumes on the captured context, so Apply changes Step and the error fields there.
            var result = await this.Manager.ActivateOnlineAsync(this.LicenseKey).ConfigureAwait(true);
            this.Apply(result, Loc.Label("Online activation"), this.LicenseKey);
        }
        finally
        {
            this.IsActivatingOnline = false;
            // The progress text is always cleared afterwards; the outcome is shown through Step
            // and ErrorMessage, not RequestStatus.
            this.RequestStatus = null;
        }
    }

    /// <summary>
    /// Needs a valid key, a computed machine code and no request in flight. Agreement is
    /// deliberately not part of the gate, so the command still runs and AgreedOrNudge can highlight
    /// the checkbox.
    /// </summary>
    private bool CanActivateOnline => this.CanSaveRequest && !this.IsActivatingOnline;

    /// <summary>
    /// Provides the pane's navigation surface for navigate buttons wherever they fire from.
    /// </summary>
    private readonly AppState _state = null!;

    /// <summary>
    /// Builds the activation request for the entered key and writes it to a file the user chooses.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveRequest))]
    private void SaveRequest()
    {
        if (!this.AgreedOrNudge())
        {
            return;
        }

        // The request is built before any dialog opens, so a failure is shown in the status line
        // without asking for a path.
        var file = this.Manager.CreateActivationRequest(this.LicenseKey);
        if (file.IsFailure)
        {
            this.RequestStatus = file.Error;
            return;
        }

        // Let the user choose the folder; nothing is written until they have one.
        var default_name = "GalteNiaPro-activation-" + this.MachineCode.Replace("-", string.Empty, StringComparison.Ordinal)[..10] + ".mrreq";
        // The default name uses the first 10 characters of the machine code with hyphens removed;
        // for example "ABCD-EFGH-IJKL" gives "ABCDEFGHIJ". A null path means the dialog was
        // cancelled, and nothing is written or reported.
        var path = Shell.PickSaveFile(Loc.T("Save the activation file"), default_name, Loc.Label("Activation file|*.mrreq"));
        if (path is null)
        {
            return;
        }

        try
        {
            // The request text is written as is; RevealFile runs only after a successful write.
            File.WriteAllText(path, file.Value);
            this.RequestStatus = Loc.F("Saved: {0}. Upload it under My Account to get the license file for this computer at once, or send it to {1}.", path, "support@vendor.example");
            Shell.RevealFile(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught here and reported in the status line; the pane
            // stays on its current step.
            this.RequestStatus = Loc.F("The file could not be saved: {0}", e.Message);
        }
    }

    [RelayCommand]
    private void CopyMachineCode()
    {
        // The status text changes only when CopyText reports success; a failed copy leaves the
        // previous status.
        if (Shell.CopyText(this.MachineCode))
        {
            this.RequestStatus = Loc.T("Machine code copied.");
        }
    }

    [RelayCommand]
    private void EmailActivation()
    {
        // The machine code is appended unencoded after an already-encoded subject prefix.
        Shell.OpenUrl("mailto:support@vendor.example?subject=GalteNia%20Pro%20activation%20" + this.MachineCode);
    }

    // ---------------------------------------------------------------- status

    public LicenseManager Manager { get; }

    public bool IsLicensed => this.Manager.State == LicenseState.Licensed;

    public string StatusText => this.Manager.StatusText;

    /// <summary>
    /// These summary properties show "—" while the manager has no Info.
    /// </summary>
    public string LicensedTo => this.Manager.Info?.LicensedTo ?? "—";

    public string Edition => this.Manager.Info is { } info ? Loc.F("{0} Edition", info.Edition) : "—";

    public string LicenseId => this.Manager.Info?.LicenseId ?? "—";

    /// <summary>
    /// The UTC stamps are converted to local time and formatted with the current culture's
    /// short-date pattern "d".
    /// </summary>
    public string IssuedText => this.Manager.Info?.IssuedUtc.LocalDateTime.ToString("d") ?? "—";

    /// <summary>
    /// Null is shown as "Lifetime" both when Info is present without an expiry and when Info itself
    /// is null.
    /// </summary>
    public string ValidUntil => this.Manager.Info?.ExpiresUtc?.LocalDateTime.ToString("d") ?? Loc.Label("Lifetime");

    public string FeaturesText
    {
        get
        {
            // A null or empty feature list reads as "All features"; otherwise the names are joined
            // with commas.
            var features = this.Manager.Info?.Features;
            return features is null || features.Count == 0
                ? Loc.Label("All features")
                : string.Join(", ", features);
        }
    }

    public string TrialStartText => this.Manager.TrialStarted?.LocalDateTime.ToString("d") ?? Loc.Label("Not started");

    public string TrialEndText => this.Manager.TrialEnds?.LocalDateTime.ToString("d") ?? "—";

    /// <summary>
    /// Outside Trial and TrialExpired, the full 30-day length is shown rather than a count.
    /// </summary>
    public string TrialRemainingText => this.Manager.State switch
    {
        LicenseState.Trial => Loc.F("{0} days", this.Manager.TrialDaysLeft),
        LicenseState.TrialExpired => Loc.Label("Expired"),
        _ => Loc.F("{0} days", 30)
    };

    public string TrialStatusText => this.Manager.State switch
    {
        LicenseState.Trial => Loc.Label("Active"),
        LicenseState.TrialExpired => Loc.Label("Expired"),
        LicenseState.Licensed => Loc.Label("Not needed — licensed"),
        _ => Loc.Label("Not started")
    };

    /// <summary>The Figma ring: days remaining of a started trial, full otherwise.</summary>
    public double TrialRingValue => this.Manager.State switch
    {
        LicenseState.Trial => Math.Clamp(this.Manager.TrialDaysLeft * 100d / 30d, 0, 100),
        LicenseState.TrialExpired => 0,
        _ => 100
    };

    /// <summary>
    /// Mirrors TrialRingValue: the live day count during a trial, "0" once expired, and 30 in every
    /// other state.
    /// </summary>
    public string TrialRingNumber => this.Manager.State switch
    {
        LicenseState.Trial => this.Manager.TrialDaysLeft.ToString(System.Globalization.CultureInfo.CurrentCulture),
        LicenseState.TrialExpired => "0",
        _ => 30.ToString(System.Globalization.CultureInfo.CurrentCulture)
    };

    /// <summary>
    /// The caption switches to "Days Left" only once a trial exists; before that, 30 is presented
    /// as the free allowance.
    /// </summary>
    public string TrialRingCaption => this.Manager.State is LicenseState.Trial or LicenseState.TrialExpired
        ? Loc.Label("Days Left")
        : Loc.Label("Days Free");

    /// <summary>
    /// A null badge is returned for Licensed and not-started states.
    /// </summary>
    public string? TrialBadge => this.Manager.State switch
    {
        LicenseState.Trial => Loc.Label("Current"),
        LicenseState.TrialExpired => Loc.Label("Ended"),
        _ => null
    };

    public bool TrialEnded => this.Manager.State == LicenseState.TrialExpired;

    /// <summary>
    /// Only the fall-through states ask CanStartTrial, which separates a trial that can still start
    /// from one already used.
    /// </summary>
    public string TrialButtonText => this.Manager.State switch
    {
        LicenseState.Trial => Loc.Label("Trial Running"),
        LicenseState.TrialExpired => Loc.Label("Trial Ended"),
        LicenseState.Licensed => Loc.Label("Not Needed"),
        _ => this.Manager.CanStartTrial ? Loc.Label("Start 30-Day Trial") : Loc.Label("Trial Used")
    };

    // ------------------------------------------------------- plans-page card

    public string CardTitle => this.Manager.State switch
    {
        LicenseState.Licensed => this.Manager.Info.Edition,
        LicenseState.Trial => Loc.Label("Trial"),
        LicenseState.TrialExpired => Loc.Label("Trial Ended"),
        _ => Loc.Label("Not Activated")
    };

    /// <summary>
    /// The chosen text is uppercased with the current culture. Exactly 1 day uses the singular
    /// text; for example 5 days gives "5 DAYS LEFT".
    /// </summary>
    public string CardSubtitle => (this.Manager.State switch
    {
        LicenseState.Licensed => this.Manager.Info?.LicensedTo ?? string.Empty,
        LicenseState.Trial => this.Manager.TrialDaysLeft == 1 ? Loc.T("1 day left") : Loc.F("{0} days left", this.Manager.TrialDaysLeft),
        LicenseState.TrialExpired => Loc.T("Activate to keep recovering"),
        _ => Loc.T("Activate or start the trial")
    }).ToUpper(System.Globalization.CultureInfo.CurrentCulture);

    public string CardStartLabel => this.Manager.State == LicenseState.Licensed ? Loc.Label("Issued") : Loc.Label("Started");

    /// <summary>
    /// Outside Licensed, a trial that never started shows "—" instead of the "Not started" label
    /// TrialStartText would give.
    /// </summary>
    public string CardStartValue => this.Manager.State == LicenseState.Licensed
        ? this.IssuedText
        : this.Manager.TrialStarted.HasValue ? this.TrialStartText : "—";

    public string CardEndLabel => this.Manager.State == LicenseState.Licensed ? Loc.Label("Valid Until") : Loc.Label("Ends");

    public string CardEndValue => this.Manager.State == LicenseState.Licensed ? this.ValidUntil : this.TrialEndText;

    /// <summary>
    /// TrialExpired and not-started states both fall to "—".
    /// </summary>
    public string CardPcValue => this.Manager.State switch
    {
        LicenseState.Licensed => (this.Manager.Info?.IsMachineBound ?? false) ? Loc.Label("Bound") : Loc.Label("Any PC"),
        LicenseState.Trial => Loc.Label("This PC"),
        _ => "—"
    };

    /// <summary>
    /// This list must name every property derived from the manager; a new one left out would never
    /// refresh in the view. StartTrialCommand is re-queried because its gate reads the manager
    /// directly.
    /// </summary>
    private void NotifyStatus()
    {
        foreach (var name in new[] { nameof(this.IsLicensed), nameof(this.StatusText), nameof(this.LicensedTo), nameof(this.Edition), nameof(this.LicenseId), nameof(this.IssuedText), nameof(this.ValidUntil), nameof(this.FeaturesText), nameof(this.TrialStartText), nameof(this.TrialEndText), nameof(this.TrialRemainingText), nameof(this.TrialStatusText), nameof(this.TrialRingValue), nameof(this.TrialRingNumber), nameof(this.TrialRingCaption), nameof(this.TrialBadge), nameof(this.TrialEnded), nameof(this.TrialButtonText), nameof(this.CardTitle), nameof(this.CardSubtitle), nameof(this.CardStartLabel), nameof(this.CardStartValue), nameof(this.CardEndLabel), nameof(this.CardEndValue), nameof(this.CardPcValue) })
        {
            this.OnPropertyChanged(name);
        }

        this.StartTrialCommand.NotifyCanExecuteChanged();
    }

    // -------------------------------------------------------------- activation

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private string _licenseKey = string.Empty;

    /// <summary>
    /// Refreshes the key checks and clears a stale “saved” status once the user
    /// changes the key, so the pane never claims something that is no longer true.
    /// </summary>
    partial void OnLicenseKeyChanged(string value)
    {
        // These three are computed from LicenseKey and raise no notifications of their own, so
        // they are raised here.
        this.OnPropertyChanged(nameof(this.KeyIsValid));
        this.OnPropertyChanged(nameof(this.LooksLikeLicense));
        this.OnPropertyChanged(nameof(this.KeyHint));
        this.SaveRequestCommand.NotifyCanExecuteChanged();
        this.ActivateOnlineCommand.NotifyCanExecuteChanged();
        // Clearing here drops any saved-file or error text that referred to the previous key.
        this.RequestStatus = null;
    }

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _errorTime = string.Empty;

    [ObservableProperty]
    private string _attemptMethod = string.Empty;

    [ObservableProperty]
    private string _attemptKey = string.Empty;

    [ObservableProperty]
    private bool _agreed;

    partial void OnAgreedChanged(bool value)
    {
        // The nudge is cleared on both checking and unchecking. Both gated commands are re-queried
        // even though neither gate reads Agreed.
        this.AgreementNudge = false;
        this.SaveRequestCommand.NotifyCanExecuteChanged();
        this.ActivateOnlineCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStepBack))]
    private LicenseStep _step;

    [ObservableProperty]
    private LicenseMethod _method;

    [RelayCommand]
    private void ShowOffline() => this.Step = LicenseStep.Offline;

    /// <summary>
    /// A licensed user is sent to Success, which serves as the plan summary for that state.
    /// </summary>
    [RelayCommand]
    private void ShowPlans() => this.Step = this.IsLicensed ? LicenseStep.Success : LicenseStep.Plans;

    /// <summary>
    /// Entry point for a dropped file. It follows the same route as ImportFile but skips the
    /// picker, so the caller supplies the path.
    /// </summary>
    public void ImportDropped(string path)
    {
        if (!this.AgreedOrNudge())
        {
            return;
        }

        this.Apply(this.Manager.ActivateFromFile(path), Loc.Label("License file"), Path.GetFileName(path));
    }

    /// <summary>
    /// Direct activation is enabled only for long text that is not a key; a valid short key goes
    /// through the online or request-file routes instead.
    /// </summary>
    private bool CanActivate
        => this.LooksLikeLicense;

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private void Activate()
    {
        if (this.AgreedOrNudge())
        {
            this.Apply(this.Manager.Activate(this.LicenseKey), Loc.Label("License key"), this.LicenseKey);
        }
    }

    [RelayCommand]
    private void ImportFile()
    {
        if (!this.AgreedOrNudge())
        {
            return;
        }

        // A null path means the picker was cancelled; no attempt is recorded and Step is
        // unchanged.
        var path = Shell.PickFile(Loc.T("Choose your GalteNia Pro license file"), Loc.Label("License files|*.lic;*.key;*.txt|All files|*.*"));
        if (path is null)
        {
            return;
        }

        this.Apply(this.Manager.ActivateFromFile(path), Loc.Label("License file"), Path.GetFileName(path));
    }

    /// <summary>
    /// The method and masked key are recorded for success and failure alike. On success,
    /// ErrorMessage and ErrorTime keep whatever an earlier failure left.
    /// </summary>
    private void Apply(Result<LicenseInfo> result, string method, string key)
    {
        this.AttemptMethod = method;
        this.AttemptKey = Mask(key);
        if (result.IsSuccess)
        {
            this.Step = LicenseStep.Success;
            return;
        }

        // The time is local and uses the current culture's general "g" pattern.
        this.ErrorMessage = Describe(result.Error);
        this.ErrorTime = DateTime.Now.ToString("g");
        this.Step = LicenseStep.Failed;
    }

    /// <summary>
    /// Turns an activation error code into a customer-facing explanation; anything
    /// unmapped is shown as-is so no detail is ever hidden.
    /// </summary>
    private static string Describe(string? error)
    {
        // A null error falls back to a generic verification message.
        if (error is null)
        {
            return Loc.T("The license could not be verified.");
        }

        // Prefix tests run first and the first match wins; the case-insensitive substring tests
        // after them only see errors that carry none of these prefixes.
        if (error.StartsWith("offline:", StringComparison.Ordinal))
        {
            return Loc.T("Could not reach the activation server. Check this computer's internet connection, or use offline activation (steps 2 and 3).");
        }

        if (error.StartsWith("server:", StringComparison.Ordinal))
        {
            return Loc.T("The activation service is not available right now. Try again later, or use offline activation (steps 2 and 3).");
        }

        var refused = error;
        if (refused.StartsWith("refused:", StringComparison.Ordinal))
        {
            // The text after the prefix is shown trimmed and untranslated; for example "refused:
            // Key revoked" becomes "Key revoked".
            return refused["refused:".Length..].Trim();
        }

        if (error.StartsWith("machine:", StringComparison.Ordinal))
        {
            return Loc.T("This license file was made for a different computer. Create an activation file on this computer and send it to us to get a license for it.");
        }

        if (error.StartsWith("clock:", StringComparison.Ordinal))
        {
            return Loc.T("Your computer's date is wrong (earlier than the date the license was issued). Correct the date and time in Windows, then try again.");
        }

        if (error.StartsWith("legacy:", StringComparison.Ordinal))
        {
            return Loc.T("This kind of license key can no longer be activated directly. Enter your key, save the activation file and send it to us.");
        }

        if (error.StartsWith("key:", StringComparison.Ordinal))
        {
            return Loc.T("This is a license key, not a license file. Save the activation file with it and send it to us; you then receive the license file.");
        }

        if (error.Contains("malformed", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T("This is not a GalteNia Pro license. Use the complete license file you received from us.");
        }

        if (error.Contains("signature", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T("This license is not genuine or was changed. Use the license file exactly as you received it.");
        }

        if (error.Contains("expired", StringComparison.OrdinalIgnoreCase))
        {
            // The raw error is embedded in the message, so any date or detail it carries stays
            // visible.
            return Loc.F("This license has expired ({0}).", error);
        }

        if (error.Contains("public key", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T("This build has no license verification key configured, so no license can be activated. Contact Brightfield support.");
        }

        return error;
    }

    private static string Mask(string key)
    {
        // A key longer than 12 characters keeps 6 characters at each end; for example
        // "MRP-ABCDEFGHIJKLMNOP" becomes "MRP-AB…KLMNOP". Keys of 12 characters or fewer are shown
        // whole.
        key = key.Trim();
        return key.Length > 12 ? key[..6] + "…" + key[^6..] : key;
    }

    private bool CanStartTrial => this.Manager.CanStartTrial;

    [RelayCommand(CanExecute = nameof(CanStartTrial))]
    private void StartTrial()
    {
        // Step is not changed here; the manager's PropertyChanged reaches NotifyStatus, which
        // refreshes the trial texts and this command's gate.
        this.Manager.StartTrial();
    }

    /// <summary>
    /// Returns to activation with the key, method and agreement left as they were.
    /// </summary>
    [RelayCommand]
    private void TryAgain() => this.Step = LicenseStep.Activate;

    [RelayCommand]
    private void UseFile()
    {
        // Method is set here and has no other setter in this class.
        this.Method = LicenseMethod.File;
        this.Step = LicenseStep.Activate;
    }

    [RelayCommand]
    private void ShowActivation() => this.Step = LicenseStep.Activate;

    /// <summary>Back returns from the plans, offline and failure screens to activation.</summary>
    public bool CanStepBack => Step is LicenseStep.Plans or LicenseStep.Offline or LicenseStep.Failed;
    /// <summary>
    /// Part of IPageBack. It always goes to Activate and does not check CanStepBack itself.
    /// </summary>
    public void StepBack() => ShowActivation();

    /// <summary>Purchase page (Figma 00:1445 LEFT SIDE PANEL): website link, e-mail, Buy license.</summary>
    [RelayCommand]
    private void BuyLicense()
    {
        Shell.OpenUrl("https://www.vendor.example");
    }

    [RelayCommand]
    private void ContactSupport()
    {
        Shell.OpenUrl("mailto:support@vendor.example");
    }

    /// <summary>Account and purchases page.</summary>
    [RelayCommand]
    private void OpenAccount()
    {
        Shell.OpenUrl("https://vendor.example/galtenia/");
    }

    /// <summary>Navigation-only top-bar buttons.</summary>
    [RelayCommand]
    private void Navigate(Page page)
        => this._state.Navigate(page);
}
