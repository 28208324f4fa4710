namespace Pelveza.Establishment.MachineObservation;

/// <summary>
/// Supplies <see cref="IMachineTrustView"/>: the machine-trust boundary's judgment over the
/// material in the machine store, the selector the carrier commits, and the admissions the ledger
/// records, for the one serving principal.
/// </summary>
public sealed class MachineTrustView : IMachineTrustView
{
    private readonly string _selectorCarrierPath;
    private readonly System.Security.Cryptography.X509Certificates.StoreLocation _location;
    private readonly string _storeName;

    /// <param name="selectorCarrierPath">The managed carrier whose <c>MachineTrust:Certificate</c>
    /// section names the material.</param>
    public MachineTrustView(
        string selectorCarrierPath,
        System.Security.Cryptography.X509Certificates.StoreLocation location =
            System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
        string storeName = "My")
    {
        _selectorCarrierPath = selectorCarrierPath;
        _location = location;
        _storeName = storeName;
    }

    public Pelveza.InstallationModel.TrustBoundaryAssessment Assess()
    {
        var (outcome, material) =
            Pelveza.InstallationProbes.MachineTrustProbe.ObserveMaterial(_location, _storeName);
        return Pelveza.InstallationModel.MachineTrustBoundary.Assess(
            outcome,
            material,
            Pelveza.InstallationProbes.TrustSelectorProbe.Observe(_selectorCarrierPath, _location),
            Pelveza.ProvenanceStore.ComposedProvenanceReading.ReadAdmittedMachineTrust(),
            new Pelveza.InstallationModel.ObserverIdentity(
                Pelveza.MachineTrustGeneration.MachineTrustGenerationPolicy.ServingPrincipal));
    }
}
