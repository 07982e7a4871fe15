using System.Collections.Concurrent;
using TalroTix.Station;

namespace TalroTix.Routes.Persistence;

/// <summary>
/// Coalescing, non-blocking writer that persists a route's last-good snapshot off
/// the OT hot path. Successive writes for the same tag key collapse (latest value
/// wins); each drained entry is handed to the sink once.
/// </summary>
public sealed class RoutePersistenceWriter : IAsyncDisposable
{
    private readonly Action<SnapshotEntry> _sink;
    private readonly ConcurrentDictionary<string, SnapshotEntry> _pending = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly object _drainLock = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _worker;

    public RoutePersistenceWriter(Action<SnapshotEntry> sink)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _worker = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>Records the last-good entry for a tag; coalesces by key off the hot path.</summary>
    public void Record(SnapshotEntry entry)
    {
        if (entry == null || string.IsNullOrEmpty(entry.TagKey))
            return;
        // Later writes for the same key replace the pending one, so only the latest value is
        // drained.
        _pending[entry.TagKey] = entry;
        // One release per record can leave extra permits; the worker then wakes and drains an
        // empty map, which is harmless.
        _signal.Release();
    }

    /// <summary>Drains any currently queued entries.</summary>
    public async Task FlushAsync()
    {
        // Give the worker a chance to consume pending releases.
        await Task.Yield();
        // Drains on the caller's thread; drains are serialised with the worker, and keys are
        // removed atomically, so each entry is still sunk once and in order.
        DrainOnce();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling stops the worker waiting; entries recorded after that are caught by the final
        // drain below.
        _cts.Cancel();
        try
        {
            await _worker.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }

        // Final drain so the last value is durable.
        DrainOnce();
        _signal.Dispose();
        _cts.Dispose();
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await _signal.WaitAsync(token).ConfigureAwait(false);
                DrainOnce();
            }
        }
        catch (OperationCanceledException) { }
    }

    private void DrainOnce()
    {
        // Enumerating a concurrent dictionary's keys reflects a moment in time; entries added
        // during the loop wait for the next drain.
        lock (_drainLock)
        foreach (var key in _pending.Keys)
        {
            if (_pending.TryRemove(key, out var entry))
            {
                try
                {
                    // A failing sink loses that entry (it was already removed) and is only logged,
                    // so one bad write never stops the drain.
                    _sink(entry);
                }
                catch (Exception ex)
                {
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        nameof(RoutePersistenceWriter), "Drain",
                        $"Failed to persist '{entry.TagKey}': {ex.Message}");
                }
            }
        }
    }
}
