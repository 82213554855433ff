/*
 * Runs a five-step setup guide for one Android phone, following the phone's state or letting the
 * user browse steps by hand. A DispatcherTimer ticks every 800 ms (2000 ms once the phone is
 * Ready). Each tick refreshes the DeviceStore and calls UpdateReadiness, and store, selection and
 * agent events call it too. UpdateReadiness picks the phone, maps its connection to a ReadyState,
 * chooses the maker guide and starts background reads of the skin version and the stay-awake
 * setting. AfterReadiness then rebuilds the step ticks, status rows, current step, simulator
 * script and step text. While _manual is set, the current step stays wherever the user put it
 * until FollowPhone.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Controls;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Data;
using GalteNia.Devices;
using GalteNia.Devices.Adb;

namespace GalteNia.App.ViewModels;

/// <summary>
/// Guides hand you one phone's steps. Watch for that phone,
/// and the screen takes you through each thing in turn until
/// the computer can find it — the same guide, animating its own steps.
/// </summary>
public sealed partial class SetupGuideViewModel : ObservableObject
{
    /// <summary>
    /// When null, AdbAvailable is taken as true, so the cable row never reads Tools Missing.
    /// </summary>
    private readonly ToolLocator? _tools;
    /// <summary>
    /// When set, UpdateReadiness uses this state instead of the one derived from the connection. A
    /// forced NotDetected also drops the device, so the guide shows no phone.
    /// </summary>
    private ReadyState? _forced;
    /// <summary>
    /// When set, the guide is looked up by this maker name instead of the connected phone's
    /// manufacturer.
    /// </summary>
    private string? _previewMaker;
    /// <summary>
    /// When true, Resolve gets null, which yields the general guide whatever the maker.
    /// </summary>
    private bool _previewGeneral;
    /// <summary>
    /// Set by Browse and cleared by FollowPhone. While true, AfterReadiness leaves CurrentStep
    /// alone and RefreshStep shows the frames of CurrentStep rather than of the phone's state.
    /// </summary>
    private bool _manual;
    /// <summary>
    /// When true, ticks only re-evaluate readiness from what the store already holds.
    /// </summary>
    private bool _noRefresh;

    /// <summary>
    /// Evaluates once at once, so the screen is current before the first tick fires.
    /// </summary>
    public void StartWatching()
    {
        UpdateReadiness();
        _watch.Start();
    }

    public void StopWatching() => _watch.Stop();

    /// <summary>
    /// The timer handler is async, so a tick can fire while the last one still awaits. The
    /// _refreshing flag drops such ticks instead of overlapping refreshes.
    /// </summary>
    private async Task TickAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            // Counts ticks so the slower settings read can run on every fourth one.
            _ticks++;
            // Skips the refresh when the store is already refreshing, for example one started
            // elsewhere.
            if (!_noRefresh && !Store.IsRefreshing) await Store.RefreshAsync();
            UpdateReadiness();
            // At the 2000 ms Ready interval, every fourth tick re-reads the stay-awake setting
            // about every 8 seconds.
            if (Readiness == ReadyState.Ready && _ticks % 4 == 0) await ReadPhoneSettingsAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception) { }
        finally { _refreshing = false; }
    }

    public DeviceStore Store { get; }
    /// <summary>Fetch and install the Allow helper, right here in the guide.
    /// </summary>
    public AgentPrepService? AgentPrep { get; }

    /// <summary>The shipped examples, one per maker. No entry for the maker → general.</summary>
    private readonly AndroidSetupGuides _guides;

    private readonly AppState _state;
    private readonly AdbClient _adb;
    private readonly DispatcherTimer _watch;
    /// <summary>
    /// Incremented on every tick that gets past the _refreshing guard.
    /// </summary>
    private int _ticks;
    private bool _refreshing;

    public IosSetupGuideViewModel Ios { get; }

    /// <summary>
    /// Set to true once per iOS device id by UpdateReadiness, and never set back here, so later tab
    /// changes are the user's.
    /// </summary>
    [ObservableProperty] private bool _showApple;
    /// <summary>
    /// The id of the iOS device that last switched the tab, so the same device does not switch it
    /// again.
    /// </summary>
    private string? _autoTabFor;

    /// <summary>The steps, in order.</summary>
    public ObservableCollection<GuideStep> Steps { get; } =
    [
        new() { Number = 1, Title = Loc.Label("Connect Cable") },
        new() { Number = 2, Title = Loc.Label("Developer Options") },
        new() { Number = 3, Title = Loc.Label("USB Debugging") },
        new() { Number = 4, Title = Loc.Label("Tap Allow") },
        new() { Number = 5, Title = Loc.Label("Ready") },
    ];

    /// <summary>What the phone is right now, for the status panel. Kept on instances so the glyphs can tick on.</summary>
    public ObservableCollection<StatusRow> StatusRows { get; } = [];

    /// <summary>The maker guide in use — its own steps, or the general ones.</summary>
    [NotifyPropertyChangedFor(nameof(IsGeneral), nameof(ShowGeneralChip))]
    [ObservableProperty] private AndroidSetupGuide _guide;
    /// <summary>Where the phone is in the setup.</summary>
    [NotifyPropertyChangedFor(nameof(IsGuideReady), nameof(ShowGeneralChip))]
    [ObservableProperty] private ReadyState _readiness;
    /// <summary>The phone being set up; null when none is connected.</summary>
    [NotifyPropertyChangedFor(nameof(HasPhone), nameof(ShowGeneralChip))]
    [ObservableProperty] private DeviceItem? _readyDevice;

    /// <summary>
    /// Each change runs OnCurrentStepChanged and so RefreshStep, and re-evaluates whether Next and
    /// Previous can run.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(NextStepCommand), nameof(PreviousStepCommand))]
    [ObservableProperty] private int _currentStep = 1;

    /// <summary>The step of the frame the simulator is showing; while following a phone
    /// that only offers file transfer, it moves the current step along.</summary>
    [ObservableProperty] private int _simGroup;

    /// <summary>The guide's examples, in order. A step having no screens here means there is nothing
    /// to demonstrate — Ready, whose check happens over the cable, not at the phone.</summary>
    [ObservableProperty] private IReadOnlyList<SimFrame> _script = [];

    /// <summary>
    /// FollowPhone puts it back to -1.
    /// </summary>
    [ObservableProperty] private int _simPreview = -1;

    /// <summary>
    /// Computed in RefreshStep from the frames and the readiness.
    /// </summary>
    [ObservableProperty] private bool _showLive;
    /// <summary>
    /// Mirrors _manual.
    /// </summary>
    [ObservableProperty] private bool _isBrowsing;

    /// <summary>
    /// StepTitle and StepLine are always assigned together in RefreshStepText.
    /// </summary>
    [ObservableProperty] private string _stepTitle = "";
    [ObservableProperty] private string _stepLine = "";
    /// <summary>Where the step's screen is, fixed, so the eye can come back to it —
    /// <b>Settings → About phone → Build number</b>.</summary>
    [ObservableProperty] private IReadOnlyList<string> _pathParts = [];
    // ── The phone, named from what it said ─────────────────────────────────
    [ObservableProperty] private string _phoneName = "";
    /// <summary>
    /// The OS text, with the skin version appended after " · " once one is read.
    /// </summary>
    [ObservableProperty] private string _phoneInfo = "";
    /// <summary>
    /// PhoneInfo with the model code in front when the phone reports one.
    /// </summary>
    [ObservableProperty] private string _phoneLine = "";

    /// <summary>
    /// The skin text from ReadSkinAsync. It and the three fields below are reset when a different
    /// phone appears.
    /// </summary>
    private string? _skin;
    /// <summary>
    /// The id of the phone whose skin read was started, so each phone is read only once.
    /// </summary>
    private string? _skinFor;
    /// <summary>
    /// The id of the phone whose settings read was started from UpdateReadiness.
    /// </summary>
    private string? _settingsFor;
    /// <summary>
    /// Null means unknown, true means the screen is kept awake, and false means it is not.
    /// </summary>
    private bool? _stayAwake;

    /// <summary>
    /// The prep item for ReadyDevice. WatchAgent moves the PropertyChanged subscription whenever
    /// this changes.
    /// </summary>
    [ObservableProperty] private AgentPrepItem? _agent;

    public SetupGuideViewModel(DeviceStore store,
        IDeviceCatalog catalog, AppState state, AdbClient adb, ToolLocator? tools = null,
        AgentPrepService? agentPrep = null)
    {
        AgentPrep = agentPrep;
        _tools = tools;
        Store = store;
        _state = state;
        _adb = adb;
        Ios = new IosSetupGuideViewModel(store, state);
        // The guides are loaded before the first UpdateReadiness, which resolves against them.
        _guides = AndroidSetupGuides.Load();
        // Written to the backing field, so no change notification is raised during construction.
        _guide = _guides.General;
        // Created before UpdateReadiness runs, because that method sets the timer's Interval.
        _watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _watch.Tick += async (_, _) => await TickAsync();
        // Store changes and selection changes re-evaluate at once, without waiting for the next
        // tick.
        store.Changed += (_, _) => UpdateReadiness();
        state.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppState.SelectedDevice)) UpdateReadiness(); };
        // A new or removed prep item may belong to the current phone, so the agent link is
        // re-checked.
        if (agentPrep is not null)
            agentPrep.Items.CollectionChanged += (_, _) => WatchAgent();
        UpdateReadiness();
    }

    /// <summary>
    /// Clamps so that an out-of-range step still maps to an entry. For example, 0 gives Steps[0]
    /// and 9 gives Steps[4].
    /// </summary>
    public GuideStep Current => Steps[Math.Clamp(CurrentStep, 1, Steps.Count) - 1];

    public string StepCounter => Loc.F("Step {0} Of {1}", CurrentStep, Steps.Count);

    public bool IsGeneral => Guide.IsGeneral;
    public bool HasPhone => ReadyDevice is not null;
    public bool IsGuideReady => Readiness == ReadyState.Ready;
    /// <summary>
    /// The notice about general steps appears only while a phone is connected, its maker has no
    /// guide and it is not yet Ready.
    /// </summary>
    public bool ShowGeneralChip => HasPhone && IsGeneral && Readiness != ReadyState.Ready;

    public string GeneralNotice =>
        Loc.T("No steps are on file for this maker, so these are the general Android steps. Menu names may differ slightly.");

    /// <summary>
    /// Takes the part before the first dot: "13.1" gives 13 and "12" gives 12. A missing or
    /// non-numeric version gives null.
    /// </summary>
    private int? AndroidMajor
    {
        get
        {
            var version = ReadyDevice?.Model.OsVersion;
            return version is not null && int.TryParse(version.Split('.')[0], out var major) ? major : null;
        }
    }

    /// <summary>
    /// The tapped row falls back to the toggle row, and the tap count is at least 1, so null or 0
    /// gives 1. A frame counts as a toggle only when the screen names a toggle.
    /// </summary>
    private static SimFrame ToFrame(SimScreen s, int group) =>
        new SimFrame(SimKind.List, s.Title, s.Rows ?? [], s.Tap ?? s.Toggle, Math.Max(1, s.Taps ?? 1), s.Toast,
            s.Toggle is not null, s.TurnOff ?? false, s.Confirm, group, null);

    /// <summary>
    /// Keeps the guide's blockers that apply to this Android major version, which may be null.
    /// </summary>
    private IEnumerable<SimBlocker> Blockers =>
        (Guide.Simulate?.Blockers ?? []).Where(b => b.AppliesTo(AndroidMajor));

    /// <summary>
    /// Steps 1 and 4 are fixed single frames. Steps 2 and 3 come from the guide's Simulate data,
    /// and step 3 adds the screens of each applicable blocker after its own. Step 5 shows a notice
    /// until Ready, then the agent frames.
    /// </summary>
    private IReadOnlyList<SimFrame> FramesFor(int step) => step switch
    {
        1 => [new SimFrame(SimKind.Cable,
            Readiness == ReadyState.Offline ? Loc.Label("Reconnect Cable") : Loc.Label("Connect Cable"),
            [], null, 1, null, false, false, null, 1, Loc.T("Use a data cable."))],
        2 => (Guide.Simulate?.DeveloperOptions ?? []).Select(s => ToFrame(s, 2)).ToList(),
        3 => [.. (Guide.Simulate?.UsbDebugging ?? []).Select(s => ToFrame(s, 3)),
              .. Blockers.SelectMany(b => b.Screens ?? []).Select(s => ToFrame(s, 3))],
        4 => [new SimFrame(SimKind.AllowDialog, Loc.T("Allow USB debugging?"), [], null, 1, null, false, false,
            Loc.T("Allow"), 4, Loc.T("Always allow from this computer"))],
        _ => Readiness != ReadyState.Ready
            ? [new SimFrame(SimKind.Notice, Loc.Label("Not Ready Yet"), [], null, 1, null, false, false, null, 5, null)]
            : AgentFrames(),
    };

    /// <summary>
    /// Gives the frames for the agent's step 5, or none when nothing is needed from the user. A
    /// Blocked agent first gets the screens of the first blocker whose name appears in Fix. Failing
    /// that, it gets the last USB-debugging screen with a row named in Fix highlighted, and failing
    /// that a notice carrying the Fix text.
    /// </summary>
    private IReadOnlyList<SimFrame> AgentFrames()
    {
        if (Agent is null) return [];
        if (Agent.State == AgentPrepState.WaitingForOwner)
            return [new SimFrame(SimKind.Permission, Loc.T("Allow MRP-Agent to access this data?"), [], null, 1, null,
                false, false, Loc.T("Allow"), 5, Loc.T("Don't allow"))];
        if (Agent.State == AgentPrepState.Blocked && Agent.Fix is { Length: > 0 } fix)
        {
            var screens = (Guide.Simulate?.Blockers ?? [])
                .FirstOrDefault(b => fix.Contains(b.Name, StringComparison.OrdinalIgnoreCase))?.Screens;
            if (screens is { Count: > 0 }) return screens.Select(s => ToFrame(s, 5)).ToList();
            var last = (Guide.Simulate?.UsbDebugging ?? []).LastOrDefault();
            var row = last?.Rows?.FirstOrDefault(r => fix.Contains(r, StringComparison.OrdinalIgnoreCase));
            if (last is not null && row is not null)
                return [new SimFrame(SimKind.List, last.Title, last.Rows!, row, 1, null, true, false, null, 5, null)];
            return [new SimFrame(SimKind.Notice, fix, [], null, 1, null, false, false, null, 5, null)];
        }
        return [];
    }

    /// <summary>
    /// Needs both the flag and something to show, so a NeedsOwner agent with no frames still lets
    /// step 5 count as done.
    /// </summary>
    private bool AgentNeedsOwner => Agent is { NeedsOwner: true } && AgentFrames().Count > 0;

    /// <summary>
    /// FileTransferOnly maps to 2, but AfterReadiness may keep step 3 while the simulator is
    /// showing it. Ready and any other state map to 5.
    /// </summary>
    private int AutoStep => Readiness switch
    {
        ReadyState.NotDetected or ReadyState.Offline => 1,
        ReadyState.FileTransferOnly => 2,
        ReadyState.WaitingForAllow => 4,
        _ => 5,
    };

    /// <summary>
    /// Rebuilds everything that depends on readiness and the agent. It is called from
    /// UpdateReadiness, WatchAgent and agent property changes.
    /// </summary>
    private void AfterReadiness()
    {
        var seen = Readiness != ReadyState.NotDetected;
        var debugging = Readiness is ReadyState.WaitingForAllow or ReadyState.Ready;
        var ready = Readiness == ReadyState.Ready;
        // Example: WaitingForAllow gives [true, true, true, false, false]. Offline leaves even the
        // cable step undone. Steps 2 and 3 share one flag, because debugging can only be on once
        // developer options are.
        bool[] done = [seen && Readiness != ReadyState.Offline, debugging, debugging, ready, ready && !AgentNeedsOwner];
        for (var i = 0; i < Steps.Count; i++) Steps[i].IsDone = done[i];
        // The guide's last developer-options screen names the row to tap seven times, with "Build
        // number" when the guide has none.
        var tapRow = Guide.Simulate?.DeveloperOptions?.LastOrDefault()?.Tap ?? "Build number";
        Steps[0].Sub = Loc.Label("Data Cable");
        Steps[1].Sub = Loc.F("{0} ×7", TitleCase.Apply(tapRow));
        Steps[2].Sub = Loc.Label("Turn On");
        Steps[3].Sub = Loc.Label("On The Phone");
        Steps[4].Sub = ready ? Loc.Label("Scan Or Browse") : Loc.Label("Then Scan");
        RefreshStatusRows();
        if (!_manual)
            CurrentStep = Readiness == ReadyState.FileTransferOnly && (SimGroup is 2 or 3) ? SimGroup : AutoStep;
        // Called even when CurrentStep did not change, because the setter then raises no change
        // and OnCurrentStepChanged would not run.
        RefreshStep();
    }

    private void RefreshStep()
    {
        // In FileTransferOnly steps 2 and 3 play as one script, and OnSimGroupChanged moves the
        // current step as the simulator crosses between them.
        IReadOnlyList<SimFrame> frames = _manual ? FramesFor(CurrentStep)
            : Readiness == ReadyState.FileTransferOnly ? [.. FramesFor(2), .. FramesFor(3)]
            : FramesFor(AutoStep);
        // Compares element by element, so a tick that yields the same frames raises no change for
        // Script.
        if (!frames.SequenceEqual(Script)) Script = frames;
        // The phone shows the step's screens whenever it has some, and the ready phone itself otherwise.
        ShowLive = frames.Count > 0 || (Readiness == ReadyState.Ready && ReadyDevice is not null
            && (!_manual || CurrentStep == 5));
        // Keeps the browsing flag in step with _manual on every refresh.
        IsBrowsing = _manual;
        RefreshStepText();
    }

    /// <summary>
    /// Marks the current step and fills the title, line and path for it. In step 5 the cases are
    /// tried in order: not Ready first, then an agent needing the owner, then the Ready message.
    /// </summary>
    private void RefreshStepText()
    {
        foreach (var step in Steps) step.IsCurrent = step.Number == CurrentStep;
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(StepCounter));
        var tapRow = Guide.Simulate?.DeveloperOptions?.LastOrDefault()?.Tap ?? "Build number";
        var blocker = Blockers.FirstOrDefault()?.Name;
        (StepTitle, StepLine) = CurrentStep switch
        {
            1 => (Readiness == ReadyState.Offline ? Loc.Label("Reconnect Cable") : Loc.Label("Connect Cable"),
                Loc.T("Use a data cable.")),
            2 => (Loc.Label("Developer Options"), Loc.F("Tap {0} 7 times.", tapRow)),
            3 => (Loc.Label("USB Debugging"),
                blocker is null ? Loc.T("Turn it on.") : Loc.F("Turn it on. {0} off.", blocker)),
            4 => (Loc.Label("Tap Allow"), Loc.T("Tick Always allow, then Allow.")),
            _ when Readiness != ReadyState.Ready => (Loc.Label("Ready"), Loc.T("Finish the steps first.")),
            _ when Agent is { NeedsOwner: true } =>
                (Agent.Title.Length > 0 ? Agent.Title : Loc.Label("MRP-Agent"), Agent.Hint ?? Agent.Fix ?? ""),
            _ => (Loc.Label("Ready"), Loc.T("This phone can be scanned now.")),
        };
        // Only steps 2 and 3 have a settings path. The other steps show none.
        PathParts = CurrentStep switch
        {
            2 => PathOf(Guide.Simulate?.DeveloperOptions),
            3 => PathOf(Guide.Simulate?.UsbDebugging),
            _ => [],
        };
    }

    /// <summary>
    /// Builds the first screen's title followed by every tap or toggle row in order, each passed
    /// through TitleCase.Apply. For example, screens "Settings" tap "About phone" and "About phone"
    /// tap "Build number" give Settings, About phone, Build number.
    /// </summary>
    private static IReadOnlyList<string> PathOf(List<SimScreen>? screens)
    {
        if (screens is not { Count: > 0 }) return [];
        return [.. new[] { screens[0].Title }
            .Concat(screens.Select(s => s.Tap ?? s.Toggle).Where(t => t is not null))
            .Select(TitleCase.Apply)];
    }

    /// <summary>
    /// Unlike AfterReadiness, Offline counts as not seen here, so the cable row reads Reconnect.
    /// </summary>
    private void RefreshStatusRows()
    {
        // Without a locator, the tools are taken as present.
        var tools = _tools?.AdbAvailable ?? true;
        var seen = Readiness is not (ReadyState.NotDetected or ReadyState.Offline);
        var debugging = Readiness is ReadyState.WaitingForAllow or ReadyState.Ready;
        var ready = Readiness == ReadyState.Ready;
        // Idle or no agent reads Waiting. Otherwise the agent's own title wins, then a label per
        // state, and any other state reads Working.
        var agentText = Agent is null || Agent.State == AgentPrepState.Idle ? Loc.Label("Waiting")
            : Agent.Title.Length > 0 ? Agent.Title
            : Agent.State switch
            {
                AgentPrepState.Ready => Loc.Label("Ready"),
                AgentPrepState.NotNeeded => Loc.Label("Not Needed"),
                AgentPrepState.Blocked => Loc.Label("Blocked"),
                AgentPrepState.Failed => Loc.Label("Failed"),
                AgentPrepState.WaitingForOwner => Loc.Label("Tap On Phone"),
                _ => Loc.Label("Working"),
            };
        (string Glyph, string Title, string Detail, bool IsOn)[] rows =
        [
            ("\uE88E", Loc.Label("Cable"), !tools ? Loc.Label("Tools Missing") : seen ? Loc.Label("Connected")
                : Readiness == ReadyState.Offline ? Loc.Label("Reconnect") : Loc.Label("Waiting"), seen),
            ("\uEC7A", Loc.Label("USB Debugging"),
                debugging ? Loc.Label("On") : seen ? Loc.Label("Off") : Loc.Label("Waiting"), debugging),
            ("\uE8D7", Loc.Label("Allowed"),
                ready ? Loc.Label("Yes") : debugging ? Loc.Label("Tap Allow") : Loc.Label("Waiting"), ready),
            ("\uE706", Loc.Label("Stay Awake"), _stayAwake == true ? Loc.Label("On")
                : ready && _stayAwake == false ? Loc.Label("Recommended") : Loc.Label("Optional"), _stayAwake == true),
            ("\uE8BD", Loc.Label("MRP-Agent"), agentText, Agent is { IsReady: true }),
        ];
        // Highlights the first unmet row: 0 before the phone is seen, 1 before debugging, 2 before
        // Allow, and 4 when the agent needs the owner. Otherwise -1 means no row is highlighted,
        // and the stay-awake row is never highlighted.
        var hot = !seen ? 0 : !debugging ? 1 : !ready ? 2 : Agent is { NeedsOwner: true } ? 4 : -1;
        // The rows are created only when the count differs, on the first call. After that the same
        // instances are updated in place.
        if (StatusRows.Count != rows.Length)
        {
            StatusRows.Clear();
            foreach (var row in rows) StatusRows.Add(new StatusRow { Glyph = row.Glyph, Title = row.Title });
        }
        for (var i = 0; i < rows.Length; i++)
        {
            StatusRows[i].Detail = rows[i].Detail;
            StatusRows[i].IsOn = rows[i].IsOn;
            StatusRows[i].IsHot = i == hot;
        }
    }

    /// <summary>
    /// Next is possible only below the last step, and Back only above step 1.
    /// </summary>
    private bool CanGoNext => CurrentStep < Steps.Count;
    private bool CanGoBack => CurrentStep > 1;

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void NextStep() => Browse(CurrentStep + 1);

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void PreviousStep() => Browse(CurrentStep - 1);

    [RelayCommand]
    private void GoToStep(GuideStep step)
    {
        // A null step is ignored.
        if (step is not null) Browse(step.Number);
    }

    /// <summary>
    /// Leaves browsing and returns to the step the phone's state implies, then refreshes, because
    /// the step may not have changed.
    /// </summary>
    [RelayCommand]
    private void FollowPhone()
    {
        _manual = false;
        SimPreview = -1;
        CurrentStep = AutoStep;
        RefreshStep();
    }

    /// <summary>
    /// Any navigation switches to browsing. When the step is the same one, the setter raises
    /// nothing, so RefreshStep is called directly to show the manual frames.
    /// </summary>
    private void Browse(int step)
    {
        _manual = true;
        if (CurrentStep == step) { RefreshStep(); return; }
        CurrentStep = step;
    }

    partial void OnCurrentStepChanged(int value) => RefreshStep();

    /// <summary>
    /// Acts only while following a file-transfer-only phone and the simulator enters group 2 or 3.
    /// It writes the backing field so RefreshStep is bypassed and the running script is not
    /// rebuilt. That is why it raises the property and command notifications by hand and refreshes
    /// only the text.
    /// </summary>
    partial void OnSimGroupChanged(int value)
    {
        if (_manual || Readiness != ReadyState.FileTransferOnly || value is not (2 or 3) || CurrentStep == value) return;
        _currentStep = value;
        OnPropertyChanged(nameof(CurrentStep));
        NextStepCommand.NotifyCanExecuteChanged();
        PreviousStepCommand.NotifyCanExecuteChanged();
        RefreshStepText();
    }

    /// <summary>
    /// The phone to set up over ADB: the selected one first, then one that's ready,
    /// then one waiting for Allow.
    /// </summary>
    private DeviceItem? Target() => Store.Devices
        .Where(d => d.IsAndroid && d.Model.MtpShellPath is null)
        .OrderByDescending(d => d.DeviceId == _state.SelectedDevice?.DeviceId)
        .ThenByDescending(d => d.IsReady)
        .ThenByDescending(d => d.NeedsAuthorization)
        .FirstOrDefault();

    /// <summary>
    /// Works out which phone the guide is about and in what state, then refreshes everything that
    /// depends on it. ADB devices are preferred, and a file-transfer-only entry is used only when
    /// no ADB phone is found.
    /// </summary>
    private void UpdateReadiness()
    {
        var adbTarget = Target();
        // The first Android file-transfer entry that has no matching ADB device.
        var mtpOnly = Store.Devices.FirstOrDefault(d => d.IsAndroid && d.Model.MtpShellPath is not null
            && Store.AdbTwinOf(d) is null);
        var selected = Store.Find(_state.SelectedDevice);
        // When the user selected a file-transfer entry, its ADB twin is used and selected instead
        // if one exists. Otherwise the guide follows that entry as file-transfer-only.
        if (selected is { IsAndroid: true, Model.MtpShellPath: not null })
        {
            var twin = Store.AdbTwinOf(selected);
            if (twin is not null)
            {
                adbTarget = twin;
                _state.SelectedDevice = twin.Model;
            }
            else
            {
                adbTarget = null;
                mtpOnly = selected;
            }
        }
        var device = adbTarget ?? mtpOnly;
        // NeedsAuthorization maps to WaitingForAllow and Connected to Ready, and any other ADB
        // state to Offline. With no ADB phone the result is FileTransferOnly or NotDetected, and
        // _forced overrides all of this.
        var actual = _forced switch
        {
            null => adbTarget?.ConnectionState switch
            {
                ConnectionState.NeedsAuthorization => ReadyState.WaitingForAllow,
                ConnectionState.Connected => ReadyState.Ready,
                not null => ReadyState.Offline,
                null => mtpOnly is not null ? ReadyState.FileTransferOnly : ReadyState.NotDetected,
            },
            { } forced => forced,
        };
        if (_forced == ReadyState.NotDetected) device = null;
        // Compared before ReadyDevice is replaced, so the per-phone caches can be reset below.
        var phoneChanged = ReadyDevice?.DeviceId != device?.DeviceId;
        ReadyDevice = device;
        Readiness = actual;
        // Polls more slowly once Ready, since there is less to wait for.
        _watch.Interval = TimeSpan.FromMilliseconds(actual == ReadyState.Ready ? 2000 : 800);
        var pick = _previewMaker is not null ? _guides.Find(_previewMaker)
            : device is null ? null : _guides.Find(device.Model.Manufacturer);
        var next = _guides.Resolve(_previewGeneral ? null : pick);
        // A resolve that returns another instance of the same brand's guide leaves Guide, and
        // everything notified from it, unchanged.
        if (!ReferenceEquals(next, Guide) && (next.Brand != Guide.Brand || next.IsGeneral != Guide.IsGeneral))
            Guide = next;
        if (phoneChanged) { _skin = null; _skinFor = null; _stayAwake = null; _settingsFor = null; }
        // Fire-and-forget. It runs once per phone id, and because the id is cleared on a phone
        // change, a new phone is read again.
        if (device is { IsReady: true } && _skinFor != device.DeviceId)
        {
            _skinFor = device.DeviceId;
            _ = ReadSkinAsync(device);
        }
        if (device is { IsReady: true } && _settingsFor != device.DeviceId)
        {
            _settingsFor = device.DeviceId;
            _ = ReadPhoneSettingsAsync();
        }
        // WatchAgent already calls AfterReadiness when the agent changes. The final call covers
        // the cases where it does not.
        RefreshPhoneText();
        WatchAgent();
        AfterReadiness();
        // An Apple phone and no Android — the guide is wrong to open on its Android
        // steps, so open the live device's own tab once. Afterwards the tabs are the
        // user's own; a connect later switches to it again.
        var apple = Store.Devices.FirstOrDefault(d => d.IsApple);
        // Switches to the iOS tab only when no Android phone of either kind is present and this
        // iOS device has not switched it before.
        if (adbTarget is null && mtpOnly is null && apple is not null && _autoTabFor != apple.DeviceId)
        {
            _autoTabFor = apple.DeviceId;
            ShowApple = true;
        }
        // Scan and Browse depend on IsReadyNow, which may have changed above.
        StartScanCommand.NotifyCanExecuteChanged();
        BrowseStorageCommand.NotifyCanExecuteChanged();
    }

    private void RefreshPhoneText()
    {
        var d = ReadyDevice;
        // With no phone, all three lines are cleared.
        if (d is null) { PhoneName = ""; PhoneInfo = ""; PhoneLine = ""; return; }
        PhoneName = d.DisplayName;
        var os = d.OsText;
        PhoneInfo = string.IsNullOrWhiteSpace(_skin) ? os : os + " · " + _skin;
        // Model code first for support — "SM-G960W · Android 10".
        PhoneLine = string.IsNullOrWhiteSpace(d.Model.ModelCode) ? PhoneInfo : d.Model.ModelCode + " · " + PhoneInfo;
    }

    /// <summary>
    /// Passes SkinVersion a lookup that runs getprop for each key over the ADB shell. A failed or
    /// blank answer becomes null.
    /// </summary>
    private async Task ReadSkinAsync(DeviceItem d)
    {
        try
        {
            var skin = await SkinVersion.ReadAsync(d.Model.Manufacturer, async key =>
            {
                var r = await _adb.ShellAsync(d.DeviceId,
                    ["getprop", key], default);
                var value = r.IsSuccess ? r.Value.Trim() : "";
                return value.Length == 0 ? null : value;
            });
            // The phone may have changed during the read, and then the result is dropped.
            if (ReadyDevice?.DeviceId != d.DeviceId) return;
            _skin = skin;
            RefreshPhoneText();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception) { }
    }

    /// <summary>Reads whether the ready phone keeps its screen awake, for the status panel.</summary>
    private async Task ReadPhoneSettingsAsync()
    {
        // Captured first, so the check after the await compares against the same phone.
        var d = ReadyDevice;
        if (d is not { IsReady: true }) return;
        try
        {
            var rows = await DeveloperOptionsProbe.ReadAsync(_adb, d.DeviceId);
            // A failed read or a changed phone leaves _stayAwake as it was.
            if (ReadyDevice?.DeviceId != d.DeviceId || rows.IsFailure) return;
            var kept = rows.Value.FirstOrDefault(c => c.Setting == DevSetting.StayAwake)?.State;
            // Ok means the screen is kept awake. Recommended means it is not. Anything else,
            // including a missing row, is shown as unknown.
            _stayAwake = kept switch
            {
                DevSettingState.Ok => true,
                DevSettingState.Recommended => false,
                _ => null,
            };
            // Only the status rows depend on this setting, so the rest of the guide is not
            // rebuilt.
            RefreshStatusRows();
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException)) { }
    }

    /// <summary>
    /// Links the guide to the prep item for the current phone. The handler is taken off the old
    /// item before being added to the new one, so no item keeps a stale subscription.
    /// </summary>
    private void WatchAgent()
    {
        var agent = AgentPrep?.For(ReadyDevice?.DeviceId);
        // The same item means there is nothing to rebuild.
        if (ReferenceEquals(agent, Agent)) return;
        if (Agent is not null) Agent.PropertyChanged -= OnAgentChanged;
        Agent = agent;
        if (agent is not null) agent.PropertyChanged += OnAgentChanged;
        // A phone change or a swap arrives here, not through OnAgentChanged —
        // rebuilding only then would leave the guide stale until the next tick.
        AfterReadiness();
    }

    /// <summary>
    /// Only these properties change the frames, text or rows, so other changes are ignored.
    /// </summary>
    private void OnAgentChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AgentPrepItem.State) or nameof(AgentPrepItem.Hint)
            or nameof(AgentPrepItem.Fix) or nameof(AgentPrepItem.Title))
            AfterReadiness();
    }

    /// <summary>
    /// Also governs whether StartScan and BrowseStorage can run, through their CanExecute.
    /// </summary>
    private bool IsReadyNow => Readiness == ReadyState.Ready && ReadyDevice is not null;

    [RelayCommand(CanExecute = nameof(IsReadyNow))]
    private void StartScan()
    {
        if (ReadyDevice is not null) _state.StartScanFor(ReadyDevice.Model);
    }

    [RelayCommand(CanExecute = nameof(IsReadyNow))]
    private void BrowseStorage()
    {
        // Selects the phone before the browser opens, so the tool opens on this phone.
        if (ReadyDevice is not null) _state.SelectedDevice = ReadyDevice.Model;
        _state.OpenTool(ToolKind.StorageBrowser);
    }

    /// <summary>
    /// Both commands only navigate to a page in the app state.
    /// </summary>
    [RelayCommand] private void OpenReports() => _state.Navigate(Page.Reports);
    [RelayCommand] private void OpenHelp() => _state.Navigate(Page.Help);
    /// <summary>The guide's JSON — editable without a new build. Opened by the button below.</summary>
    public string UserGuidePath => AndroidSetupGuides.UserPath;
}
