namespace AldaNo.Core.Helpers;

/// <summary>
/// Coalesces bursty asynchronous refresh triggers. Calls the refresh delegate
/// immediately if nothing is in flight. If a Trigger arrives mid-flight, the
/// in-flight refresh runs to completion and then re-runs once — triggers
/// during that follow-up are absorbed (one queued re-run, not N).
/// </summary>
public sealed class SingleFlightRefresher
{
    private readonly Func<Task> _refresh;
    private readonly Action<Exception>? _onError;
    // Lock-guarded state: _running and _rerunQueued are read/written together
    // from Trigger() (caller's thread) and RunAsync (post-await continuation).
    // Continuation thread can differ across awaits; a single lock keeps the
    // pair coherent without atomic-pair gymnastics.
    private readonly object _lock = new();
    private bool _running;
    private bool _rerunQueued;

    public SingleFlightRefresher(Func<Task> refresh, Action<Exception>? onError = null)
    {
        _refresh = refresh;
        _onError = onError;
    }

    public void Trigger()
    {
        lock (_lock)
        {
            // Mid-flight triggers only set a flag, so any number of them collapse into one
            // follow-up run.
            if (_running) { _rerunQueued = true; return; }
            _running = true;
        }
        // Fire-and-forget; refresh errors never reach the caller and go to the error callback, or
        // are dropped if none.
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        while (true)
        {
            try { await _refresh(); }
            catch (Exception ex) { _onError?.Invoke(ex); }
            lock (_lock)
            {
                // The flag is checked and _running cleared under the same lock, so a trigger
                // arriving now either queues a rerun or starts a new run, never neither.
                if (_rerunQueued) { _rerunQueued = false; continue; }
                _running = false;
                break;
            }
        }
    }
}
