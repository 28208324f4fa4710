namespace Pelveza.ServiceHost.FirstRun;

/// <summary>
/// The shared notification the first-run ceremony uses to wake the host's own assignment
/// heartbeat, so recovery activation does not wait for its next scheduled pass. Inert when no
/// pass is running: a signal nobody waits for is dropped.
/// </summary>
public sealed class RecoveryCeremonyTrigger
{
    private TaskCompletionSource _signal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Wakes every pass waiting now; a later wait waits for the next signal.</summary>
    public void Signal() =>
        Interlocked.Exchange(ref _signal, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();

    /// <summary>The heartbeat's wait: returns at the next signal or when its period has passed.</summary>
    public async Task WaitAsync(TimeSpan period, CancellationToken ct = default)
    {
        var signal = Volatile.Read(ref _signal).Task;
        await Task.WhenAny(signal, Task.Delay(period, ct));
        ct.ThrowIfCancellationRequested();
    }
}
