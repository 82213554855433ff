using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNia.App.Localization;
using GalteNia.App.ViewModels;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Agent;
using Serilog;

namespace GalteNia.App.Services;

/// <summary>
/// Makes the agent ready on each connected phone (<see cref="AgentPreparer"/>).
/// It is also the point that scans and collects go through before they use the agent.
/// <see cref="EnsureAsync"/> joins a preparation that is already running for the same
/// phone, or starts one.
/// <para>
/// Automatic preparation starts when a phone appears and the settings allow it.
/// </para>
/// </summary>
public sealed partial class AgentPrepService : ObservableObject
{
    private readonly DeviceStore _store;
    private readonly AppState _state;
    private readonly AppSettings? _settings;
    private readonly IAgentDevice? _device;
    private readonly AgentPreparer? _preparer;

    [ObservableProperty]
    private AgentPrepItem? _current;

    // No automatic preparation in a scripted --snapshot run.
    private readonly bool _automatic =
        !Environment.GetCommandLineArgs().Contains("--snapshot");

    // deviceId -> CTS/Task of a preparation in course.
    private readonly Dictionary<string, Run> _running =
        new(StringComparer.Ordinal);

    // Phones already dealt with in this run: no automatic retry.
    private readonly HashSet<string> _handled = new(StringComparer.Ordinal);

    // Phones collected from: their `_handled` entry survives a disconnect (see Sync below).
    private readonly HashSet<string> _collected = new(StringComparer.Ordinal);

    // Phones whose agent was removed: their `_handled` entry survives a loss of eligibility.
    private readonly HashSet<string> _removed = new(StringComparer.Ordinal);

    public ObservableCollection<AgentPrepItem> Items { get; } = new();

    /// <summary>Design-time only.</summary>
    public AgentPrepService() { }

    public AgentPrepService(DeviceStore store, AppState state, AppSettings settings, AdbClient adb)
    {
        _store = store;
        _state = state;
        _settings = settings;

        _device = new AdbAgentDevice(adb);
        _preparer = new AgentPreparer(_device);

        store.Changed += (_, _) => Sync();
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.SelectedDevice))
                Current = For(_state.SelectedDevice?.DeviceId);
        };

        Sync();
    }

    /// <summary>The item for one phone, or null.</summary>
    public AgentPrepItem? For(string? deviceId)
        => deviceId is null ? null : Items.FirstOrDefault(i => i.DeviceId == deviceId);

    /// <summary>Where the build lives (<see cref="AppSettings.EffectiveCompanionApk"/>).</summary>
    private string ApkPath => _settings?.EffectiveCompanionApk ?? "";

    /// <summary>Only a phone that can take the agent: Android, ready, shell access,
    /// and no MTP shell path.</summary>
    private static bool CanTakeAgent(DeviceItem d)
        => d is { IsAndroid: true, IsReady: true } &&
           d.Model.AccessLevel >= DeviceAccessLevel.ShellReady &&
           d.Model.MtpShellPath is null;

    /// <summary>Follow the list of devices: one item per phone, automatic
    /// preparation where appropriate.</summary>
    public void Sync()
    {
        if (_store is null)
            return;

        // Items whose phone the store still knows; everything else in Items is treated as
        // disconnected below.
        var connected = new HashSet<AgentPrepItem>(
            Items.Where(i => _store.Find(i.DeviceId) is not null));

        // A phone that has gone: stop its preparation and drop its item.
        foreach (var gone in Items.Where(i => !connected.Contains(i)).ToList())
        {
            // Cancelling is enough here: the run's own finally removes it from _running and
            // disposes its token source.
            if (_running.TryGetValue(gone.DeviceId, out var run))
                run.Cts.Cancel();
            Items.Remove(gone);
            // A collected phone keeps its _handled entry, so plugging it back in does not start
            // another automatic install.
            _removed.Remove(gone.DeviceId);
            if (!_collected.Contains(gone.DeviceId))
                _handled.Remove(gone.DeviceId);   // else a re-plugged phone goes unprepared
        }

        // Imported devices get no item; they are not live phones.
        foreach (var model in _store.Devices.Where(d => d.IsAndroid && !d.IsImported).ToList())
        {
            var item = For(model.DeviceId);
            if (item is null)
            {
                item = new AgentPrepItem { DeviceId = model.DeviceId };
                Items.Add(item);
            }

            // A phone with a preparation in course is left alone, so its progress state is not
            // overwritten.
            if (_running.ContainsKey(model.DeviceId))
                continue;

            if (!CanTakeAgent(model))
            {
                // Only set the waiting label when it would change something, which avoids needless
                // property-change notifications on every sync.
                if (item.State != AgentPrepState.Idle || item.Title.Length == 0)
                    Set(item, AgentPrepState.Idle, Loc.Label("Waiting For USB Debugging"));
                // Once the phone becomes eligible again, automatic preparation may run again for
                // it, unless it was collected from or had the agent removed.
                if (!_collected.Contains(model.DeviceId) && !_removed.Contains(model.DeviceId))
                    _handled.Remove(model.DeviceId);
                continue;
            }

            // A phone already prepared, collected or removed in this run is not retried
            // automatically.
            if (_handled.Contains(model.DeviceId))
                continue;

            // Install-on-demand instead of automatic: nothing is installed until a
            // task needs the phone's apps.
            if (_settings?.AutoPrepareAgent != true)
            {
                Set(item, AgentPrepState.Idle, Loc.Label("Installs When Needed"));
                continue;
            }

            if (ApkPath.Length == 0)
            {
                // No build in this checkout.
                Set(item, AgentPrepState.Idle,
                    Loc.Label("MRP-Agent Not Included"));
                continue;
            }

            // In a --snapshot run the item keeps whatever state it had; nothing is started.
            if (_automatic)
                Start(model.DeviceId, item, model.Model.Manufacturer);
        }
        // The selected phone's item may have been created or removed above, so Current is
        // refreshed.
        Current = For(_state?.SelectedDevice?.DeviceId);
    }

    /// <summary>
    /// The item for one phone, ready: either right away, or after the tracked
    /// preparation that is already in course has finished. Called by the scan and
    /// the collect before they talk to the phone's apps.
    /// </summary>
    public Task EnsureAsync(string deviceId, CancellationToken ct = default)
    {
        // The design-time instance has no store or preparer and reports immediate completion.
        if (_store is null || _preparer is null)
            return Task.CompletedTask;

        // Joining the running task keeps two installs from racing on one phone; the caller's token
        // is not attached to it.
        if (_running.TryGetValue(deviceId, out var run))
            return run.Task;    // the preparation already running for this phone

        // Only a phone that can take the agent.
        var model = _store.Find(deviceId);
        // An unknown or ineligible phone is not an error: the caller goes on, and later calls to
        // the phone's apps report the problem.
        if (model is null || !CanTakeAgent(model))
            return Task.CompletedTask;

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

        // A new preparation: the phone no longer counts as collected.
        _collected.Remove(deviceId);
        _removed.Remove(deviceId);
        var task = Start(deviceId, item, model.Model.Manufacturer);

        // The caller giving up cancels the preparation.
        if (ct.CanBeCanceled)
            ct.Register(() => DeviceStore.OnUi(() =>
            {
                if (_running.TryGetValue(deviceId, out var run))
                    run.Cts.Cancel();
            }));

        return task;
    }

    /// <summary>Remove the agent, but only when this tool installed it.</summary>
    public async Task RemoveIfOursAsync(string deviceId, CancellationToken ct = default)
    {
        // Only an item marked InstalledByUs is removed, so an agent the owner installed is never
        // taken away.
        var item = For(deviceId);
        if (_device is null || item is null || !item.InstalledByUs)
            return;

        // Stop a preparation still running for this phone first.
        if (_running.TryGetValue(deviceId, out var run))
        {
            // Awaiting the cancelled run keeps its late progress from overwriting the Removed
            // state set below.
            run.Cts.Cancel();
            try { await run.Task; }
            catch (OperationCanceledException) { /* intended */ }
        }

        // On failure, InstalledByUs stays true, so exit clean-up may try again.
        var r = await Task.Run(() => _device.RemoveAsync(deviceId, ct), ct);
        if (r.IsFailure)
        {
            Log.Information(
                "MRP-Agent not removed from {Device}: {Error}",
                deviceId, r.Error);
            return;
        }

        _handled.Add(deviceId);   // do not prepare the agent again on a later sync
        _removed.Add(deviceId);
        item.InstalledByUs = false;
        Set(item, AgentPrepState.Idle, Loc.Label("MRP-Agent Removed"));
    }

    /// <summary>A deployment outside the preparation: the item becomes ready, and
    /// counts as ours when the agent was installed just now.</summary>
    public void NoteDeployed(string deviceId, bool installedNow)
        => DeviceStore.OnUi(() =>
        {
            var item = For(deviceId);
            // A running preparation reports its own result through Apply; this note would race
            // with it.
            if (item is null || _running.ContainsKey(deviceId))
                return;
            _handled.Add(deviceId);
            if (installedNow)
                item.InstalledByUs = true;
            Set(item, AgentPrepState.Ready, Loc.Label("MRP-Agent Ready"), progress: 1);
        });

    /// <summary>A collect has read from the phone: <see cref="CleanupOnExit"/> leaves
    /// it alone, and no automatic preparation runs for it again.</summary>
    public void NoteCollected(string deviceId)
        => DeviceStore.OnUi(() =>
        {
            // The tool has taken data from this phone, so the agent is left on it at exit.
            _collected.Add(deviceId);
            _handled.Add(deviceId);
        });

    /// <summary>Remove withdrew the agent: it is not taken away again at the end, and
    /// the next collect for this phone installs it again (install-on-demand).</summary>
    public void NoteRemoved(string deviceId)
        => DeviceStore.OnUi(() =>
        {
            // Cancel after marking handled, so a sync triggered by the cancellation does not start
            // a new run.
            _handled.Add(deviceId);    // do not prepare/install on a later sync
            _removed.Add(deviceId);
            if (_running.TryGetValue(deviceId, out var run))
                run.Cts.Cancel();
            var item = For(deviceId);
            if (item is null) return;
            item.InstalledByUs = false;
            Set(item, AgentPrepState.Idle, Loc.Label("MRP-Agent Removed"));
        });

    /// <summary>
    /// At exit: removes the agent from every phone that is still ready, where this tool
    /// installed it and nothing was collected. Running preparations are cancelled, and
    /// the wait is bounded by <paramref name="limit"/>.
    /// </summary>
    public void CleanupOnExit(TimeSpan limit)
    {
        // The setting gates everything; nothing is cancelled either when clean-up is off.
        if (_device is null || _store is null || _settings?.RemoveAgentAfterCollect != true)
            return;

        foreach (var run in _running.Values)
            run.Cts.Cancel();

        // Only phones still present and ready are attempted; a gone phone would just time out.
        var ours = Items.Where(i => i.InstalledByUs && !_collected.Contains(i.DeviceId)
                                    && _store.Find(i.DeviceId) is { IsReady: true })
            .Select(i => i.DeviceId).ToList();
        if (ours.Count == 0)
            return;

        // Bounded wait: the exit does not wait longer than the limit.
        try
        {
            // The token and the Wait share the same limit: removals are cancelled at about the
            // time the wait gives up, so exit is held up by at most roughly the limit.
            using var cts = new CancellationTokenSource(limit);
            // Task.Run keeps Wait from blocking on continuations that need the UI thread, which
            // would deadlock at exit.
            Task.Run(() => Task.WhenAll(ours.Select(id =>
                _device.RemoveAsync(id, cts.Token)))).Wait(limit);
        }
        catch (Exception ex) when (ex is AggregateException or OperationCanceledException
                                        or InvalidOperationException or IOException)
        {
            // It is left behind on the phone.
            Log.Information(
                "MRP-Agent clean-up at exit did not finish: {Message}",
                ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Starts the preparation for one phone and returns its task. The task is
    /// tracked, so the scan and the collect wait for it instead of installing a
    /// second time.
    /// </summary>
    private Task Start(string deviceId, AgentPrepItem item, string? manufacturer)
    {
        var cts = new CancellationTokenSource();
        // The path is taken now, not when the task runs.
        var apk = ApkPath;
        // Marked before the task runs, so a Sync fired during preparation does not start it twice.
        _handled.Add(deviceId);

        var task = Task.Run(async () =>
        {
            var progress = new UiProgress(u => Apply(item, u));
            try
            {
                var end = await _preparer!.PrepareAsync(
                    deviceId, apk, manufacturer, progress, cts.Token).ConfigureAwait(false);

                if (end.Phase != AgentPrepPhase.Ready)
                    Log.Information("MRP-Agent on {Device}: {Phase} / {Block} ({Detail})",
                        deviceId, end.Phase, end.Block, end.Detail);
                // A non-Ready end (blocked, waiting, failed) is shown through Apply too; only the
                // log differs.
                DeviceStore.OnUi(() => Apply(item, end));
            }
            catch (OperationCanceledException)
            {
                // The device went away or the caller gave up: do not leave it in a
                // progress state.
                DeviceStore.OnUi(() =>
                {
                    // A cancel that arrives after Ready keeps the phone shown as ready.
                    if (item.State is not AgentPrepState.Ready)
                        Set(item, AgentPrepState.Idle, "");
                });
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException
                                            or Win32Exception)
            {
                Log.Warning(ex, "MRP-Agent prepare failed on {Device}", deviceId);
                DeviceStore.OnUi(() => Set(item, AgentPrepState.Failed,
                    Loc.Label("MRP-Agent Not Installed")));
            }
            finally
            {
                // The preparation may already be replaced by a new one for the same
                // phone: remove only this one.
                DeviceStore.OnUi(() =>
                {
                    // Disposing here and not in the task body keeps the token source alive for the
                    // UI-thread cancel callbacks queued before it.
                    if (_running.TryGetValue(deviceId, out var r) && r.Cts == cts)
                        _running.Remove(deviceId);
                    cts.Dispose();
                });
            }
        });

        // Registered right after Task.Run; callers run on the UI thread, and the finally also runs
        // there, so the removal can never come before this add.
        _running[deviceId] = new Run(cts, task);
        return task;
    }

    private static void Apply(AgentPrepItem item, AgentPrepUpdate u)
    {
        // Ownership is recorded from any update that reports a fresh install, even when a later
        // phase fails.
        if (u.InstalledNow)
            item.InstalledByUs = true;

        switch (u.Phase)
        {
            case AgentPrepPhase.Checking:
                Set(item, AgentPrepState.Checking, Loc.Label("Checking MRP-Agent"), progress: 0.1);
                break;

            case AgentPrepPhase.Installing:
                Set(item, AgentPrepState.Installing, Loc.Label("Installing MRP-Agent"), progress: 0.5);
                break;

            case AgentPrepPhase.Opening:
                Set(item, AgentPrepState.Opening, Loc.Label("Opening MRP-Agent"), progress: 0.9);
                break;

            case AgentPrepPhase.Ready:
                Set(item, AgentPrepState.Ready, Loc.Label("MRP-Agent Ready"), progress: 1);
                break;

            case AgentPrepPhase.WaitingForOwner:
                Set(item, AgentPrepState.WaitingForOwner,
                    Loc.Label("Waiting For The Phone"),
                    u.Block == AgentBlock.OwnerRefused
                        ? Loc.Label("Tap Install Anyway On The Phone")
                        : Loc.Label("Tap Install On The Phone"));
                break;

            case AgentPrepPhase.Blocked:
                // The title names what blocks the install and the fix says where to change it. Any
                // unmapped block falls back to a generic allow-the-install message.
                var (title, fix) = u.Block switch
                {
                    AgentBlock.NeedsUsbInstallSetting =>
                        (Loc.Label("Turn On Install Via USB"), Loc.Label("In Developer Options")),
                    AgentBlock.NeedsAutoBlockerOff =>
                        (Loc.Label("Turn Off Auto Blocker"), Loc.Label("In Security And Privacy")),
                    AgentBlock.NoSpace =>
                        (Loc.Label("Free Up Space On The Phone"), null),
                    AgentBlock.AndroidTooOld =>
                        (Loc.Label("Android Version Too Old"), null),
                    AgentBlock.Incompatible =>
                        (Loc.Label("Phone Not Supported"), null),
                    AgentBlock.AdminBlock =>
                        (Loc.Label("Installs Are Locked On This Phone"), null),
                    _ => (Loc.Label("Allow The Install On The Phone"), (string?)null)
                };
                Set(item, AgentPrepState.Blocked, Loc.Label("Install Blocked"), fix, title);
                break;

            default:
                // Reconnecting is suggested only when the phone changed during preparation.
                Set(item, AgentPrepState.Failed, Loc.Label("MRP-Agent Not Installed"),
                    u.Block == AgentBlock.PhoneChanged
                        ? Loc.Label("Reconnect The Cable")
                        : null);
                break;
        }
    }

    private static void Set(
        AgentPrepItem item, AgentPrepState state, string title,
        string? hint = null, string? fix = null, double progress = 0d)
    {
        item.State = state;
        item.Title = title;
        item.Hint = hint;
        item.Fix = fix;
        item.Progress = progress;
    }

    /// <summary>The preparation running for a phone (and the task that counts it).</summary>
    private sealed record Run(CancellationTokenSource Cts, Task Task);

    /// <summary>Progress of the exchange → the item, on the UI thread.</summary>
    private sealed class UiProgress : IProgress<AgentPrepUpdate>
    {
        private readonly Action<AgentPrepUpdate> _apply;
        public UiProgress(Action<AgentPrepUpdate> apply) => _apply = apply;
        /// <summary>
        /// The preparer reports from a pool thread; items are bound to the UI, so each update is
        /// posted there.
        /// </summary>
        public void Report(AgentPrepUpdate value)
            => DeviceStore.OnUi(() => _apply(value));
    }
}
