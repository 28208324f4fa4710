// OBJECT 8 — the authorized-and-confirmed provenance container and its recording
// operation: the principal's adapter, its principal-declared queries, and the
// unimplemented half's minimum truthful value.
//
// Object 8's physical acquisition is the NEUTRAL SIDE's own specification. THIS unit does
// two bounded things and nothing more — adapts a reading of that physical coordinate into
// the paper's observation model, and declares the questions the principal named
// (observationmodel.md §12). It decides no attempt's effect and constructs no history;
// that is §5.1's and the explicit relationship's own, unchanged here.

namespace Pelveza.InstallationModel;

// THE PHYSICAL READING shape — what a protocol over the container yields after its own
// dispatch and representability discriminations. It does NOT decide an attempt's effect
// or the disposition: those remain §5.1's and the relationship's own (doctrine 8-A). The
// namespace is RecordNamespace's (observationmodel.md §4.2.15b.1) — the relationship
// between attempt and committed namespaces is that section's own and is NOT restated here.
// A per-record HYBRID is deliberately absent: the physical protocol establishes no such
// state (doctrine 8-C), and the shape does not represent what cannot be established.

/// <summary>One record of the container as the protocol's dispatch reads it.</summary>
public sealed record Object8ChildReading(
    Object8Namespace Namespace,
    string PhysicalIdentity,
    ObservationOutcome PhysicalOutcome,
    ProvenanceAppend? Record = null,
    string? Detail = null);

/// <summary>The container's reading: the container's own outcome plus the distinct
/// records the protocol found, and any UNRECOGNIZED material observed in it.</summary>
public sealed record Object8ContainerReading(
    ObservationOutcome ContainerOutcome,
    IReadOnlyList<Object8ChildReading> Children,
    IReadOnlyList<string> UnrecognizedMaterial);

/// <summary>The translation into the paper's model.</summary>
public sealed record Object8Adaptation(
    Observation Container,
    IReadOnlyList<Observation> Children,
    IReadOnlyList<ProvenanceEntry> RecordedEntries,
    HistoryParseResult History,
    IReadOnlyList<ObservationContradiction> Contradictions);

public static class Object8Adapter
{
    public const string ContainerInstance = "container";
    public const string AttemptPrefix = "attempt:";
    public const string CommittedPrefix = "committed:";

    public const string RepresentationEvidence = "representation-integrity-corroborated";
    public const string NamespaceEvidence = "committed-namespace-membership";
    public const string IdentityAgreementEvidence = "physical-identity-agrees-with-record";

    public static Object8Adaptation Adapt(
        Object8ContainerReading reading, ObserverIdentity observer, AcquisitionPass pass)
    {
        // A HYBRID outcome on any coordinate is FORBIDDEN by the corrected physical truth
        // (doctrine 8-C): the protocol establishes a record's membership in the committed
        // namespace AND its recognizability, or it does not — it discriminates the two as
        // ABSENT on a per-record coordinate (§4.2.20) and reports refusal for the others;
        // no per-record protocol outcome ever combines the two into HYBRID. A caller that
        // supplies one is obeying a drafting that has been corrected; the adaptation says so
        // rather than translating an outcome the spec no longer establishes.
        if (reading.ContainerOutcome == ObservationOutcome.Hybrid
            || reading.Children.Any(c => c.PhysicalOutcome == ObservationOutcome.Hybrid))
        {
            // The check covers the container and every child before anything is adapted, so one
            // hybrid child rejects the whole reading with no partial result.
            throw new ArgumentException(
                "The Object 8 physical protocol cannot establish a hybrid state: a record is in "
                + "the committed namespace and recognizable, or it is not. A reading claiming "
                + "HYBRID is rejected rather than adapted.");
        }

        // Only a Present container carries namespace evidence; every other outcome gets an empty
        // evidence list.
        var containerEvidence = reading.ContainerOutcome == ObservationOutcome.Committed
            ? (IReadOnlyList<string>)[NamespaceEvidence]
            : [];
        var container = new Observation(
            InstallationObjectId.ProvenanceRecord, ContainerInstance, reading.ContainerOutcome,
            null, observer, pass, containerEvidence, []);

        // An absent or refused container ignores any supplied children and unrecognized material,
        // returning an empty history derived from no records.
        if (reading.ContainerOutcome is ObservationOutcome.Absent or ObservationOutcome.Refused)
        {
            // §4.3 finding 8's exact statement: an absent container proves NOTHING about
            // what was never attempted — and nothing else is derivable.
            return new Object8Adaptation(
                container, [], [], ProvenanceHistory.Derive([]), []);
        }

        // Every child is adapted, including attempt and refused ones, while only a subset feeds
        // the history below.
        var children = reading.Children.Select(child => AdaptChild(child, observer, pass)).ToList();

        // The history is built from the NAMESPACE'S recognizable records (§4.2.15b.2) —
        // attempt records are not part of the committed log’s derivation.
        var derived = ProvenanceHistory.Derive(reading.Children
            .Where(c => c is not null && c.Namespace == Object8Namespace.Committed
                        && c.PhysicalOutcome == ObservationOutcome.Committed && c.Record is not null)
            .Select(c => c.Record!).ToList());

        // Rule violations from the derivation come first in the list, followed by per-artifact
        // contradictions, then unrecognized material.
        var contradictions = new List<ObservationContradiction>();
        foreach (var violation in derived.Violations)
            contradictions.Add(new ObservationContradiction(
                InstallationObjectId.ProvenanceRecord, violation.Description, [violation.Rule.ToString()]));

        // A causally unordered divergence on one artifact is a LABELLED contradiction on the
        // observation, never an invented precedence (§4.3 finding 11's exact statement).
        foreach (var artifact in derived.Entries.Select(e => e.ArtifactRef)
                                     .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(a => a, StringComparer.Ordinal))
        {
            // Artifacts are deduplicated ignoring case and then visited in ordinal order, so the
            // contradiction list is deterministic; "Pkg" and "pkg" are visited once, under
            // whichever spelling appears first.
            var effective = derived.EffectiveFor(artifact);
            if (effective.Kind == EffectiveDispositionKind.Contradiction)
                contradictions.Add(new ObservationContradiction(
                    InstallationObjectId.ProvenanceRecord,
                    "Causally unordered effective candidates exist for '" + artifact
                    + "'; the contradiction is carried, never resolved by order.",
                    effective.ContradictoryCandidates.Select(c => c.EntryIdentity).ToList()));
        }

        // UNRECOGNIZED MATERIAL is reportable and itself establishes NO action (§4.3 finding
        // 9's exact statement).
        foreach (var material in reading.UnrecognizedMaterial)
            contradictions.Add(new ObservationContradiction(
                InstallationObjectId.ProvenanceRecord,
                "Unrecognized material is present in the Object 8 container.", [material]));

        // Entries come from the derived history, so only committed, present records with a record
        // body appear here.
        var entries = derived.Entries
            .Select(e => new ProvenanceEntry(e.ArtifactRef, e.Category, StateOf(e.State), e.Disposition)).ToList();
        return new Object8Adaptation(container, children, entries, derived, contradictions);
    }

    private static Observation AdaptChild(
        Object8ChildReading child, ObserverIdentity observer, AcquisitionPass pass)
    {
        // A claim of HYBRID on one coordinate would also claim representation (Present) and
        // commitment (Absent) at once — the exact either-or contradiction. Only evidenced
        // coordinates are present; of the two namespaces, ONLY the committed one may become
        // Present. The attempt namespace NEVER establishes committed existence (§4.2.20) — any
        // non-refused outcome of an attempts record is rewritten to TORN at the namespace
        // boundary, before any caller sees §6 evidence for the wrong namespace. Refused stays
        // Refused in both namespaces; committed outcomes pass through unchanged.
        var outcome = child.Namespace == Object8Namespace.Attempts
            && child.PhysicalOutcome != ObservationOutcome.Refused
            ? ObservationOutcome.Torn
            : child.PhysicalOutcome;
        // The three evidence labels are added together or not at all; only a committed child that
        // stays Present earns them.
        var evidence = new List<string>();
        if (child.Namespace == Object8Namespace.Committed && outcome == ObservationOutcome.Committed)
        {
            evidence.Add(NamespaceEvidence);
            evidence.Add(RepresentationEvidence);
            evidence.Add(IdentityAgreementEvidence);
        }

        // The instance carries the NAMESPACE'S OWN identity (§4.2.15b.1): an attempt
        // coordinate is anchored at the attempts layout, which has NO entry identity — so
        // the attempt namespace's identity is its §4.2.16 CONTENT-DERIVED identity. Only the
        // committed namespace's identity is the recorded artifact reference.
        var instance = (child.Namespace == Object8Namespace.Attempts ? AttemptPrefix : CommittedPrefix)
            + child.PhysicalIdentity;
        // The physical identity is kept unprefixed as the source, while the instance carries the
        // namespace prefix, for example "attempt:abc" with source "abc".
        return new Observation(
            InstallationObjectId.ProvenanceRecord, instance, outcome, child.Detail, observer, pass,
            evidence, IdentityEvidence: [child.PhysicalIdentity]);
    }

    /// <summary>
    /// Any derived state other than Intended or Completed, including states added later, maps to
    /// Superseded.
    /// </summary>
    private static ProvenanceEntryState StateOf(DerivedEntryState state) => state switch
    {
        DerivedEntryState.Intended => ProvenanceEntryState.Intended,
        DerivedEntryState.Completed => ProvenanceEntryState.Completed,
        _ => ProvenanceEntryState.Superseded,
    };
}

/// <summary>
/// OBJECT 8's declared queries (observationmodel.md §12 included; details: the
/// sub-spec's OM-Q1.1 through OM-Q1.5) — the queries the principal named set exactly.
/// </summary>
public static class Object8Queries
{
    /// <summary>Absence of the container proves nothing further right (§4.2.18).</summary>
    public static bool EstablishesAbsence(Object8Adaptation adaptation) =>
        adaptation.Container.Outcome == ObservationOutcome.Absent;

    /// <summary>The recognized history, for §11/§12 evaluation.</summary>
    public static IReadOnlyList<ProvenanceFact> RecordedFacts(Object8Adaptation adaptation) =>
        [.. adaptation.History.Entries.Select(e => e.ToEvaluableFact()).Where(f => f is not null).Select(f => f!)];

    /// <summary>The effective disposition for one artifact reference (§4.2.23).</summary>
    public static EffectiveDisposition EffectiveFor(Object8Adaptation adaptation, string artifactRef) =>
        adaptation.History.EffectiveFor(artifactRef);

    /// <summary>Folds this adaptation into a per-pass snapshot for §7 comparison.</summary>
    public static InstallationObservationSnapshot ToSnapshot(Object8Adaptation adaptation, AcquisitionPass pass) =>
        new(pass, [adaptation.Container, .. adaptation.Children], adaptation.RecordedEntries,
            null, adaptation.Contradictions);
}
