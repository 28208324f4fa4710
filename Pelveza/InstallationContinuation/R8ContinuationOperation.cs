using Pelveza.InstallationBinding;
using Pelveza.InstallationModel;
using Pelveza.ProvenanceStore;

namespace Pelveza.InstallationContinuation;

/// <summary>The closed outcome kinds of a continuation attempt — mutually exclusive.</summary>
public enum ContinuationOutcomeKind
{
    /// <summary>Every required entry is adopted in current institutional chain-answered state;
    /// the final institutional re-read saw the same binding that was proven at preparation.</summary>
    Complete,

    /// <summary>Some required entries remain unadoptable or unconfirmed this pass; later passes
    /// continue from derived state. Not a failure state.</summary>
    Resumable,

    /// <summary>The establishment transaction could not be resolved/verified as committed by
    /// institutional proof. Object 8 was not touched.</summary>
    RefusedInstitutionalProof,

    /// <summary>The authoritative Object 8 registry could not be confidently observed
    /// (container-unobservable, ceremony/observation refusals). Nothing was appended.</summary>
    RefusedObservation,

    /// <summary>Observation found Object 8 inconsistent with itself or contradicting the proven
    /// transaction. Nothing was appended; the inconsistency is preserved, never reconciled.</summary>
    RefusedContradiction,
}

/// <summary>The closed reached-state outcome an R8 operation reports.</summary>
/// <param name="Kind">The outcome kind — never a completion predicate.</param>
/// <param name="Required">The derived required set's total at this pass.</param>
/// <param name="Adopted">How many of the required entries are already adopted at this pass.</param>
/// <param name="Detail">A bounded account; not an observation to hand across a boundary.</param>
public sealed record ContinuationOutcome(
    ContinuationOutcomeKind Kind,
    int Required,
    int Adopted,
    string Detail);

/// <summary>
/// The durable R8 operation (k39 item 3, k42 item 4): pre-binding history adopted through the
/// proven institutional fact of the already-committed establishment transaction. It appends
/// through the Foundation-owned Object 8 write substrate by constructing an append value under
/// the binding-establishment protocol — it does not drive a lifecycle transaction and records no
/// prepared/completed/aborted markers. This assembly is the installation-execution context: the
/// one place permitted to hold both the reading interface and the write surface; the Object 8
/// assembly is handed the write surface and stays free of reading-interface references (k39 item
/// 1). Not part of an ordinary first run: a first run with no proof door open and no pre-binding
/// history makes zero Object 8 entry writes and zero registries solely because a binding is now
/// being chosen (k38.17 item 7).
/// </summary>
public sealed class R8ContinuationOperation
{
    private static readonly ObserverIdentity Observer = new("installation-continuation");

    private readonly IBindingEstablishmentReader _reader;
    private readonly Object8Store _store;

    public R8ContinuationOperation(IBindingEstablishmentReader reader, Object8Store store)
    {
        _reader = reader;
        _store = store;
    }

    /// <returns>The reached-state outcome. No caller gets a true/false completion predicate; no
    /// observation is handed back for another component to write against.</returns>
    public async Task<ContinuationOutcome> ContinueAsync(string establishmentTransactionId, CancellationToken ct = default)
    {
        // 1. Resolve the proof from committed institutional fact only.
        var (proof, refusal) = await ResolveProofAsync(establishmentTransactionId, ct);
        // A refused proof returns before any observation or append, so Object 8 is never touched
        // without a verified commit.
        if (proof is null) return refusal!;

        // 2. Observe-derive-perform-reobserve, as a durable operation in its own right.
        var (required, observationRefusal) = RequiredSet(Observe("initial"), proof);
        if (observationRefusal is not null) return observationRefusal;

        // Each entry is encoded and appended in turn. The first refusal stops the pass and reports
        // the counts derived before it, so entries appended earlier in the pass stay appended and
        // the next pass resumes from them.
        foreach (var entry in required!.Outstanding)
        {
            // An identity the persisted encoding cannot represent must refuse, never truncate
            // to a different identity — the wire grammar's cross-substrate ceiling.
            if (!AdoptionIdentity.TryEncode(proof.TransactionId, entry.EntryIdentity, out var appendId))
            {
                return new ContinuationOutcome(
                    ContinuationOutcomeKind.RefusedContradiction,
                    required.Total,
                    required.AlreadyAdopted,
                    $"the adoption identity for entry '{entry.EntryIdentity}' is not representable; nothing is appended.");
            }
            // One append carries exactly one entry identity, so a failure affects only that entry
            // and earlier appends remain durable.
            var append = BindingEstablishmentProtocol.AdoptionAppend(proof, appendId!, new[] { entry.EntryIdentity });
            var contradiction = Perform(append);
            if (contradiction is not null)
            {
                // Perform returns zero counts, so they are replaced here with the required set
                // derived for this pass.
                return contradiction with { Required = required.Total, Adopted = required.AlreadyAdopted };
            }
        }

        // 3. Re-read institutional fact after performing, before reporting progress held: if
        //    the binding changed under the running pass, history is never reported complete at
        //    the wrong binding — the proof for the reported binding is the one that was observed.
        var (finalProof, finalRefusal) = await ResolveProofAsync(establishmentTransactionId, ct);
        if (finalProof is null) return finalRefusal!;
        // Progress is reported only against the binding that both proofs agree on.
        if (finalProof.BindingReference != proof.BindingReference)
        {
            // The re-appends made against the stale binding are genuine idempotency hits on
            // entry fact and preserved, but adoption records for a binding this establishment
            // did not establish are not reported held.
            return new ContinuationOutcome(
                ContinuationOutcomeKind.RefusedContradiction,
                required.Total,
                required.AlreadyAdopted,
                "the institutional binding changed while the continuation was running; completion is not reported.");
        }

        // The counts reported come from a fresh observation, not from the initial set plus
        // appends, so entries that other passes adopted concurrently are included.
        var (finalRequired, finalObservationRefusal) = RequiredSet(Observe("final"), finalProof);
        if (finalObservationRefusal is not null) return finalObservationRefusal;

        // An empty required set reports Complete with zero adopted entries rather than refusing.
        return finalRequired!.Outstanding.Count == 0
            ? new ContinuationOutcome(
                ContinuationOutcomeKind.Complete,
                finalRequired.Total,
                finalRequired.AlreadyAdopted,
                finalRequired.Total == 0
                    ? "the establishment transaction required no pre-binding adoption; the continuation is complete with no adoption record."
                    : $"every required pre-binding entry is adopted into '{finalProof.BindingReference}'.")
            : new ContinuationOutcome(
                ContinuationOutcomeKind.Resumable,
                finalRequired.Total,
                finalRequired.AlreadyAdopted,
                $"{finalRequired!.Outstanding.Count} required adoption(s) remain; the continuation is resumable.");
    }

    private async Task<(AcceptedBindingEstablishment? Proof, ContinuationOutcome? Refusal)> ResolveProofAsync(
        string transactionId, CancellationToken ct)
    {
        var reading = await _reader.ReadByTransactionAsync(transactionId, ct);
        // Any finding other than Read refuses, including a reading that is merely uncertain.
        if (reading.Finding != BindingEstablishmentReadingFinding.Read)
        {
            return (null, new ContinuationOutcome(
                ContinuationOutcomeKind.RefusedInstitutionalProof, 0, 0,
                $"no committed Binding Establishment could be reconstructed for '{transactionId}' ({reading.Finding}); Object 8 is not touched."));
        }
        // Rebuild the lifecycle view of the commit to verify through the protocol — the proof
        // is the verified commit, not the raw occurrence.
        var checkpoint = new TransitionCheckpoint(
            transactionId, "provisioned", "established", new[] { InstallationObjectId.ProvenanceRecord });
        var commit = InstitutionalCommitObservation.Committed(
            new BindingEstablishmentOccurrence(reading.Correlation.BindingReference, transactionId));
        var (disposition, proof) = BindingEstablishmentProtocol.Verify(checkpoint, commit);
        return proof is null
            ? (null, new ContinuationOutcome(
                ContinuationOutcomeKind.RefusedInstitutionalProof, 0, 0,
                $"the establishment could not be verified for this continuation: {disposition.Explanation}"))
            : (proof, null);
    }

    /// <summary>
    /// The pass name labels the acquisition, so the initial and final observations are
    /// distinguishable.
    /// </summary>
    private Object8Adaptation Observe(string pass) =>
        Object8StoreReading.Adapt(
            _store, Observer, new AcquisitionPass(pass, $"continuation-{pass}"));

    private sealed record RequiredAdoptions(
        int Total,
        int AlreadyAdopted,
        IReadOnlyList<DerivedEntry> Outstanding);

    private static (RequiredAdoptions? Required, ContinuationOutcome? Refusal) RequiredSet(
        Object8Adaptation adaptation, AcceptedBindingEstablishment proof)
    {
        static RequiredAdoptions None() =>
            new(0, 0, Array.Empty<DerivedEntry>());

        var set = AdoptionSetDerivation.Derive(adaptation, proof);
        // Only Derived yields a usable set. Every other finding returns a refusal alongside an
        // empty set, and callers check the refusal first.
        switch (set.Finding)
        {
            case AdoptionSetFinding.Derived:
                return (new RequiredAdoptions(set.Set!.Total, set.Set.AlreadyAdopted, set.Set.Outstanding), null);
            case AdoptionSetFinding.ContainerUnobservable:
                return (None(), new ContinuationOutcome(
                    ContinuationOutcomeKind.RefusedObservation, 0, 0,
                    set.Detail + " Nothing is appended."));
            case AdoptionSetFinding.ChildrenUnestablished:
                return (None(), new ContinuationOutcome(
                    ContinuationOutcomeKind.RefusedObservation, 0, 0, set.Detail));
            // History violations, adoption into another binding and any unlisted finding all fall
            // through here as a contradiction.
            default:
                return (None(), new ContinuationOutcome(
                    ContinuationOutcomeKind.RefusedContradiction, 0, 0, set.Detail));
        }
    }

    /// <summary>Performs one uncertain passive adoption append and focuses it. Returns a
    /// contradiction outcome only when the observed attempt set made the append genuinely
    /// unsafe; every safe prior-attempt state is continued, never quarantined.</summary>
    private ContinuationOutcome? Perform(ProvenanceAppend append)
    {
        var resumption = _store.ResumeAttempt(append);
        // Resumption is checked before beginning, so repeating the same append id is idempotent
        // and does not write twice.
        switch (resumption.Kind)
        {
            case AttemptResumptionKind.AlreadyCommitted: // already done
            case AttemptResumptionKind.CommittedByResume: // in-frame witness resumed and terminated
                return null;
            case AttemptResumptionKind.NeverClaimed:
                break; // genuinely new durable work below
            // Any other resumption kind refuses rather than guessing, so an ambiguous prior
            // attempt is never overwritten.
            default:
                return new ContinuationOutcome(
                    ContinuationOutcomeKind.RefusedContradiction, 0, 0,
                    $"the adoption attempt '{append.AppendId}' cannot be continued: {resumption.Kind} — {resumption.Detail}");
        }
        // Write, seal and commit must run in this order on a freshly begun attempt.
        var attempt = _store.BeginAppend(append);
        attempt.WriteAndFinalize();
        attempt.Seal();
        attempt.Commit();
        return null;
    }
}
