// OBJECT 7 — the capability coordinate and the process lease: the principal's adapter,
// its principal-declared queries, and the unimplemented half's minimum truthful value.
//
// Object 7's physical acquisition has NO specification in the document — the protocol is
// the executor's own Neutral burden. Accordingly this file does two bounded things and
// nothing more: adapts an Object 7 reading into the paper's observation model, and
// declares the questions the principal named (observationmodel.md §12). Determining
// what the coordinate or the lease file bytes MEAN is not decided here.
//
// The lease's second half stays minimum and truthful as the principal directed: OBJECT 7
// contains a foreign process store the install has no specification for, and the lease
// ANSWERS NOTHING about it. The only lease semantics used are the write-lock ones the
// principal named as already implemented.

namespace Pelveza.InstallationModel;

public static class Object7Adapter
{
    // Sub-spec evidence labels: each names a FACT OF THIS ADAPTATION, never a meaning of the
    // coordinate (the disposition-before-meaning rule).
    public const string LeaseFilePresentEvidence = "lease-file-present";
    public const string LeaseHeldEvidence = "lease-held-now";
    public const string LeaseReleasedResidueEvidence = "lease-file-present-not-held";
    /// <summary>Standing evidence: the disposition reported below is a property of the
    /// coordinate/lease observation itself, independent of which observer (neutral §47 axiom 4).</summary>
    public const string DispositionIndependentEvidence = "disposition-is-observation-independent";

    public static Object7Adaptation Adapt(
        RawEvidenceStoreRead read, ObserverIdentity observer, AcquisitionPass pass)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(observer);
        ArgumentNullException.ThrowIfNull(pass);

        EvidenceStoreState FromLocus()
        {
            EvidenceStoreState r;
            // A locus reported as present while the lease's held-state is unknown, or the lease
            // reading itself is missing, maps to Refused rather than guessing either lease state.
            if (read.LocusPresent is null) r = EvidenceStoreState.Refused;
            else if (read.LocusPresent == false) r = EvidenceStoreState.LocusAbsent;
            else if (read.Lease?.Held is null) r = EvidenceStoreState.Refused;
            else r = read.Lease.Held == true
                ? EvidenceStoreState.LocusPresentLeaseHeld
                : EvidenceStoreState.LocusPresentNoLease;
            return r;
        }

        // Copies the read's validity evidence so the caller's list is not mutated, and always
        // appends the observer-independence label, even on refused or absent readings.
        var evidence = new List<string>(read.ValidityEvidence) { DispositionIndependentEvidence };
        var lease = read.Lease;
        if (lease is not null)
        {
            if (lease.FilePresent) evidence.Add(LeaseFilePresentEvidence);
            if (lease.Held == true) evidence.Add(LeaseHeldEvidence);
            // Residue means a lease file seen on disk while the lock is known free; a null Held
            // adds neither the held nor the residue label.
            if (lease.FilePresent && lease.Held == false) evidence.Add(LeaseReleasedResidueEvidence);
        }

        // The coordinate outcome takes precedence: the locus and lease are consulted only when the
        // coordinate was neither refused, absent nor malformed.
        var state = read.CoordinateOutcome switch
        {
            ObservationOutcome.Refused => EvidenceStoreState.Refused,
            ObservationOutcome.Absent or ObservationOutcome.Malformed
                // An unparseable present coordinate is carried with its own Malformed outcome
                // on the observation; its state is the same as an absent coordinate's.
                => EvidenceStoreState.CoordinateAbsent,
            _ => FromLocus(),
        };

        var observation = new Observation(
            InstallationObjectId.EvidenceStoreCoordinate, InstanceKey: null,
            Outcome: read.CoordinateOutcome, Value: read.Coordinate,
            observer, pass, evidence, IdentityEvidence: []);
        // The lease reading is passed through unchanged, so the residue query can still answer
        // even when the state is Refused or CoordinateAbsent; no contradictions are ever produced
        // here.
        return new Object7Adaptation(observation, state, read.Lease, []);
    }
}

/// <summary>
/// OBJECT 7's declared queries (observationmodel.md §12 included; details: sub-spec OM-Q1.1,
/// OM-Q1.2, OM-Q1.4, OM-Q1.5) — the queries the principal named set exactly.
/// </summary>
public static class Object7Queries
{
    /// <summary>A current writer is observable when the locus is present and the lease is HELD
    /// (§4.3 finding 2's exact statement: a HELD writer is not a path).</summary>
    public static bool WriterHoldsLeaseNow(Object7Adaptation adaptation) =>
        adaptation.State == EvidenceStoreState.LocusPresentLeaseHeld;

    /// <summary>A RELEASED lease file is observable as its own named phenomenon
    /// (§4.3 finding 3's exact statement: observed and named, never deleted).</summary>
    public static bool LeaseFileIsReleasedResidue(Object7Adaptation adaptation) =>
        adaptation.Lease is { FilePresent: true, Held: false };

    /// <summary>ABSENT of the locus establishes foreign-or-none only (§4.3 finding 7's exact
    /// statement); when a coordinate IS present, the locus is selected by the configured
    /// verbatim coordinate, never by re-formatting (the reading does that — this reports it).</summary>
    public static bool EstablishesLocusAbsence(Object7Adaptation adaptation) =>
        adaptation.State == EvidenceStoreState.LocusAbsent;

    /// <summary>Another locus observed by the pass is REPORTABLE-ONLY and establishes no winner
    /// or control (§4.2.23's exact statement) — this query never ranks two loci.</summary>
    public static bool AdditionalLocusIsReportableOnly(Object7Adaptation adaptation, string additionalLocus)
    {
        // Only the argument is validated; any non-blank locus answers true, and the adaptation is
        // not consulted.
        ArgumentException.ThrowIfNullOrWhiteSpace(additionalLocus);
        return true;
    }
}
