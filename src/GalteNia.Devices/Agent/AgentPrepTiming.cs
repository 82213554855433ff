namespace GalteNia.Devices.Agent;

/// <summary>
/// Backoff for <see cref="AgentPreparer"/>. Two worlds, two timings:
///
/// TRANSIENT (contention — owner tooling briefly holding adb): a little
/// patience. Delays grow (capped at 20s) for a few attempts and then the run
/// reports Failed.
///
/// OWNER-SIDE (toggle off, permission, build policy): patience doesn't help much.
/// The run keeps retrying every 5–15s while the owner acts on the phone, and
/// after <see cref="OwnerAttempts"/> tries it stops; a fresh device event or scan
/// starts a new run.
/// </summary>
public sealed record AgentPrepTiming
{
    public int TransientAttempts { get; init; } = 3;
    /// <summary>
    /// Attempt n waits 2·n² seconds, capped at 20: 2s, 8s, 18s, then 20s. With 3 attempts only the
    /// first two delays run, because the third failure returns.
    /// </summary>
    public Func<int, TimeSpan> TransientDelay { get; init; } = n =>
        TimeSpan.FromSeconds(Math.Min(2 * n * n, 20));

    public int OwnerAttempts { get; init; } = 40;
    /// <summary>
    /// Attempts 1–3 wait 5s, 4–10 wait 10s, and 11 on wait 15s. The delay after the last attempt
    /// never runs, so 40 attempts sleep 15+70+435 = 520s in total.
    /// </summary>
    public Func<int, TimeSpan> OwnerDelay { get; init; } = n =>
        TimeSpan.FromSeconds(n <= 3 ? 5 : n <= 10 ? 10 : 15);

    /// <summary>
    /// Zero delays and only three owner attempts, so every branch finishes without real waiting.
    /// </summary>
    public static AgentPrepTiming Immediate { get; } = new()
    {
        TransientDelay = _ => TimeSpan.Zero,
        OwnerDelay     = _ => TimeSpan.Zero,
        OwnerAttempts  = 3,
    };
}
