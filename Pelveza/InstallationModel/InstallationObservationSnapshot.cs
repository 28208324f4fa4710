using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelveza.InstallationModel;

/// <summary>
/// The observations taken under one acquisition pass, with the provenance
/// entries they rest on. This is a live reading of the installation, not the
/// signed document: nothing here is authoritative until it is folded at
/// ceremony finalization beneath a commit record.
///
/// A snapshot never carries observations from two different passes. Keeping one
/// pass per snapshot is what keeps "the state changed between reads" visible
/// instead of silently merged.
/// </summary>
public sealed record InstallationObservationSnapshot
{
    public AcquisitionPass Pass { get; }
    public IReadOnlyList<Observation> Observations { get; }
    public IReadOnlyList<ProvenanceEntry> ProvenanceEntries { get; }

    /// <summary>
    /// What a legacy container looked like here, including the sentinel
    /// heuristics, if the carrier claimed legacy. This is carrier-specific
    /// context rather than an ordinary observation, because its interpretation
    /// (and its dangerous false positives) depends on facts the generic
    /// observation model has no home for.
    /// </summary>
    public LegacyContainerObservation? Legacy { get; }

    /// <summary>
    /// Contradictions present at acquisition time, retained verbatim under
    /// invariant I-1. The plan never resolves these.
    /// </summary>
    public IReadOnlyList<ObservationContradiction> Contradictions { get; }

    /// <exception cref="ArgumentException">
    /// An observation's <see cref="Observation.Pass"/> does not match the
    /// snapshot's pass. Mixing passes in one snapshot would let the verifier
    /// treat facts read apart in time as simultaneous.
    /// </exception>
    public InstallationObservationSnapshot(
        AcquisitionPass pass,
        IReadOnlyList<Observation> observations,
        IReadOnlyList<ProvenanceEntry> provenanceEntries,
        LegacyContainerObservation? legacy = null,
        IReadOnlyList<ObservationContradiction>? contradictions = null)
    {
        // Every observation is checked before any property is assigned, so a mismatch throws and
        // no snapshot is built. An empty list passes this check.
        foreach (var obs in observations)
        {
            // Passes are compared by PassId alone, so two pass values with the same id count as
            // the same pass here.
            if (obs.Pass.PassId != pass.PassId)
            {
                throw new ArgumentException(
                    $"Observation of {obs.ObjectId} belongs to pass '{obs.Pass.PassId}', not '{pass.PassId}'. " +
                    "Observations from different acquisition passes are never silently presented as one coherent snapshot.");
            }
        }
        Pass = pass;
        // The given lists are kept as passed, with no copy taken here.
        Observations = observations;
        ProvenanceEntries = provenanceEntries;
        Legacy = legacy;
        // A null contradictions argument becomes an empty list, so readers can enumerate
        // Contradictions without a null check.
        Contradictions = contradictions ?? Array.Empty<ObservationContradiction>();
    }
}

/// <summary>
/// One named contradiction between observations about the same object. The
/// description is plain prose so a human reading the plan later sees the
/// disagreement, not a machine flag.
/// </summary>
public sealed record ObservationContradiction(
    InstallationObjectId ObjectId,
    string Description,
    IReadOnlyList<string> InvolvedRefs);

/// <summary>
/// Small derived questions over one snapshot. These are the only place that
/// connects raw observations to the two separate custody props, and they are
/// deliberately phrased per consumer: "can the ceremony sign" draws on
/// platform availability, while "may the daemon use it" adds grant state and is
/// not asked here at all. Keeping those separate is the whole point; see the
/// module notes.
/// </summary>
public static class SnapshotQueries
{
    /// <summary>
    /// True when the observation establishes the absence it describes, rather
    /// than representing a failed or unknown read.
    /// </summary>
    public static bool EstablishesAbsence(Observation observation)
    {
        // Only the Absent outcome establishes absence; every other outcome, including a failed or
        // unknown read, returns false, so a missing reading is never taken as proof that the
        // object is gone.
        return observation.Outcome == ObservationOutcome.Absent;
    }

    /// <summary>
    /// Whether some observation established, cryptographically, that the given
    /// principal is usable as an ownership key: the trust material was present
    /// and a signature produced under it was accepted. This is ownership's
    /// prop, and it is deliberately independent of every platform fact: a
    /// ceremony could be established on one platform and its key later used on
    /// another.
    /// </summary>
    public static bool KeyUsabilityEstablishedFor(InstallationObservationSnapshot snapshot, string principal)
    {
        // All four conditions must hold on the same observation: present trust material whose
        // validity evidence holds "signature-produced", observed by this principal (compared
        // ignoring case). Presence alone, or a signature recorded against another principal, does
        // not count.
        return snapshot.Observations.Any(o =>
            o.ObjectId == InstallationObjectId.TrustMaterial &&
            o.Outcome == ObservationOutcome.Committed &&
            o.ValidityEvidence.Contains("signature-produced") &&
            string.Equals(o.Observer.Principal, principal, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the ownership claim for a given artifact currently rests on
    /// committed provenance. This is the question ownership alone can answer.
    /// </summary>
    public static bool OwnershipEstablished(InstallationObservationSnapshot snapshot, string artifactRef)
    {
        // FirstOrDefault takes the first entry whose ref matches ignoring case, so when several
        // entries share a ref only that first one is judged; no match passes null to
        // Ownership.IsOwned.
        var entry = snapshot.ProvenanceEntries.FirstOrDefault(p =>
            string.Equals(p.ArtifactRef, artifactRef, StringComparison.OrdinalIgnoreCase));
        return Ownership.IsOwned(entry);
    }

    /// <summary>
    /// Whether some provenance entry commits to the relinquishment itself.
    /// </summary>
    public static bool RelinquishmentProvenanceCommitted(InstallationObservationSnapshot snapshot)
    {
        // Only an entry in the Completed state counts; an entry for the relinquishment ref in any
        // other state leaves this false. The ref is matched ignoring case.
        return snapshot.ProvenanceEntries.Any(p =>
            string.Equals(p.ArtifactRef, ProvenanceFacts.CustodyRelinquished, StringComparison.OrdinalIgnoreCase) &&
            p.State == ProvenanceEntryState.Completed);
    }
}
