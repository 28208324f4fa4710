namespace Pelveza.InstallationModel;

/// <summary>Ceremony restart and custody-protection rules (M3 C3; operator first-run ceremony section 8.5).</summary>
public static class CeremonyRules
{
    /// <summary>
    /// The check relies on the enum order of CeremonyStage: every stage at or after
    /// CustodyRelinquished refuses, so reordering enum members changes this rule.
    /// </summary>
    public static TransitionDisposition MayAbandonKeypairAndRestart(CeremonyStage stage) => stage >= CeremonyStage.CustodyRelinquished
        ? TransitionDisposition.Refused("After relinquishment an external key exists; abandoning or regenerating would orphan it.", RuleId.M3_RC_1)
        : TransitionDisposition.Permitted("Before custody relinquishment nothing external exists; the keypair may be abandoned and the ceremony restarted.", RuleId.M3_RC_1);

    /// <summary>After custody relinquishment, regeneration is forbidden outright (M3 C11/EC-7).</summary>
    public static TransitionDisposition MayGenerateNewKeypair(CeremonyStage stage) => stage >= CeremonyStage.CustodyRelinquished
        ? TransitionDisposition.Refused("Never regenerate: the relinquished or enrolled key is the institution's; a resumed ceremony continues, it does not restart.", RuleId.M3_RC_1, RuleId.M5_B1)
        : TransitionDisposition.Permitted("No external custody exists yet; generation is part of the ceremony's own restart semantics.", RuleId.M3_RC_1);

    /// <summary>§8.5 custody protection: ordinary uninstall against custodied material is refused.</summary>
    public static bool UninstallProtected(CeremonyStage stage) => stage >= CeremonyStage.CustodyRelinquished && stage < CeremonyStage.InstitutionalEnrollment;

    /// <summary>§3.7 O-OB-6: completion is not declared while any institutional commit remains unconfirmed.</summary>
    public static TransitionDisposition MayCompleteFirstRun(CeremonyStage stage) => stage < CeremonyStage.Ratified
        ? TransitionDisposition.Refused("Setup may not report completion while custody transfer or the accountable establishment sequence remains open.", RuleId.OQ_3_7)
        : TransitionDisposition.Permitted("The accountable establishment sequence has closed; completion may be declared.", RuleId.OQ_3_7);

    /// <summary>M3 C4: the durable record of the next required step. Never repeat what is committed (M5 B1).</summary>
    public static TransitionDisposition ClassifyResume(CeremonyStage stage) => stage switch
    {
        // The durable commit fact is committed: resume after that act, never repeat it (M5 B1 plus M5 R2).
        CeremonyStage.InstitutionalEnrollment => TransitionDisposition.Resumable(
            "Enrollment is committed (the verifier row is the commit fact); resume at AP-17. Never re-enroll.", RuleId.M5_B1),
        // Recorded completion is never evidence alone: resuming asserts nothing until AP-17 re-derives establishment
        // from the observable commit; a disagreement resolves through the established-origin precedence (section 8.9).
        CeremonyStage.HumanEstablished => TransitionDisposition.Resumable(
            "AP-17 is committed; resume at ratification. Redo nothing committed.", RuleId.M4_C, RuleId.M5_B1),
        CeremonyStage.Ratified => TransitionDisposition.Permitted("All three institutional commits stand; the ceremony is closed.", RuleId.M4_C),
        // The ordered gates: AP-15 → relinquishment → enrollment → establishment → ratification.
        _ => TransitionDisposition.Resumable("Resume at the recorded ceremony stage; the stage value is the derived resume point.", RuleId.M3_RC_1),
    };

    /// <summary>
    /// Refused unconditionally: no input can make a committed institutional act repeatable.
    /// </summary>
    public static TransitionDisposition MayRepeatCommittedInstitutionalAct() => TransitionDisposition.Refused(
        "An institutional act is never repeated to tidy local state.", RuleId.M5_B1, RuleId.M4_C);

    /// <summary>
    /// ISM R1 classifier (C24 vs C12.3 collision pair): the lost ceremony record's disposition, decided by
    /// whether custody was relinquished and whether institutional enrollment is established.
    /// </summary>
    public static TransitionDisposition ClassifyCeremonyRecordLoss(
        bool custodyWasRelinquished, bool institutionalEnrollmentEstablished,
        bool operatorAssertsKnowledge = false, bool candidateKeyMaterialObserved = false)
    {
        // When custody was never relinquished, enrollment is not consulted at all; the ceremony
        // simply restarts.
        if (!custodyWasRelinquished)
            return TransitionDisposition.Permitted(
                "Before relinquishment nothing external exists: a lost record abandons the ceremony, and it restarts.",
                RuleId.M3_RC_1);

        // Sub-case boundary by the real institutional commit fact (Object 1), consumed at resume entry — not
        // deducible solely from the constitutional objects (ISM R1 obligations 2–3).
        if (institutionalEnrollmentEstablished)
            return TransitionDisposition.Resumable(
                "Enrollment is the durable institutional commit fact and it is observable; resume the ordered commits from it. The lost local record is cleanup, not authority.",
                RuleId.M5_B1);

        // operatorAssertsKnowledge and candidateKeyMaterialObserved are not evidence of enrollment or custody,
        // so the class is the same for every value of either.
        return TransitionDisposition.RequiresRecovery(
            "Custody was relinquished and the ceremony record is unavailable before enrollment: ordinary continuation, reconstruction, rollback and ceremony repetition are all closed. Ordinary installation authority ends here.",
            RuleId.ISM_R1);
    }

    /// <summary>
    /// ISM R2-OB-2: the durable provenance fact gates reporting relinquishment.
    /// </summary>
    public static TransitionDisposition MayReportCustodyRelinquished(bool relinquishmentProvenanceCommitted)
    {
        // Relinquishment may be reported only after the provenance entry commits, which keeps
        // Object 8 ahead of the ceremony record in the ordered half-step.
        if (!relinquishmentProvenanceCommitted)
            return TransitionDisposition.Refused(
                "The Object 8 relinquishment entry has not committed; until it has, the ceremony record must remain the sole carrier and may not report relinquishment.",
                RuleId.ISM_R2);
        return TransitionDisposition.Permitted(
            "The durable provenance entry exists; the ceremony record may report and proceed from Custody Relinquished.",
            RuleId.ISM_R2);
    }
}
