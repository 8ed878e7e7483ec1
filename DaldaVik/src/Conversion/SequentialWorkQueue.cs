namespace DaldaVik.Conversion;

/// <summary>
/// Runs queued actions one after another on the thread pool. WaitForDrain() blocks until
/// everything queued so far has run.
/// </summary>
public sealed class SequentialWorkQueue
{
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    public void Enqueue(Action action)
    {
        lock (_gate)
        {
            _tail = _tail.ContinueWith(previous =>
            {
                // Reading Exception marks an earlier failure as observed, and the queue carries
                // on. Each action runs whether or not the one before it failed.
                _ = previous.Exception;
                action();
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    public void WaitForDrain()
    {
        Task observed;
        // Only work queued before this moment is waited for. Actions added later are not.
        lock (_gate) observed = _tail;
        try { observed.GetAwaiter().GetResult(); }
        catch { /* a failed action must not keep the caller blocked */ }
    }
}
