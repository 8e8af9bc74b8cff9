using System.Threading;
using System.Threading.Tasks;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Debounces <see cref="Trigger"/> calls and serializes <see cref="FlushAsync"/> — never
/// runs two saves at once, though a <see cref="Trigger"/> arriving mid-save still queues one
/// more.
/// </summary>
public sealed class CoalescingSaver
{
    private readonly Func<Task> _save;
    private readonly int _delayMs;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _lock = new();
    private CancellationTokenSource? _debounce;

    public CoalescingSaver(Func<Task> save, int delayMs = 400)
    {
        _save = save;
        _delayMs = delayMs;
    }

    /// <summary>Debounced save request — coalesces bursts of calls into one save.</summary>
    public void Trigger()
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            // Cancelling the pending delay means only the last call in a burst survives to save.
            _debounce?.Cancel();
            _debounce = cts = new CancellationTokenSource();
        }
        // Not awaited, so Trigger returns immediately and the save runs later on its own task.
        _ = DelayedRunAsync(cts.Token);
    }

    public async Task FlushAsync()
    {
        lock (_lock)
        {
            // A pending debounced save is dropped because this call saves right away itself.
            _debounce?.Cancel();
            _debounce = null;
        }
        await RunSerializedAsync();
    }

    private async Task DelayedRunAsync(CancellationToken ct)
    {
        try { await Task.Delay(_delayMs, ct); }
        catch (TaskCanceledException) { return; }
        // The delay can finish just as a cancel arrives, so the token is checked again before
        // saving.
        if (ct.IsCancellationRequested) return;
        await RunSerializedAsync();
    }

    private async Task RunSerializedAsync()
    {
        // The gate admits one save at a time. A save requested mid-save waits for it instead of
        // overlapping.
        await _gate.WaitAsync();
        try
        {
            await _save();
        }
        finally
        {
            _gate.Release();
        }
    }
}
