using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using GalteNia.Core.Abstractions;
using GalteNia.Devices;
using GalteNia.Devices.Adb;

namespace GalteNia.App.Services;

/// <summary>
/// Talks to the MRP Companion app on the phone via `am broadcast`.
///
/// Why a broadcast and not a plain `am start`: singleTop MainActivity with
/// no ACTION_VIEW meant a second intent was ignored while the first was
/// still on screen — the status changes never reached the phone.
///
/// `am broadcast` to an app targeting Android 12+ only runs a receiver when
/// the app declared it *exported*: an implicit broadcast reaches exported
/// receivers (and manifest ones with an action filter, like this one), but
/// not non-exported ones. Making the receiver non-exported would need a
/// per-app signature permission.
/// sendBroadcast is fire-and-forget from the phone's side but `am broadcast`
/// still blocks up to ~10s per send, so sends are coalesced into one pump
/// per device and stale states are dropped if we fall behind.
/// </summary>
public sealed class AgentLink
{
    private sealed record Status(string State, int Pct, string Stage, DateTime At);
    private static AgentLink? _shared;
    private readonly AdbClient _adb;
    /// <summary>
    /// The first caller's AdbClient is kept. Later arguments are ignored.
    /// </summary>
    public static AgentLink Shared(AdbClient adb) => _shared ?? (_shared = new AgentLink(adb));

    public const string Action = "in.dravovia.galtenia.companion.PC_STATUS";

    /// <summary>
    /// _want holds only the latest unsent status per device, so a newer Report overwrites one not
    /// yet sent. _sent is the last broadcast that succeeded.
    /// </summary>
    private readonly ConcurrentDictionary<string, Status> _want = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Status> _sent = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set: a key is present while a pump runs for that device.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _busy = new(StringComparer.Ordinal);
    /// <summary>High-water mark of the transfer bar. Two workers update it at
    /// once (the parallel scanner), so a naïve read-then-write let one regress
    /// the other and the phone's bar oscillated.</summary>
    private readonly ConcurrentDictionary<string, int> _floor = new(StringComparer.Ordinal);

    private AgentLink(AdbClient adb) => _adb = adb;

    /// <summary>Fired after each successful broadcast, with phone+state.</summary>
    public event Action<string, string>? StateSent;

    public void Report(string deviceId, string state, int pct = 0, string stage = "")
    {
        if (string.IsNullOrEmpty(deviceId)) return;
        pct = Math.Clamp(pct, 0, 100);
        // Step changes restart the bar, except scanning and saving, which keep
        // their high-water mark instead of jumping back.
        if (state is "scanning" or "saving")
            pct = _floor[deviceId] = Math.Max(_floor.GetValueOrDefault(deviceId), pct);
        else _floor[deviceId] = 0;
        _want[deviceId] = new Status(state, pct, stage, DateTime.UtcNow);
        // TryAdd lets only one producer start a pump. The others just leave their status in _want.
        if (_busy.TryAdd(deviceId, 0))
            _ = Task.Run(() => PumpAsync(deviceId));
    }

    /// <summary>
    /// Per-device state, resent on plug-in. Busy states are left alone while
    /// fresh; `done` is repeated for a minute, then it falls back to ready.
    /// </summary>
    public void Heartbeat(string deviceId)
    {
        if (_sent.TryGetValue(deviceId, out var cur))
        {
            var age = DateTime.UtcNow - cur.At;
            // A live transfer reported within the last 30s is not overwritten
            // with "ready".
            if (cur.State is "scanning" or "saving" && age < TimeSpan.FromSeconds(30)) return;
            // While fresh, done is resent at 100% with its last stage, so the phone keeps showing
            // completion.
            if (cur.State == "done" && age < TimeSpan.FromMinutes(1)) { Report(deviceId, "done", 100, cur.Stage); return; }
        }
        Report(deviceId, "ready");
    }

    public async Task ShowAsync(string deviceId, string state)
    {
        try
        {
            // Only a confirmed install counts: an unknown answer is treated
            // like "not installed".
            if (await _adb.PackagePresentAsync(deviceId, MrpAgent.Package, default).ConfigureAwait(false) != true) return;
            await _adb.StartActivityAsync(deviceId, $"{MrpAgent.Package}/.MainActivity", new Dictionary<string, string>
            {
                ["pc_state"] = state, ["pc_pct"] = "0",
            }, default).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
        {
            Serilog.Log.Information("MRP-Agent screen not opened on {Device}: {Message}", deviceId, ex.Message);
        }
    }

    private async Task PumpAsync(string deviceId)
    {
        try
        {
            while (_want.TryRemove(deviceId, out var want))
            {
                // An identical status is skipped within 6 s of the last send. An older one is sent
                // again, which is how Heartbeat repeats a state.
                if (_sent.TryGetValue(deviceId, out var cur) && cur.State == want.State
                    && cur.Pct == want.Pct && cur.Stage == want.Stage
                    && want.At - cur.At < TimeSpan.FromSeconds(6)) continue;
                var r = await _adb.ShellAsync(deviceId, ["am", "broadcast", "-a", Action,
                    "-p", MrpAgent.Package, "--es", "pc_state", want.State, "--es", "pc_pct", want.Pct.ToString(CultureInfo.InvariantCulture),
                    "--es", "pc_stage", want.Stage]).ConfigureAwait(false);
                // The status taken from _want is dropped on failure. Only a later Report sends
                // anything again.
                if (r.IsFailure) break;
                // At is stamped at send time, so the 6 s and heartbeat windows count from
                // delivery, not from the request.
                _sent[deviceId] = want with { At = DateTime.UtcNow };
                StateSent?.Invoke(deviceId, want.State);
                // During this gap newer Reports replace each other in _want, so only the latest is
                // sent.
                await Task.Delay(250).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception) { }
        finally
        {
            _busy.TryRemove(deviceId, out _);
            // Re-check after releasing: a producer that arrived while we were
            // draining would otherwise see _busy occupied and never pump.
            if (_want.ContainsKey(deviceId) && _busy.TryAdd(deviceId, 0))
                _ = Task.Run(() => PumpAsync(deviceId));
        }
    }
}
