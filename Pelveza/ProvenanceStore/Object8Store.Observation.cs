/*
 * Records holding an Object-8 store observation: the container outcome, per-record outcomes with
 * any parsed append, attempts and unrecognized material, plus a retirement grant.
 */
using Pelveza.InstallationModel;

namespace Pelveza.ProvenanceStore;

public sealed record StoreRecordObservation(string Path, ObservationOutcome Outcome, ProvenanceAppend? Append, string Detail);

public sealed record StoreObservation(ObservationOutcome ContainerOutcome, IReadOnlyList<StoreRecordObservation> CommittedChildren, IReadOnlyList<StoreRecordObservation> Attempts, IReadOnlyList<string> UnrecognizedMaterial);

public sealed record Object8RetirementGrant(string EstablishedBy);
