namespace Pelveza.Establishment.MachineObservation;

/// <summary>
/// Supplies the operator-visible provenance history
/// (<see cref="IEstablishmentObservation.Provenance"/>) from the same ledger the
/// installation reads, opened for observation and adapted to the current reading.
/// </summary>
public sealed class ProvenanceView : IProvenanceView
{
    private readonly string _provenanceRoot;

    private static readonly Pelveza.InstallationModel.ObserverIdentity Observer =
        new("PelvezaEstablishment");

    private static readonly Pelveza.InstallationModel.AcquisitionPass Pass =
        new("establishment-observation", "provenance");

    /// <param name="provenanceRoot">The record tree; defaults to the store's
    /// fixed location.</param>
    public ProvenanceView(
        string? provenanceRoot = null)
    {
        // A null root uses the provenance store's fixed default locus, the same ledger the
        // installation reads.
        _provenanceRoot = provenanceRoot
                          ?? Pelveza.ProvenanceStore.Object8Store.DefaultLocus;
    }

    public Pelveza.InstallationModel.Object8Adaptation Observe()
    {
        // The ledger is opened for observation only, and the result is adapted under this view's
        // own observer identity and pass.
        var reader =
            Pelveza.ProvenanceStore.Object8Store.OpenForObservation(
                _provenanceRoot);
        return Pelveza.ProvenanceStore.Object8StoreReading.Adapt(
            reader, Observer, Pass);
    }
}
