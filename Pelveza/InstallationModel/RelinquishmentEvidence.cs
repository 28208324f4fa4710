namespace Pelveza.InstallationModel;

/// <summary>
/// ISM R2-OB-2/3 and R3: the ordered half-step between the ceremony record and the Object 8 relinquishment
/// entry, and why ISM R1 may fire mid-ceremony without conceding ISM R3.
/// </summary>
public static class RelinquishmentEvidence
{
    /// <summary>
    /// The disposition for relinquishment evidence. Agreement of both carriers is an ordinary Permitted or
    /// Resumable. A lost record with committed provenance is ISM R1 recovery before enrollment and resumable
    /// after it; any other disagreement requires recovery unless an authoritative transition context proves
    /// the admitted half-step.
    /// </summary>
    public static TransitionDisposition Classify(CeremonyRecordEvidence record, bool relinquishmentProvenanceCommitted,
        bool institutionalEnrollmentEstablished = false, bool operatorAssertsKnowledge = false,
        bool candidateKeyMaterialObserved = false, CeremonyTransitionContext transitionContext = CeremonyTransitionContext.Absent)
    {
        // A lost record never counts as recording relinquishment, whatever placeholder stage it
        // holds.
        var recordCommitted = record.Available && record.StageIfAvailable >= CeremonyStage.CustodyRelinquished;
        // When neither carrier records relinquishment, the ceremony is treated as
        // pre-relinquishment. An unavailable record here means the ceremony never started;
        // enrollment is not consulted in this branch.
        if (!recordCommitted && !relinquishmentProvenanceCommitted)
            return record.Available
                ? TransitionDisposition.Permitted("Both carriers agree the ceremony has not passed relinquishment; ordinary pre-relinquishment semantics apply.", RuleId.ISM_R2, RuleId.M3_RC_1)
                : TransitionDisposition.Permitted("Neither carrier records relinquishment: this is a ceremony that never started, not a loss.", RuleId.ISM_R2, RuleId.M3_RC_1);
        // Once this line is reached, the two carriers agree; every later branch is a disagreement.
        if (recordCommitted && relinquishmentProvenanceCommitted)
            return TransitionDisposition.Resumable("Record and provenance agree custody was relinquished; the ceremony resumes at its recorded stage.", RuleId.ISM_R2);
        // Here the record is lost but provenance proves relinquishment. This mirrors
        // CeremonyRules.ClassifyCeremonyRecordLoss, and the operator-knowledge and key-material
        // flags are ignored.
        if (!record.Available && relinquishmentProvenanceCommitted)
        {
            // The provenance entry proves relinquishment; enrollment decides between recovery and resumption.
            if (!institutionalEnrollmentEstablished)
                return TransitionDisposition.RequiresRecovery(
                    "The provenance entry establishes relinquishment occurred and the ceremony record is lost before enrollment: ISM-R1 recovery, legitimately entered.",
                    RuleId.ISM_R1, RuleId.ISM_R2);
            // Enrollment is an observable institutional commit, so resumption goes on from it even
            // though the local record is gone.
            return TransitionDisposition.Resumable(
                "Enrollment is the observable institutional commit; resume from it despite the lost local record.",
                RuleId.M5_B1);
        }
        // A record that is ahead of the provenance entry breaks the required order. No
        // transitionContext value can admit this case.
        if (recordCommitted && !relinquishmentProvenanceCommitted)
        {
            // ISM R3 forbids silently treating either side as cleanup.
            return TransitionDisposition.RequiresRecovery(
                "The ceremony record reports relinquishment without the committed provenance entry ISM-R2 requires first: contradiction or incomplete transition; the missing provenance is not inferred, and no transition context creates a resume rule for this direction.",
                RuleId.ISM_R2, RuleId.ISM_R3);
        }

        // ISM R3-OB-1(ii): operatorAssertsKnowledge and candidateKeyMaterialObserved are never constitutional
        // evidence. Only an authoritative transition context can establish the admitted half-step: a process
        // dying between the committed Object 8 entry and the ceremony-record advancement.
        if (transitionContext != CeremonyTransitionContext.AdmittedRelinquishmentHalfStep)
            return TransitionDisposition.RequiresRecovery(
                "Provenance records relinquishment while the ceremony record stands pre-relinquishment, and no authoritative transition context establishes the admitted half-step: contradiction requiring recovery, never latest-carrier-wins.",
                RuleId.ISM_R3, RuleId.ISM_R2);
        // This is the only disagreement that ends Resumable: the record is available but before
        // relinquishment, provenance is committed, and the context names the admitted half-step.
        return TransitionDisposition.Resumable(
            "Authoritative transition context proves the admitted Object-8-first half-step: complete the already-admitted ceremony-record advancement. Nothing else — no repeated relinquishment, no regeneration, no custody change, no new ceremony — is authorized by this disposition.",
            RuleId.ISM_R3, RuleId.ISM_R2);
    }
}
