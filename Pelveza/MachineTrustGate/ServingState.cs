namespace Pelveza.MachineTrustGate;

/// <summary>
/// The host's own statement of where it stands against its serving gate, as the
/// servicing pipe answers it.
/// </summary>
public enum HostServingState
{
    /// <summary>The host is running its startup gates and has not yet started serving.</summary>
    Starting = 1,
    /// <summary>The host passed its gates and has started.</summary>
    Ready = 2,
    /// <summary>The host reached a serving gate it did not pass; the report carries the reason.</summary>
    Refused = 3,
}

/// <summary>One answer of the servicing pipe. Only <see cref="HostServingState.Refused"/> carries a reason.</summary>
public sealed record ServingStateReport(HostServingState State, string? Reason = null);

/// <summary>
/// The serving state of this process. It starts as <see cref="HostServingState.Starting"/>;
/// the host marks it serving once it has started, or refused when a gate refuses.
/// A refusal is final: a later <see cref="MarkServing"/> does not overwrite it.
/// </summary>
public sealed class ServingStateHolder
{
    private ServingStateReport _current = new(HostServingState.Starting);

    public ServingStateReport Current => Volatile.Read(ref _current);

    public void MarkServing()
    {
        var starting = Volatile.Read(ref _current);
        if (starting.State == HostServingState.Starting)
            Interlocked.CompareExchange(ref _current, new ServingStateReport(HostServingState.Ready), starting);
    }

    public void MarkRefused(string reason) =>
        Volatile.Write(ref _current, new ServingStateReport(HostServingState.Refused, reason));
}
