using Pelveza.InstallationModel;

namespace Pelveza.ProvenanceStore;

// The accepted machine-trust admission locus and its reader for the
// Installation Model's machine-trust provenance admission. A thin composition over
// the Object-8 engine with scoped categories (entry immutability + transition-only
// supersession) and a narrow admission vocabulary; it does not broaden the general
// provenance-store surface (no revocation/GC here).
public sealed class MachineTrustAdmissionLocus
{
    private readonly Object8Store _store;

    private MachineTrustAdmissionLocus(Object8Store store)
    {
        _store = store;
    }

    // The canonical locus: a dedicated store beside the general locus (sibling root).
    public static string DefaultLocus => Path.Combine(Path.GetDirectoryName(Object8Store.DefaultLocus)!, "provenance-machine-trust");

    // Writer = admitter/admission executor; readers include verifier/reader/observer/composer.
    public static MachineTrustAdmissionLocus Establish(string root, IReadOnlyList<string> writerPrincipals, IReadOnlyList<string>? readerPrincipals = null)
        => new(Object8Store.EstablishProtected(root, writerPrincipals, readerPrincipals));

    /// <summary>
    /// Unlike OpenForAppend, a null root here falls back to DefaultLocus.
    /// </summary>
    public static MachineTrustAdmissionLocus OpenForObservation(string? root = null) => new(Object8Store.OpenForObservation(root ?? DefaultLocus));

    public static MachineTrustAdmissionLocus OpenForAppend(string root, IReadOnlyList<string> sealPrincipals) => new(Object8Store.OpenForAppend(root, sealPrincipals));

    public string Root => _store.Root;

    // The admission act: one committed intent naming exactly one admitted transition and its
    // artifact reference. Path/name/file/transaction identity carries no trust meaning.
    public void AppendAdmissionIntent(System.Security.Cryptography.X509Certificates.StoreLocation location, string storeName, string thumbprint, ProvenanceCategory category, RecordedDisposition disposition, LineageAssociation lineage, string entryIdentity, string appendId, string? admittedTransitionId = null)
    {
        // The artifact reference comes from location, store name and thumbprint only, so two
        // intents for the same certificate share one reference.
        var artifactRef = MachineTrustProvenance.ArtifactRefFor(MachineTrustProvenance.MaterialIdentity(location, storeName, thumbprint));
        Append(ProvenanceAppend.Intent(appendId, entryIdentity, artifactRef, category, disposition, admittedTransitionId, lineage));
    }

    /// <summary>
    /// A completion carries no material of its own; it points back to the intent through
    /// entryIdentity.
    /// </summary>
    public void AppendAdmissionCompletion(string entryIdentity, string appendId) => Append(ProvenanceAppend.Completion(appendId, entryIdentity));

    // A later supersession, when later admission changes a material's admitted disposition.
    public void AppendSupersession(string supersededEntryIdentity, string admittedTransitionId, string appendId)
        => Append(ProvenanceAppend.Supersession(appendId, supersededEntryIdentity, admittedTransitionId));

    private void Append(ProvenanceAppend append)
    {
        // Every append runs begin, write-and-finalize, seal, then commit in this order; an
        // exception at any step stops the later ones.
        var attempt = _store.BeginAppend(append);
        attempt.WriteAndFinalize();
        attempt.Seal();
        attempt.Commit();
    }

    public IReadOnlyList<AdmittedTrustMaterial> ReadAdmitted() => MachineTrustProvenance.AdmittedFrom(_store.ReadCommittedHistory());

    public HistoryParseResult ReadCommittedHistory() => _store.ReadCommittedHistory();

    // Committed material appends whose artifact reference lies outside the machine-trust
    // grammar. They carry no admitted machine-trust meaning, so they must never be
    // mistaken for admitted trust.
    public IReadOnlyList<string> ForeignCommittedArtifacts()
    {
        var observation = _store.Observe();
        // An unverified container yields no foreign entries rather than an error, matching the
        // empty results of unreadable stores.
        if (observation.ContainerOutcome != ObservationOutcome.Committed) return Array.Empty<string>();
        // Children with no append or no artifact reference are skipped, as are children not
        // verified as committed.
        return observation.CommittedChildren
            .Where(child => child.Outcome == ObservationOutcome.Committed && child.Append?.ArtifactRef is { } artifactRef && !MachineTrustProvenance.IsTrustMaterial(artifactRef))
            .Select(child => child.Append!.ArtifactRef!)
            .ToList();
    }
}
