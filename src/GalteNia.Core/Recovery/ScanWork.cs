namespace GalteNia.Core.Recovery;

/// <summary>
/// How far the running stage has got through its own work, in the unit it measures itself by.
/// Extractors advance it as they read; the engine and the scan screen take snapshots of it.
/// </summary>
public sealed class ScanWork
{
    private readonly object _gate = new();
    private WorkUnit _unit;
    private long _itemsDone, _itemsTotal, _bytesDone, _bytesTotal;
    private string? _activity;

    /// <summary>What the stage is doing now; null clears it.</summary>
    public void SetActivity(string? activity) { lock (_gate) _activity = activity; }

    /// <summary>The unit the stage's progress is counted in.</summary>
    public void Measure(WorkUnit unit) { lock (_gate) _unit = unit; }

    public void AddPlanned(long items, long bytes) { lock (_gate) { _itemsTotal += items; _bytesTotal += bytes; } }

    public void AddPlannedBytes(long bytes) => AddPlanned(0, bytes);

    public void Advance(long items, long bytes) { lock (_gate) { _itemsDone += items; _bytesDone += bytes; } }

    /// <summary>
    /// A byte-progress sink for a copy or a carve that reports its absolute position: bytes
    /// reported are counted from <paramref name="start"/>, which was done before.
    /// </summary>
    public IProgress<long> BytesFrom(long start)
    {
        lock (_gate) _bytesDone += start;
        long last = start;
        return new Progress(v => { lock (_gate) { _bytesDone += v - last; last = v; } });
    }

    public WorkSnapshot Snapshot()
    {
        lock (_gate) return new WorkSnapshot(_unit, _itemsDone, _itemsTotal, _bytesDone, _bytesTotal, _activity);
    }

    private sealed class Progress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}

/// <summary>One reading of a <see cref="ScanWork"/>.</summary>
public sealed record WorkSnapshot(WorkUnit Unit, long ItemsDone, long ItemsTotal, long BytesDone, long BytesTotal, string? Activity)
{
    /// <summary>Done and planned in the stage's own unit.</summary>
    public (long Done, long Total) InUnit => Unit == WorkUnit.Bytes ? (BytesDone, BytesTotal) : (ItemsDone, ItemsTotal);

    /// <summary>Share done, or null while nothing is planned.</summary>
    public double? Fraction => InUnit is var (done, total) && total > 0 && Unit != WorkUnit.None ? Math.Min(1d, (double)done / total) : null;
}
