using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;

namespace GalteNia.Devices.Agent;

/// <summary>
/// The whole agent handshake for ONE device — install, update and launch of the
/// companion. No UI, no ADB strings: the owner-facing facts come out as
/// <see cref="AgentPrepUpdate"/>s on a progress stream.
///
/// Version matrix (bundled companion):
///   nothing installed        → Installing → install
///   installed &lt; bundled       → Installing → install in place
///   installed == bundled     → open
///   installed &gt; bundled (dev-produced higher number) → open as-is
/// </summary>
public sealed class AgentPreparer
{
    private readonly IAgentDevice _device;
    private readonly AgentPrepTiming _timing;
    private readonly int _bundledVersion;

    public AgentPreparer(IAgentDevice device, AgentPrepTiming? timing = null,
        int bundledVersion = MrpAgent.BundledVersionCode)
    {
        _device = device;
        _timing = timing ?? new AgentPrepTiming();
        _bundledVersion = bundledVersion;
    }

    /// <summary>
    /// Run the handshake. <paramref name="apkPath"/> null/empty is allowed when
    /// the companion is already at (or past) bundled — the gate normally
    /// short-circuits before calling us, but PrepareAsync is idempotent and a
    /// second caller must not need to know that.
    /// </summary>
    public async Task<AgentPrepUpdate> PrepareAsync(string deviceId, string apkPath,
        string manufacturer,
        IProgress<AgentPrepUpdate>? progress = null, CancellationToken ct = default)
    {
        bool installedNow = false;
        Emit(new AgentPrepUpdate(AgentPrepPhase.Checking, AgentBlock.None, false, null));

        // ── version matrix: already current or ahead goes straight to opening ──
        int? installed = await _device.GetVersionCodeAsync(deviceId, ct).ConfigureAwait(false);
        // A null version means no package was read. That counts as not current, so it goes down
        // the install path.
        bool current = installed is int v && v >= _bundledVersion;

        if (!current)
        {
            // A real update needs a package. Nothing here is a genuine terminal:
            // there is no agent to ship.
            if (string.IsNullOrWhiteSpace(apkPath) || !System.IO.File.Exists(apkPath))
                return Emit(new AgentPrepUpdate(AgentPrepPhase.Failed, AgentBlock.BadPackage,
                    false, "no agent package on this PC"));

            // The two counters are separate, so contention retries never use up the owner's budget
            // and owner retries never use up the transient one.
            int transient = 0, owner = 0;
            bool replacedOtherBuild = false;

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                Emit(new AgentPrepUpdate(AgentPrepPhase.Installing, AgentBlock.None, false, null));

                // Each pass emits Installing again, so the UI leaves WaitingForOwner or
                // Blocked as soon as a retry starts.
                var result = await _device.InstallAsync(deviceId, apkPath, ct).ConfigureAwait(false);
                if (result.IsSuccess) { installedNow = true; break; }   // package current; open now

                // The string helpers below need a non-null value. A null error is matched as empty
                // and classifies as Unknown.
                string error = result.Error ?? "";

                // A higher build is already on the device: Android refuses the
                // downgrade, so the installed build is used as it is.
                if (AgentInstallFailure.IsDowngrade(error)) break;   // device runs a higher build → treat as current

                // Different signing key, same package name: one uninstall-then-install.
                if (AgentInstallFailure.IsOtherSignature(error) && !replacedOtherBuild)
                {
                    // The flag is set before removing, so a second signature mismatch falls
                    // through to Classify instead of looping on uninstall. The removal's Result is
                    // not checked; the next install attempt reveals its effect.
                    replacedOtherBuild = true;
                    await _device.RemoveAsync(deviceId, ct).ConfigureAwait(false);
                    continue;
                }

                // Offline and Unknown are neither final nor owner-side, so they take the transient
                // branch below.
                var block = AgentInstallFailure.Classify(error, manufacturer);

                if (AgentInstallFailure.IsFinal(block))
                    return Emit(new AgentPrepUpdate(
                        block == AgentBlock.BadPackage ? AgentPrepPhase.Failed : AgentPrepPhase.Blocked,
                        block, false, error));

                if (AgentInstallFailure.IsOwnerSide(block))
                {
                    var phase = block is AgentBlock.VerifierPrompt or AgentBlock.OwnerConfirm
                        ? AgentPrepPhase.WaitingForOwner        // a prompt on the phone is waiting
                        : AgentPrepPhase.Blocked;               // toggle blocked / fleet policy
                    Emit(new AgentPrepUpdate(phase, block, false, error));
                    // Patience doesn't unblock this by itself. After OwnerAttempts
                    // tries we stop churning; the outcome is not cached, so a fresh
                    // device event or scan starts over.
                    if (++owner >= _timing.OwnerAttempts)
                        return new AgentPrepUpdate(phase, block, false, error);
                    await Task.Delay(_timing.OwnerDelay(owner), ct).ConfigureAwait(false);
                }
                else
                {
                    if (++transient >= _timing.TransientAttempts)
                        return Emit(new AgentPrepUpdate(AgentPrepPhase.Failed, block, false, error));
                    await Task.Delay(_timing.TransientDelay(transient), ct).ConfigureAwait(false);
                }
            }
        }

        ct.ThrowIfCancellationRequested();
        Emit(new AgentPrepUpdate(AgentPrepPhase.Opening, AgentBlock.None, installedNow, null));
        var open = await _device.OpenAsync(deviceId, ct).ConfigureAwait(false);
        if (open.IsFailure)
        {
            // The companion may need its first-run permission grant beat.
            await Task.Delay(_timing.TransientDelay(1), ct).ConfigureAwait(false);
            open = await _device.OpenAsync(deviceId, ct).ConfigureAwait(false);
        }

        return Emit(open.IsSuccess
            ? new AgentPrepUpdate(AgentPrepPhase.Ready, AgentBlock.None, installedNow, null)
            : new AgentPrepUpdate(AgentPrepPhase.Failed, AgentBlock.Unknown, installedNow, open.Error));

        // Every returned update is also reported, except the owner-cap exit. That way the progress
        // stream always ends on the final outcome.
        AgentPrepUpdate Emit(AgentPrepUpdate u)
        {
            progress?.Report(u);
            return u;
        }
    }
}
