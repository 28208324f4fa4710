namespace Pelveza.InstallationModel;

/// <summary>
/// Binding Establishment protocol and the provenance legitimacy rules (M5 P1–P7, R1–R6; ISM R4, R8; M3 C13.1).
/// </summary>
public static class BindingEstablishmentProtocol
{
    /// <summary>
    /// M5-R2 closing discipline: only the observed occurrence's own canonical registration establishes the
    /// reference. Each refusal names the rule and the precise unmet condition; an absent/implausible occurrence
    /// is ordinary non-establishment (nothing happened), while an unobservable commit fact is R9/R5 (nothing
    /// provable) — the two are never conflated.
    /// </summary>
    public static (TransitionDisposition Disposition, AcceptedBindingEstablishment? Accepted) Verify(TransitionCheckpoint checkpoint, InstitutionalCommitObservation institutional)
    {
        // Three outcomes are told apart: Absent is a proven non-event, Committed needs a matching
        // transaction, and every other outcome falls to the unobservable branch, so a new outcome
        // value is refused rather than accepted.
        switch (institutional.Outcome)
        {
            case ObservationOutcome.Absent:
                // Nothing committed: establishment did not happen and adoption into its lineage is forbidden (M5 P4/P5).
                return (TransitionDisposition.Refused(
                    "No Binding Establishment occurrence is committed: provenance is established by authorized transitions, and adoption into a lineage that does not exist is forbidden.",
                    RuleId.ISM_R4, RuleId.ISM_R8), null);
            // The pattern also requires a non-null occurrence; a Committed outcome whose
            // occurrence is null falls through to the default branch and is treated as
            // unobservable.
            case ObservationOutcome.Committed when institutional.Occurrence is { } occ:
                // Transaction identifiers are compared ordinally, so identifiers that differ only
                // in case or culture form count as different transactions.
                if (!string.Equals(occ.TransactionId, checkpoint.TransactionId, StringComparison.Ordinal))
                    return (TransitionDisposition.Refused(
                        $"The committed occurrence belongs to establishment transaction '{occ.TransactionId}', not the resumed transaction '{checkpoint.TransactionId}': a plausible occurrence is not this transaction's commit fact.",
                        RuleId.ISM_R8, RuleId.M5_R2), null);
                // Only this branch yields an accepted value, and Classify relies on that: a null
                // accepted value means one of the three refusals.
                return (TransitionDisposition.Permitted(
                    "A Binding Establishment occurrence is committed and its durable correlation names the resumed transaction; its canonical binding is the only source of the lineage reference.",
                    RuleId.ISM_R8, RuleId.M5_B1), AcceptedBindingEstablishment.From(occ));
            default:
                // Unobservable: the fact cannot be proven either way — inability to establish is not non-establishment (R9).
                return (TransitionDisposition.Refused(
                    "The institutional commit fact is unobservable; inability to establish it is not evidence that establishment did not happen, and it is not evidence that it did. No local assertion substitutes for the occurrence.",
                    RuleId.ISM_R9, RuleId.ISM_R5), null);
        }
    }

    /// <summary>
    /// The establishment continuation's outstanding-adoption work (specification sections 5.7–5.9): Object 8
    /// entries associated with the given establishment transaction whose re-anchoring into its lineage is
    /// permitted are the remaining work. Ordered by entry identity (M5 P7). Pure over the history-parse value.
    /// </summary>
    public static IReadOnlyList<DerivedEntry> OutstandingAdoptions(HistoryParseResult history, string establishmentTransactionId) =>
        history.Entries
            .Where(e => e.Lineage.Kind == LineageAssociationKind.EstablishmentTransaction &&
                        string.Equals(e.Lineage.EstablishmentTransactionId, establishmentTransactionId, StringComparison.Ordinal))
            .Where(e => e.ToEvaluableFact() is { } f &&
                        ProvenanceLegitimacy.EvaluateReAnchorEligibility(f, establishmentTransactionId).Kind == TransitionDispositionKind.Permitted)
            .OrderBy(e => e.EntryIdentity, System.StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Object 8 entries adopted into a binding OTHER than the one the occurrence names (section 5.4.2): the
    /// forbidden retargeting direction, entered only via observation — never deduced from the checkpoint.
    /// Pure over the parse.
    /// </summary>
    private static IReadOnlyList<DerivedEntry> AdoptedElsewhere(HistoryParseResult history, string bindingReference) =>
        history.Entries
            .Where(e => e.Lineage.Kind == LineageAssociationKind.ReAnchored &&
                        !string.Equals(e.Lineage.BindingReference, bindingReference, StringComparison.Ordinal))
            .ToList();

    /// <summary>
    /// Total finding classifier (M3 C13.1, C16): every branch decidable from already-ingested inputs.
    /// </summary>
    public static EstablishmentContinuationFinding Classify(EstablishmentContinuationContext context)
    {
        // Classify tells the refusals apart only by the rules Verify cites, so changing those rule
        // lists changes which finding is returned.
        var (verdict, accepted) = Verify(context.Checkpoint, context.Institutional);
        // The checks below run in order: R9 is tested before M5_R2, and anything else counts as no
        // commit, since the Absent refusal cites neither rule.
        if (accepted is null)
        {
            // The unobservable case is inability to establish, not non-establishment (R9): its own finding,
            // distinguished by the rule the verifier cited for it — no local assertion substitutes (M5 R5).
            return verdict.GoverningRules.Contains(RuleId.ISM_R9)
                ? EstablishmentContinuationFinding.InstitutionalCommitUnobservable
                : verdict.GoverningRules.Contains(RuleId.M5_R2)
                    ? EstablishmentContinuationFinding.CorrelationMismatch
                    : EstablishmentContinuationFinding.NoInstitutionalCommit;
        }
        // The foreign-binding check runs before the outstanding-work check, so a lineage
        // disagreement wins over remaining adoptions and leads to recovery, not resumption.
        // Any one entry re-anchored to a different binding reference is enough; the comparison is
        // ordinal and exact.
        if (AdoptedElsewhere(context.Object8History, accepted.BindingReference).Count > 0)
            return EstablishmentContinuationFinding.AdoptedIntoForeignBinding;
        // Outstanding work is keyed by the accepted occurrence's transaction id, which Verify has
        // already shown equals the checkpoint's.
        return OutstandingAdoptions(context.Object8History, accepted.TransactionId).Count > 0
            ? EstablishmentContinuationFinding.AdoptionOutstanding
            : EstablishmentContinuationFinding.ContinuationComplete;
    }

    /// <summary>
    /// The finding's disposition (decide step; C16). Each branch the most consequential rule the governing
    /// material identifies — recovery for ISM R10/R7, refusal for R4/M5 R2/P2, resumable for the outstanding
    /// adoption work, permitted only once enrollment is the occurrence and every owed adoption is recorded.
    /// </summary>
    public static TransitionDisposition Decide(EstablishmentContinuationFinding finding) => finding switch
    {
        EstablishmentContinuationFinding.NoInstitutionalCommit => TransitionDisposition.Refused(
            "Nothing is established: adoption is forbidden, and the transaction may be retried or abandoned — an interrupted intent is not evidence the act occurred.",
            RuleId.ISM_R4, RuleId.M5_P2),
        EstablishmentContinuationFinding.InstitutionalCommitUnobservable => TransitionDisposition.Refused(
            "The institutional commit fact cannot be established; the continuation waits rather than proceeding on assertion.",
            RuleId.ISM_R9, RuleId.ISM_R5),
        EstablishmentContinuationFinding.CorrelationMismatch => TransitionDisposition.Refused(
            "The checkpointed transaction and the committed occurrence do not correspond; resuming would adopt provenance into a binding this transaction never established.",
            RuleId.ISM_R8, RuleId.M5_R2),
        EstablishmentContinuationFinding.AdoptedIntoForeignBinding => TransitionDisposition.RequiresRecovery(
            "Object 8 records adoption into a binding the institutional occurrence does not name: local provenance and institutional history disagree about the lineage, which no automatic resolution may reconcile.",
            RuleId.ISM_R10, RuleId.ISM_R7),
        EstablishmentContinuationFinding.AdoptionOutstanding => TransitionDisposition.Resumable(
            "The constitutional act committed and its provenance continuation remains: the outstanding adoptions are the remaining work, and completed ones are never rewritten.",
            RuleId.ISM_R8, RuleId.M5_R4),
        _ => TransitionDisposition.Permitted(
            "The occurrence is committed for this transaction and every owed adoption is recorded; the establishment continuation is complete and the checkpoint is retirable.",
            RuleId.ISM_R8, RuleId.M3_R13_1),
    };

    /// <summary>The decision the composer gates completion on (function 13.1 step 4).</summary>
    public static bool EstablishmentContinuationComplete(EstablishmentContinuationContext context) =>
        Classify(context) == EstablishmentContinuationFinding.ContinuationComplete;

    /// <summary>
    /// Builds the outstanding-adoption append (section 5.8): the adopted entries re_anchor_adoption onto the
    /// binding named by the occurrence's binding reference, the transaction, and the authorizing transition.
    /// </summary>
    public static ProvenanceAppend AdoptionAppend(AcceptedBindingEstablishment proof, string appendId, IReadOnlyList<string> adoptedEntryIdentities)
    {
        // An empty list is rejected instead of producing an append that records nothing; callers
        // should check OutstandingAdoptions first.
        if (adoptedEntryIdentities.Count == 0)
            throw new System.ArgumentException("An adoption adopting nothing records nothing; it is not written.");
        // The binding, the transaction and the authorizing transition all come from the accepted
        // occurrence, never from caller arguments, so the append can only target the verified
        // binding.
        return ProvenanceAppend.ReAnchorAdoption(appendId, adoptedEntryIdentities, proof.BindingReference, proof.TransactionId, proof.AdmittedTransitionId, EntryCommitment.Committed);
    }
}
