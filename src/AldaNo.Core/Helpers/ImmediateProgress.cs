namespace AldaNo.Core.Helpers;

/// <summary>
/// An IProgress that runs the handler synchronously on the calling thread.
/// Unlike Progress{T}, it keeps no reference to the SynchronizationContext it
/// was created in, so it is safe to use from a background thread.
/// </summary>
public sealed class ImmediateProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;

    public ImmediateProgress(Action<T> handler)
    {
        _handler = handler;
    }

    /// <summary>
    /// The handler runs on whichever thread calls Report, so it must marshal any UI work itself.
    /// </summary>
    public void Report(T value) => _handler(value);
}
