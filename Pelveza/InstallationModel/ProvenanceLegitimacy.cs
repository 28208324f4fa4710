namespace Pelveza.InstallationModel;

/// <summary>
/// Provenance-entry legitimacy (Section 6.12, Object 15; frozen Section 4.14): does a
/// standalone entry have <em>any</em> provenance effect, or is it witness-only evidence
/// with zero disposition authority? The two provenance failure modes are named directly:
/// forged provenance (confers authority the transition never granted) and unknowable
/// provenance (no lineage to trace). Provenance is established only by authorized
/// transitions — never by assertion of the entry.
/// </summary>
public static class ProvenanceLegitimacy
{
    /// <summary>
    /// Does the entry have any provenance effect? Only a <c>Committed</c> entry can —
    /// an interrupted tail is recognizable but confers nothing (ISM-R6).
    /// </summary>
    public static bool HasProvenanceEffect(ProvenanceFact fact) =>
        fact.Commitment == EntryCommitment.Committed;

    /// <summary>
    /// Legitimacy of the fact as an entry: uncommitted ⇒ refused (ISM-R6); committed and
    /// tied to an admitted authorized transition ⇒ permitted; committed but tied to
    /// no admitted authorized transition ⇒ refused (evidence only, no disposition
    /// authority — ISM-R4).
    /// </summary>
    public static TransitionDisposition EvaluateLegitimacy(ProvenanceFact fact)
    {
        // Commitment is checked first so an interrupted tail is refused under ISM-R6 before any
        // admitted-transition id it carries can count; reordering would let an uncommitted entry
        // read as permitted.
        if (!HasProvenanceEffect(fact))
        {
            return TransitionDisposition.Refused(
                "The entry's commitment is not recognizable; an interrupted tail has no "
                + "provenance effect.",
                RuleId.ISM_R6);
        }

        // Only presence is tested, not the id's content; any non-null id, including an empty
        // string, counts as tied to an admitted transition.
        if (fact.AdmittedTransitionId is not null)
        {
            return TransitionDisposition.Permitted(
                "The fact is tied to an admitted authorized transition.",
                RuleId.ISM_R4);
        }

        // A committed entry with no admitted transition lands here: syntactically valid yet
        // refused, so assertion alone never confers authority.
        return TransitionDisposition.Refused(
            "A syntactically valid standalone entry has zero disposition authority: "
            + "provenance is established by authorized transitions, never by assertion.",
            RuleId.ISM_R4);
    }

    /// <summary>
    /// Lineage association is a consumer property (ISM-R7): the entry may carry the
    /// canonical binding reference as linkage, but the association is interpretable only
    /// against the authoritative binding lineage. Pre-binding entries associate through
    /// <see cref="LineageAssociationKind.EstablishmentTransaction"/> (ISM-R8).
    /// </summary>
    public static TransitionDisposition EvaluateLineageAssociation(ProvenanceFact fact) =>
        fact.Lineage.Kind switch
        {
            LineageAssociationKind.CanonicalBindingReference or LineageAssociationKind.ReAnchored =>
                TransitionDisposition.Permitted(
                    "The entry carries the canonical binding reference as provenance "
                    + "linkage — a consumer of the lineage, interpretable only against "
                    + "the authoritative binding lineage.",
                    RuleId.ISM_R7),

            LineageAssociationKind.EstablishmentTransaction =>
                TransitionDisposition.Permitted(
                    "A pre-binding entry belonging to its establishment transaction; "
                    + "lineage association arrives by re-anchoring when Binding "
                    + "Establishment commits.",
                    RuleId.ISM_R8),

            _ => TransitionDisposition.Refused(
                "The entry carries no lineage association and no establishment-"
                + "transaction membership.",
                RuleId.ISM_R7),
        };

    /// <summary>
    /// May a pre-binding entry be re-anchored against the candidate binding reference?
    /// Decidable extensional equality against the committed binding's reference
    /// (ISM-R8): the entry must belong to the establishment transaction, and that
    /// transaction must BE the committed one.
    /// </summary>
    public static TransitionDisposition EvaluateReAnchorEligibility(
        ProvenanceFact fact, string committedEstablishmentTransactionId)
    {
        // Legitimacy comes first and its refusal is returned unchanged, so callers see the ISM-R6
        // or ISM-R4 reason rather than a lineage reason.
        TransitionDisposition legitimacy = EvaluateLegitimacy(fact);
        if (legitimacy.Kind != TransitionDispositionKind.Permitted)
        {
            return legitimacy;
        }

        // ReAnchored and CanonicalBindingReference entries are refused here, so an entry that has
        // already been adopted cannot be re-anchored a second time.
        if (fact.Lineage.Kind != LineageAssociationKind.EstablishmentTransaction)
        {
            return TransitionDisposition.Refused(
                "Only pre-binding entries belonging to an establishment transaction are "
                + "re-anchored; this entry claims none.",
                RuleId.ISM_R8);
        }

        // Ordinal, case-sensitive equality: transaction ids that differ only in case do not match,
        // and a null id on either side matches only another null.
        if (!string.Equals(
            fact.Lineage.EstablishmentTransactionId,
            committedEstablishmentTransactionId,
            StringComparison.Ordinal))
        {
            return TransitionDisposition.Refused(
                "The entry was produced outside the committed establishment transaction; "
                + "provisional provenance never masquerades as established-installation "
                + "provenance.",
                RuleId.ISM_R8);
        }

        return TransitionDisposition.Permitted(
            "The entry belongs to the committed establishment transaction and may be "
            + "adopted into the new binding's lineage.",
            RuleId.ISM_R8);
    }

    /// <summary>
    /// Re-anchors an eligible pre-binding entry to the committed binding's reference —
    /// the same transition that recorded the entry, the same authority decision
    /// (ISM-R8). Throws when not eligible; the eligibility decision must come first.
    /// </summary>
    public static ProvenanceFact ReAnchor(
        ProvenanceFact fact, string bindingReference, string committedEstablishmentTransactionId)
    {
        // Eligibility is evaluated again here rather than trusted from the caller, so ReAnchor can
        // never adopt an ineligible entry even if the check was skipped.
        TransitionDisposition eligibility =
            EvaluateReAnchorEligibility(fact, committedEstablishmentTransactionId);
        if (eligibility.Kind != TransitionDispositionKind.Permitted)
        {
            throw new InvalidOperationException("Re-anchor refused: " + eligibility.Explanation);
        }

        // Only Lineage changes; the establishment transaction id is carried into the adopted
        // association so the entry still names the transition that recorded it.
        return fact with
        {
            Lineage = LineageAssociation.Adopted(bindingReference, fact.Lineage.EstablishmentTransactionId),
        };
    }

    /// <summary>
    /// May a preserved fact confer destructive authority against a candidate of the
    /// given currentness? Destructive — ISM-R5; established ⇒ usable; mismatch ⇒
    /// refused; unavailable ⇒ refused and recovery-routed, never as authority to destroy
    /// (M4-D). A preserve-recorded fact confers no destructive authority at all.
    /// </summary>
    public static TransitionDisposition EvaluateDestructiveAuthority(
        ProvenanceFact fact, LineageCurrentness currentness)
    {
        // The checks run in order: legitimacy, then the preserve/destroy disposition, then lineage
        // association, then currentness; the first refusal wins and is returned as is.
        TransitionDisposition legitimacy = EvaluateLegitimacy(fact);
        if (legitimacy.Kind != TransitionDispositionKind.Permitted)
        {
            return legitimacy;
        }

        if (fact.Disposition != RecordedDisposition.InstallationOwned)
        {
            return TransitionDisposition.Refused(
                "A preserve-recorded fact confers no destructive authority; it preserves.",
                RuleId.M4_D);
        }

        // A committed, admitted entry with no lineage association is refused here, before
        // currentness is looked at.
        TransitionDisposition association = EvaluateLineageAssociation(fact);
        if (association.Kind != TransitionDispositionKind.Permitted)
        {
            return association;
        }

        // Any currentness other than Established or Unavailable falls to the default arm and is
        // refused, so a newly added enum member can never grant destructive authority by accident.
        return currentness switch
        {
            LineageCurrentness.Established => TransitionDisposition.Permitted(
                "Admitted, lineage-associated, and evaluated current against the "
                + "authoritative binding lineage: the recorded disposition authority is "
                + "usable.",
                RuleId.ISM_R4, RuleId.M4_D),

            LineageCurrentness.Unavailable => TransitionDisposition.Refused(
                "Currentness cannot be established: stale-but-valid provenance may "
                + "preserve, never destroy. Complete removal requires restoring the "
                + "authority-verification path or an explicitly authorized recovery/"
                + "disposal procedure — inability to establish current authority is "
                + "never converted into authority to destroy.",
                RuleId.ISM_R5, RuleId.ISM_R9),

            _ => TransitionDisposition.Refused(
                "The referenced lineage is not the applicable current lineage: a "
                + "restored or foreign history cannot resurrect withdrawn disposition "
                + "authority.",
                RuleId.ISM_R5),
        };
    }
}
