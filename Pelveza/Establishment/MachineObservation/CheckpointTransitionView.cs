namespace Pelveza.Establishment.MachineObservation;

/// <summary>
/// Supplies <see cref="IEstablishmentObservation.TransitionInFlight"/> from the
/// checkpoint the installation writes.
/// </summary>
public sealed class CheckpointTransitionView : ITransitionInFlightView
{
    private readonly string _checkpointRoot;

    private static readonly Pelveza.InstallationModel.ObserverIdentity Observer =
        new("PelvezaEstablishment");

    private static readonly Pelveza.InstallationModel.AcquisitionPass Pass =
        new("establishment-observation", "transition-in-flight");

    /// <param name="checkpointRoot">The checkpoint source's reserved directory;
    /// defaults to the fixed reserved location the installation's own checkpoint
    /// store uses.</param>
    public CheckpointTransitionView(
        string? checkpointRoot = null)
    {
        // A null root falls back to the installation's own checkpoint location, so both read the
        // same directory.
        _checkpointRoot = checkpointRoot
                          ?? Pelveza.InstallationContinuation.
                              CheckpointAdmissionStore.DefaultLocus;
    }

    public TransitionInFlightFinding Observe()
    {
        var observation =
            Pelveza.InstallationProbes.Object4CheckpointProbe.Read(_checkpointRoot);
        var adapted = Pelveza.InstallationModel.Object4Adapter.Adapt(
            observation, Observer, Pass);

        // A transition in flight wins over an incomplete observation, so a partial read that still
        // shows a half-done step reports InFlight rather than Unobservable.
        if (Pelveza.InstallationModel.Object4Queries.AnyTransitionInFlight(adapted))
            return TransitionInFlightFinding.InFlight;
        // Only when no transition is seen does incompleteness matter; None is returned only for
        // a complete read with nothing in flight.
        if (Pelveza.InstallationModel.Object4Queries.ObservationIncomplete(adapted))
            return TransitionInFlightFinding.Unobservable;
        return TransitionInFlightFinding.None;
    }
}
