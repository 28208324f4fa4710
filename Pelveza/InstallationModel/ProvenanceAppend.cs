namespace Pelveza.InstallationModel;

/// <summary>
/// One Object 8 append: the unit the provenance store claims, seals and commits under
/// <see cref="AppendId"/>. Which fields an append carries depends on its <see cref="Kind"/>;
/// a structurally incomplete append is reported by <see cref="ProvenanceHistory.Derive"/>, never
/// completed by inference. <see cref="Commitment"/> is not part of the record's bytes: a record
/// read from the committed namespace is Committed (ISM-R6).
/// </summary>
public sealed record ProvenanceAppend(
    string AppendId,
    AppendKind Kind,
    EntryCommitment Commitment,
    string? EntryIdentity = null,
    string? ArtifactRef = null,
    ProvenanceCategory? Category = null,
    RecordedDisposition? Disposition = null,
    string? AdmittedTransitionId = null,
    LineageAssociation? Lineage = null,
    string? SupersededEntryIdentity = null,
    string? BindingReference = null,
    string? EstablishmentTransactionId = null,
    IReadOnlyList<string>? AdoptedEntryIdentities = null)
{
    /// <summary>The intent, written before the artifact is created (M5-R4: intent-first).</summary>
    public static ProvenanceAppend Intent(string appendId, string entryIdentity, string artifactRef,
        ProvenanceCategory category, RecordedDisposition disposition, string? admittedTransitionId,
        LineageAssociation lineage, EntryCommitment commitment = EntryCommitment.Committed) =>
        new(appendId, AppendKind.Intent, commitment, EntryIdentity: entryIdentity, ArtifactRef: artifactRef,
            Category: category, Disposition: disposition, AdmittedTransitionId: admittedTransitionId, Lineage: lineage);

    /// <summary>The completion of the intent named by <paramref name="entryIdentity"/>; it carries no material of its own.</summary>
    public static ProvenanceAppend Completion(string appendId, string entryIdentity,
        EntryCommitment commitment = EntryCommitment.Committed) =>
        new(appendId, AppendKind.Completion, commitment, EntryIdentity: entryIdentity);

    /// <summary>Supersedes an earlier entry under an admitted transition.</summary>
    public static ProvenanceAppend Supersession(string appendId, string supersededEntryIdentity, string admittedTransitionId,
        EntryCommitment commitment = EntryCommitment.Committed) =>
        new(appendId, AppendKind.Supersession, commitment, AdmittedTransitionId: admittedTransitionId,
            SupersededEntryIdentity: supersededEntryIdentity);

    /// <summary>Adopts already-admitted pre-binding entries into the binding the establishment committed (ISM-R8).</summary>
    public static ProvenanceAppend ReAnchorAdoption(string appendId, IReadOnlyList<string> adoptedEntryIdentities,
        string bindingReference, string establishmentTransactionId, string admittedTransitionId,
        EntryCommitment commitment = EntryCommitment.Committed) =>
        new(appendId, AppendKind.ReAnchorAdoption, commitment, AdmittedTransitionId: admittedTransitionId,
            BindingReference: bindingReference, EstablishmentTransactionId: establishmentTransactionId,
            AdoptedEntryIdentities: adoptedEntryIdentities);
}
