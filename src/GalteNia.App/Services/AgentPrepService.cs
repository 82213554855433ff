using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;
using GalteNia.App.ViewModels;
using GalteNia.Core.Abstractions;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Agent;
using Serilog;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace GalteNia.App.Services;

/// <summary>
/// What each connected phone's read-only agent is doing right now. No hard-coded
/// steps and no guesses: every item here is verified by running a command or
/// reading a file, and shows the exact next step when something blocks.
/// </summary>
public sealed partial class AgentPrepService : ObservableObject
{
    public ObservableCollection<AgentPrepItem> Items { get; } = [];

    /// <summary>
    /// What this PC has done about the agents, in order. Lives here so it
    /// keeps going while a scan runs, and so the guide shows it. The agent
    /// line for one phone is short-lived; this is the record.
    /// </summary>
    public ObservableCollection<LogEntry> Activity { get; } = [];

    [ObservableProperty] private AgentPrepItem? _current;

    private readonly DeviceStore? _store;
    private readonly AppState? _state;
    private readonly AppSettings? _settings;
    private readonly AdbClient? _adb;
    private readonly IAgentDevice? _device;
    private readonly AgentPreparer? _preparer;
    private readonly DispatcherTimer _watch;
    private bool _watching;

    /// <summary>
    /// The agent wakes the app itself (<see cref="AgentLink"/>). Watching here
    /// as well asked the phone for the same data twice a second while a scan
    /// was running. Tests pass snapshots and never reach the watchers.
    /// </summary>
    private readonly bool _automatic =
        !Environment.GetCommandLineArgs().Contains("--snapshot");

    private sealed record Run(CancellationTokenSource Cts, Task Task);

    private readonly Dictionary<string, Run> _running = new(StringComparer.Ordinal);

    /// <summary>Phones this session has already dealt with once.</summary>
    private readonly HashSet<string> _handled = new(StringComparer.Ordinal);

    /// <summary>
    /// Phones we found out from the agent already took their copy. This app
    /// may be closed by then, so its own list of removals cannot tell us.
    /// </summary>
    private readonly HashSet<string> _collected = new(StringComparer.Ordinal);

    /// <summary>Phones whose agent was removed: their `_handled` entry survives a loss of eligibility.</summary>
    private readonly HashSet<string> _removed = new(StringComparer.Ordinal);

    /// <summary>What each phone's agent last said it was showing.</summary>
    private readonly Dictionary<string, string> _phoneShows = new(StringComparer.Ordinal);

    /// <summary>Last known display name of each phone, for lines written after it left.</summary>
    private readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);

    /// <summary>
    /// All dependencies stay null. Methods that need them return without doing anything, and Note
    /// still records activity.
    /// </summary>
    public AgentPrepService() { }

    public AgentPrepService(DeviceStore store, AppState state, AppSettings settings, AdbClient adb)
    {
        _store = store;
        _state = state;
        _settings = settings;
        _adb = adb;
        _device = new AdbAgentDevice(adb);
        _preparer = new AgentPreparer(_device);

        store.Changed += (_, _) => Sync();
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.SelectedDevice))
                Current = For(_state.SelectedDevice?.DeviceId);
        };
        Sync();

        _watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _watch.Tick += async (_, _) => await WatchAsync();
        if (_automatic) _watch.Start();

        // The phone's own agent shows what it is doing. Where that is the
        // interesting part, put it in this PC's activity as well.
        AgentLink.Shared(adb).StateSent += (id, st) => DeviceStore.OnUi(() =>
        {
            // The agent may send the same state again and again; only a change is logged.
            if (_phoneShows.TryGetValue(id, out var prev) && prev == st) return;
            _phoneShows[id] = st;
            Note(id, st switch
            {
                "scanning" => Loc.T("Phone shows the scan"),
                "saving" => Loc.T("Phone shows the copy"),
                "done" => Loc.T("Phone shows Scan Done"),
                _ => Loc.T("Phone shows Connected"),
            }, st == "done" ? LogKind.Success : LogKind.Info);
        });
    }

    /// <summary>
    /// Puts one line in this PC's activity, on the UI thread and once a chance
    /// rescan has run its course.
    /// </summary>
    public void Note(string? deviceId, string text, LogKind kind = LogKind.Info, string? detail = null) =>
        DeviceStore.OnUi(() =>
        {
            // Name lookup order: the connected phone, then the name remembered after it left, then
            // the raw id.
            var label = _store?.Find(deviceId)?.DisplayName
                        ?? _names.GetValueOrDefault(deviceId!)
                        ?? deviceId;
            Activity.Insert(0, new LogEntry(DateTime.Now, text, kind,
                detail is null ? label : $"{label} · {detail}"));
            while (Activity.Count > 200) Activity.RemoveAt(Activity.Count - 1);
        });

    private static LogKind KindOf(AgentPrepState s) => s switch
    {
        AgentPrepState.Ready => LogKind.Success,
        AgentPrepState.Checking or AgentPrepState.Installing or AgentPrepState.Opening => LogKind.Running,
        AgentPrepState.WaitingForOwner or AgentPrepState.Blocked => LogKind.Warning,
        AgentPrepState.Failed => LogKind.Error,
        _ => LogKind.Info,
    };

    /// <summary>
    /// Records what the PC did, the way the phone asked for it. Nothing is
    /// reported for work the phone never asked for, and nothing for the quiet
    /// starting state.
    /// </summary>
    private void NoteState(AgentPrepItem item, AgentPrepState before)
    {
        // Skips unchanged states, items with an empty title (set after a cancel), and Idle to
        // Idle.
        if (item.State == before || item.Title.Length == 0 ||
            (item.State == AgentPrepState.Idle && before == AgentPrepState.Idle)) return;
        Note(item.DeviceId, item.Title, KindOf(item.State), item.Fix ?? item.Hint);
    }

    /// <summary>
    /// Checks every agent this PC put on a phone to see whether it is still
    /// there, and gets one back where the copy wanted it. Turning it on can
    /// make Android remove sideloaded apps, so this has to be able to find out.
    /// </summary>
    private async Task WatchAsync()
    {
        if (_watching || _adb is null || _store is null) return;
        // A snapshot, because Items and _running can change at every await inside the loop.
        var watched = Items.Where(i =>
            i.State == AgentPrepState.Ready &&
            !_running.ContainsKey(i.DeviceId) &&
            _store.Find(i.DeviceId) is { } d && CanTakeAgent(d) &&
            _store.IsDeviceBusy?.Invoke(i.DeviceId) != true).ToList();
        if (watched.Count == 0) return;
        // The timer keeps ticking while this awaits ADB calls. The flag stops a second tick from
        // walking the same phones at the same time.
        _watching = true;
        try
        {
            foreach (var item in watched)
            {
                bool? present;
                // Runs off the UI thread. An ADB error skips this phone for this tick only; the
                // next tick tries again.
                try { present = await Task.Run(() => _adb.PackagePresentAsync(item.DeviceId, "in.dravovia.galtenia.companion")); }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
                { continue; }

                // True means the agent is there, false means it is gone, and null means the answer
                // is unknown, so nothing is changed.
                if (present == true)
                {
                    AgentLink.Shared(_adb).Heartbeat(item.DeviceId);
                    continue;
                }
                // The await above may have let a run start or the state change, so the filter from
                // the start of the pass is checked again before acting on an absent package.
                if (present != false || item.State != AgentPrepState.Ready || _running.ContainsKey(item.DeviceId)) continue;

                Log.Information("MRP-Agent is no longer on {Device}", item.DeviceId);
                Note(item.DeviceId, Loc.T("MRP-Agent removed on the phone"), LogKind.Warning);
                _phoneShows.Remove(item.DeviceId);
                item.InstalledByUs = false;
                item.PinnedByOwner = false;
                // The agent is gone, so nothing is remembered as collected. A fresh agent starts
                // over.
                _collected.Remove(item.DeviceId);

                if (_settings?.AutoPrepareAgent == true && ApkPath.Length > 0
                    && _store.Find(item.DeviceId) is { } dev)
                {
                    Log.Information("MRP-Agent installed again on {Device}", item.DeviceId);
                    Note(item.DeviceId, Loc.T("Installing MRP-Agent again"), LogKind.Running);
                    // Start is called directly, so the _handled check in Sync does not hold back
                    // this reinstall.
                    Start(item.DeviceId, item, dev.Model.Manufacturer);
                }
                else
                    Set(item, AgentPrepState.Failed, Loc.Label("MRP-Agent Removed"),
                        Loc.Label("Removed On The Phone"));
            }
        }
        finally { _watching = false; }
    }

    public AgentPrepItem? For(string? deviceId) =>
        deviceId is null ? null : Items.FirstOrDefault(i => i.DeviceId == deviceId);

    public bool IsPinnedByOwner(string deviceId) => For(deviceId)?.PinnedByOwner == true;

    /// <summary>The agent shipped inside this app, wherever a copy put it.</summary>
    private string ApkPath => _settings?.EffectiveCompanionApk ?? "";

    /// <summary>
    /// The agent is offered only to a ready Android phone with at least FreePhotos access that is
    /// not reached through an MTP shell path.
    /// </summary>
    private static bool CanTakeAgent(DeviceItem d) =>
        d is { IsAndroid: true, IsReady: true }
        && d.Model.AccessLevel >= GalteNia.Core.AccessLevel.MediaTransfer
        && d.Model.MtpShellPath is null;

    public void Sync()
    {
        if (_store is null) return;
        // Copied first because the loop removes items from Items.
        foreach (var gone in Items.Where(i => _store.Find(i.DeviceId) is null).ToList())
        {
            if (_running.TryGetValue(gone.DeviceId, out var run)) run.Cts.Cancel();
            Items.Remove(gone);
            Note(gone.DeviceId, Loc.T("Phone disconnected"));
            _phoneShows.Remove(gone.DeviceId);
            // A copy that finished stays handled: the pull can end the
            // connection before anything else notices the phone is gone.
            _removed.Remove(gone.DeviceId);
            if (!_collected.Contains(gone.DeviceId)) _handled.Remove(gone.DeviceId);
        }

        foreach (var d in _store.Devices.Where(d => d.IsAndroid && !d.IsImported).ToList())
        {
            var item = For(d.DeviceId);
            _names[d.DeviceId] = d.DisplayName;
            if (item is null)
            {
                item = new AgentPrepItem { DeviceId = d.DeviceId };
                Items.Add(item);
                Note(d.DeviceId, Loc.T("Phone connected"));
            }
            // A running attempt owns the item; Sync leaves it alone.
            if (_running.ContainsKey(d.DeviceId)) continue;

            if (!CanTakeAgent(d))
            {
                // An Idle item that already has a title, such as "MRP-Agent Removed", keeps it.
                if (item.State != AgentPrepState.Idle || item.Title.Length == 0)
                    Set(item, AgentPrepState.Idle, Loc.Label("Waiting For USB Debugging"));
                // Forgetting the phone here lets it be set up afresh once it can take the agent
                // again, unless it was collected from or had the agent removed.
                if (!_collected.Contains(d.DeviceId) && !_removed.Contains(d.DeviceId))
                    _handled.Remove(d.DeviceId);
                continue;
            }
            if (_handled.Contains(d.DeviceId)) continue;

            if (_settings?.AutoPrepareAgent != true)
            {
                Set(item, AgentPrepState.Idle, Loc.Label("Installs When Needed"));
                continue;
            }
            if (ApkPath.Length == 0)
            {
                Set(item, AgentPrepState.Idle, Loc.Label("MRP-Agent Not Included"));
                continue;
            }
            // A watcher only installs what it was asked to. Only the scan is
            // allowed to decide for itself that an install has to happen, and
            // it does so on purpose, with the owner watching.
            if (_automatic) Start(d.DeviceId, item, d.Model.Manufacturer);
        }

        // Items may have been added or removed, so the selected phone's item is looked up again.
        Current = For(_state?.SelectedDevice?.DeviceId);
    }

    /// <summary>
    /// Makes sure this phone has a current read-only agent, installing it if it
    /// allows it. Returns once the attempt finishes; a later sync cannot start a
    /// second attempt, because one is already recorded for this phone.
    /// </summary>
    public Task EnsureAsync(string deviceId, CancellationToken ct = default)
    {
        if (_store is null || _preparer is null) return Task.CompletedTask;
        // A second caller shares the attempt already running. Its own token is not registered, so
        // it cannot cancel that attempt.
        if (_running.TryGetValue(deviceId, out var existing)) return existing.Task;

        var device = _store.Find(deviceId);
        if (device is null || !CanTakeAgent(device)) return Task.CompletedTask;

        var item = For(deviceId);
        if (item is null)
        {
            item = new AgentPrepItem { DeviceId = deviceId };
            Items.Add(item);
        }
        if (ApkPath.Length == 0)
        {
            Set(item, AgentPrepState.Idle, Loc.Label("MRP-Agent Not Included"));
            return Task.CompletedTask;
        }
        // A new attempt begins a new collection, so an earlier "collected" mark no longer applies.
        _collected.Remove(deviceId);
        _removed.Remove(deviceId);

        var task = Start(deviceId, item, device.Model.Manufacturer);

        // Honour a cancellation issued after the run was registered. The
        // PrepareAsync call cannot see this token; the registration makes the
        // already-running attempt (and any in-flight install it owns) cancel.
        if (ct.CanBeCanceled)
        {
            // The token can fire on any thread. _running is only changed through the UI
            // dispatcher, so the cancel is sent there too.
            ct.Register(() => DeviceStore.OnUi(() =>
            {
                if (_running.TryGetValue(deviceId, out var run)) run.Cts.Cancel();
            }));
        }
        return task;
    }

    /// <summary>
    /// Removes MRP-Agent from the phone only if this PC put it there. Used when
    /// the scan is abandoned before anything was collected, so the agent's
    /// storage and service do not linger. Something that was already there is
    /// never removed.
    /// </summary>
    public async Task RemoveIfOursAsync(string deviceId, CancellationToken ct = default)
    {
        if (_device is null) return;
        var item = For(deviceId);
        if (item is null || !item.InstalledByUs) return;
        // Any attempt in progress is stopped and waited for first, so an install cannot land after
        // the removal.
        if (_running.TryGetValue(deviceId, out var run))
        {
            run.Cts.Cancel();
            try { await run.Task; } catch (OperationCanceledException) { }
        }
        var removed = await Task.Run(() => _device.RemoveAsync(deviceId, ct), ct);
        if (removed.IsFailure)
        {
            Log.Information("MRP-Agent not removed from {Device}: {Error}", deviceId, removed.Error);
            return;
        }
        // Handled, so the next Sync does not put the agent straight back.
        _handled.Add(deviceId);
        _removed.Add(deviceId);
        item.InstalledByUs = false;
        item.PinnedByOwner = false;
        Set(item, AgentPrepState.Idle, Loc.Label("MRP-Agent Removed"));
    }

    public async Task RemoveAsync(string deviceId, CancellationToken ct = default)
    {
        if (_device is null) return;
        var item = For(deviceId);
        if (_running.TryGetValue(deviceId, out var run))
        {
            run.Cts.Cancel();
            try { await run.Task; } catch (OperationCanceledException) { }
        }
        if (item is not null) Set(item, AgentPrepState.Checking, Loc.Label("Removing MRP-Agent"));

        var removed = await Task.Run(() => _device.RemoveAsync(deviceId, ct), ct);
        if (removed.IsFailure)
        {
            Log.Information("MRP-Agent not removed from {Device}: {Error}", deviceId, removed.Error);
            // The removal failed, so the agent is taken to be still on the phone and the item goes
            // back to Ready.
            if (item is not null) Set(item, AgentPrepState.Ready, Loc.Label("MRP-Agent Ready"), progress: 1.0);
            Note(deviceId, Loc.T("MRP-Agent could not be removed"), LogKind.Error, removed.Error);
            return;
        }

        _handled.Add(deviceId);
        _removed.Add(deviceId);
        if (item is not null)
        {
            item.InstalledByUs = false;
            item.PinnedByOwner = false;
            Set(item, AgentPrepState.Idle, Loc.Label("MRP-Agent Removed"));
        }
        Note(deviceId, Loc.T("MRP-Agent removed by this PC"));
    }

    /// <summary>
    /// Called when a scan started the agent itself. The only work that may
    /// install an APK silently belongs to the caller.
    /// </summary>
    public void NoteDeployed(string deviceId, bool installedNow,
        IReadOnlyCollection<string>? categories = null)
    {
        DeviceStore.OnUi(() =>
        {
            Note(deviceId, installedNow ? Loc.T("MRP-Agent installed and opened") : Loc.T("MRP-Agent opened for the scan"),
                LogKind.Success,
                categories is { Count: > 0 } ? Loc.F("Phone asked for: {0}", string.Join(", ", categories)) : null);
            var item = For(deviceId);
            // A run in progress owns this item and will set its state itself. Only the log line is
            // written.
            if (item is null || _running.ContainsKey(deviceId)) return;
            _handled.Add(deviceId);
            // Cleanup follows the copy actually on the phone, never a guess.
            if (installedNow) item.InstalledByUs = true;
            Set(item, AgentPrepState.Ready, Loc.Label("MRP-Agent Ready"), progress: 1.0);
        });
    }

    /// <summary>
    /// Called once the install has been confirmed on the phone. The copy the
    /// phone asks for sticks around until the owner removes it.
    /// </summary>
    public void NoteInstalled(string deviceId)
    {
        DeviceStore.OnUi(() =>
        {
            Note(deviceId, Loc.T("MRP-Agent installed on the phone"), LogKind.Success, Loc.T("It stays on the phone until you remove it."));
            // Whatever happens next, this phone already had what it needed once.
            _handled.Add(deviceId);
            var item = For(deviceId);
            if (item is null) return;
            // Pinned rather than ours: exit cleanup only looks at InstalledByUs, so this copy
            // stays on the phone.
            item.InstalledByUs = false;
            item.PinnedByOwner = true;
            Set(item, AgentPrepState.Ready, Loc.Label("MRP-Agent Ready"), progress: 1.0);
        });
    }

    /// <summary>
    /// The phone confirms it took its copy. Cleanup is off by default; when
    /// the owner turned it on, keep that promise from any phone on any launch.
    /// </summary>
    public void NoteCollected(string deviceId) =>
        DeviceStore.OnUi(() =>
        {
            Note(deviceId, Loc.T("Copy collected by this PC"), LogKind.Success);
            // Collected phones stay handled after they disconnect and are left out of the exit
            // cleanup.
            _collected.Add(deviceId);
            _handled.Add(deviceId);
        });

    /// <summary>
    /// How one category on the phone is going, in words, once it is worth
    /// telling. A category still waiting for nothing is passed over.
    /// </summary>
    public void NoteCategory(string deviceId, string key, AgentCategory c)
    {
        var what = key switch
        {
            "contacts" => Loc.Label("Contacts"),
            "calls" => Loc.Label("Call Logs"),
            "sms" => Loc.Label("Messages"),
            "mms" => Loc.Label("Picture Messages"),
            "calendar" => Loc.Label("Calendar"),
            "media" => Loc.Label("Photos"),
            _ => key,
        };
        var (text, kind) = c.Status switch
        {
            "done" => (Loc.F("{0}: {1:N0} copied on the phone", what, c.Count ?? 0), LogKind.Success),
            "running" => (Loc.F("{0}: copying on the phone", what), LogKind.Running),
            "skipped" => (Loc.F("{0}: not allowed on the phone", what), LogKind.Warning),
            "failed" => (Loc.F("{0}: could not be read on the phone", what), LogKind.Error),
            _ => ("", LogKind.Info),
        };
        if (text.Length > 0) Note(deviceId, text, kind);
    }

    public void NoteRemoved(string deviceId) =>
        DeviceStore.OnUi(() =>
        {
            Note(deviceId, Loc.T("MRP-Agent removed by this PC"));
            _handled.Add(deviceId);
            _removed.Add(deviceId);
            if (_running.TryGetValue(deviceId, out var run)) run.Cts.Cancel();
            var item = For(deviceId);
            if (item is null) return;
            item.InstalledByUs = false;
            item.PinnedByOwner = false;
            Set(item, AgentPrepState.Idle, Loc.Label("MRP-Agent Removed"));
        });

    /// <summary>
    /// Puts this app's copy off any phone it was left on, before the app goes.
    /// Returns once every removal has been tried or when the limit runs out;
    /// nothing is removed that this PC did not put there.
    /// </summary>
    public void CleanupOnExit(TimeSpan limit)
    {
        // Nothing happens at exit unless the owner turned on removal after collection.
        if (_device is null || _store is null || _settings?.RemoveAgentAfterCollect != true) return;
        // Runs are only told to stop; they are not waited for.
        foreach (var run in _running.Values) run.Cts.Cancel();
        // Only copies this PC installed and that were not collected, on phones still connected and
        // ready.
        var ours = Items.Where(i => i.InstalledByUs && !_collected.Contains(i.DeviceId))
            .Where(i => _store.Find(i.DeviceId) is { IsReady: true })
            .Select(i => i.DeviceId).ToList();
        if (ours.Count == 0) return;
        try
        {
            using var cts = new CancellationTokenSource(limit);
            // Blocks the calling thread for at most the limit. The token also cancels removals
            // still going after that time. A timeout ends the wait without an error.
            Task.Run(() => Task.WhenAll(ours.Select(id => _device.RemoveAsync(id, cts.Token)))).Wait(limit);
        }
        catch (Exception ex) when (ex is AggregateException or OperationCanceledException or InvalidOperationException or IOException)
        { Log.Information("MRP-Agent clean-up at exit did not finish: {Message}", ex.GetBaseException().Message); }
    }

    private Task Start(string deviceId, AgentPrepItem item, string manufacturer)
    {
        var cts = new CancellationTokenSource();
        var apk = ApkPath;
        // Marking the phone handled before the run starts means Sync never starts it again on its
        // own, even if this attempt fails or is cancelled.
        _handled.Add(deviceId);

        var progress = new UiProgress(u =>
        {
            var before = item.State;
            Apply(item, u);
            NoteState(item, before);
        });
        var task = Task.Run(async () =>
        {
            try
            {
                var end = await _preparer!.PrepareAsync(deviceId, apk, manufacturer, progress, cts.Token)
                    .ConfigureAwait(false);
                // Only ends other than Ready are written to the log file.
                if (end.Phase != AgentPrepPhase.Ready)
                    Log.Information("MRP-Agent on {Device}: {Phase} / {Block} ({Detail})",
                        deviceId, end.Phase, end.Block, end.Detail);
                DeviceStore.OnUi(() =>
                {
                    var before = item.State;
                    Apply(item, end);
                    NoteState(item, before);
                });
            }
            catch (OperationCanceledException)
            {
                // A cancelled run leaves a Ready phone as it is. Anything else goes back to Idle
                // with an empty title, which NoteState never logs and which lets Sync set its own
                // title again.
                DeviceStore.OnUi(() => { if (item.State != AgentPrepState.Ready) Set(item, AgentPrepState.Idle, ""); });
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                Log.Warning(ex, "MRP-Agent prepare failed on {Device}", deviceId);
                DeviceStore.OnUi(() =>
                {
                    var before = item.State;
                    Set(item, AgentPrepState.Failed, Loc.Label("MRP-Agent Not Installed"));
                    NoteState(item, before);
                });
            }
            finally
            {
                DeviceStore.OnUi(() =>
                {
                    // Another attempt for the same phone may already have replaced this entry.
                    // Matching on the token means an ending run only removes its own entry, never
                    // a newer one. The token is disposed here, after it is no longer reachable
                    // from _running.
                    if (_running.TryGetValue(deviceId, out var run) && ReferenceEquals(run.Cts, cts))
                        _running.Remove(deviceId);
                    cts.Dispose();
                });
            }
        });

        // The run is recorded once its task exists. EnsureAsync, the removals and CleanupOnExit
        // find it here to share it or cancel it.
        _running[deviceId] = new Run(cts, task);
        return task;
    }

    // ----- state mapping (kept static so it is easy to reason about) -------

    private static void Apply(AgentPrepItem item, AgentPrepUpdate u)
    {
        // InstalledNow only ever sets the flag. A later update without it does not clear it.
        if (u.InstalledNow) item.InstalledByUs = true;
        switch (u.Phase)
        {
            case AgentPrepPhase.Checking:
                // Fixed steps for the progress bar: checking 0.1, installing 0.5, opening 0.9,
                // ready 1.0.
                Set(item, AgentPrepState.Checking, Loc.Label("Checking MRP-Agent"), progress: 0.1);
                break;
            case AgentPrepPhase.Installing:
                Set(item, AgentPrepState.Installing, Loc.Label("Installing MRP-Agent"), progress: 0.5);
                break;
            case AgentPrepPhase.Opening:
                Set(item, AgentPrepState.Opening, Loc.Label("Opening MRP-Agent"), progress: 0.9);
                break;
            case AgentPrepPhase.Ready:
                Set(item, AgentPrepState.Ready, Loc.Label("MRP-Agent Ready"), progress: 1.0);
                break;
            case AgentPrepPhase.WaitingForOwner:
                Set(item, AgentPrepState.WaitingForOwner,
                    Loc.Label("Waiting For The Phone"),
                    u.Block == AgentBlock.VerifierPrompt ? Loc.Label("Tap Install Anyway On The Phone") : Loc.Label("Tap Install On The Phone"));
                break;
            case AgentPrepPhase.Blocked:
                var (fix, hint) = u.Block switch
                {
                    AgentBlock.InstallViaUsbOff => (Loc.Label("Turn On Install Via USB"), Loc.Label("In Developer Options")),
                    AgentBlock.AutoBlocker => (Loc.Label("Turn Off Auto Blocker"), Loc.Label("In Security And Privacy")),
                    AgentBlock.NoSpace => (Loc.Label("Free Up Space On The Phone"), null),
                    AgentBlock.AndroidTooOld => (Loc.Label("Android Version Too Old"), null),
                    AgentBlock.UnsupportedCpu => (Loc.Label("Phone Not Supported"), null),
                    AgentBlock.PolicyRestricted => (Loc.Label("Installs Are Locked On This Phone"), null),
                    _ => (Loc.Label("Allow The Install On The Phone"), null),
                };
                // Arguments are passed in order, so Hint gets the second text of each pair (where
                // to look, e.g. "In Developer Options") and Fix gets the action. NoteState logs
                // Fix first.
                Set(item, AgentPrepState.Blocked, Loc.Label("Install Blocked"), hint, fix);
                break;
            default:
                Set(item, AgentPrepState.Failed, Loc.Label("MRP-Agent Not Installed"),
                    u.Block == AgentBlock.Offline ? Loc.Label("Reconnect The Cable") : null);
                break;
        }
    }

    private static void Set(AgentPrepItem item, AgentPrepState state, string title,
        string? hint = null, string? fix = null, double progress = 0)
    {
        item.State = state;
        item.Title = title;
        item.Hint = hint;
        item.Fix = fix;
        item.Progress = progress;
    }

    /// <summary>IProgress that defers every report onto the UI dispatcher.</summary>
    private sealed class UiProgress(Action<AgentPrepUpdate> apply) : IProgress<AgentPrepUpdate>
    {
        /// <summary>
        /// Reports may come from any thread; each is applied on the UI dispatcher, in the order it
        /// is posted.
        /// </summary>
        public void Report(AgentPrepUpdate value) => DeviceStore.OnUi(() => apply(value));
    }
}
