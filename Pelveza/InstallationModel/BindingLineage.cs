namespace Pelveza.InstallationModel;

/// <summary>
/// The authoritative installation-binding lineage inputs, one-way composed from key-lifecycle truth (replacement,
/// rebinding and retirement prove predecessor edges; reset retires the whole chain) and durably recorded
/// supersession facts. R10-OB-2 obligates a resolvable replacement reference: a chain that cannot be established
/// is an input the relations below refuse on, never a value they may infer through. AuthoritativeStateOnly per R10-OB-6.
/// </summary>
/// <param name="PredecessorChain">Binding references ordered oldest chain-predecessor first; a successor's identifier is new and is not in any predecessor's chain.</param>
public sealed record AuthoritativeBindingLineage(IReadOnlyList<string> PredecessorChain);

/// <summary>Whether a binding reference is a predecessor of another within the authoritative chain.</summary>
public enum BindingLineageMembership
{
    /// <summary>The applicable lineage cannot be established (R10 "MUST NOT infer" through any substitute).</summary>
    NotEstablishable,
    /// <summary>The reference is the binding or an ancestor of it: historically intelligible.</summary>
    AncestorOrCurrent,
    /// <summary>The reference is outside the applicable chain: intelligible, no destructive authority (R10).</summary>
    OutsideChain,
}

/// <summary>
/// R10 predecessor-bound rules. One authoritative chain resolver, consumed by both directions (the authority
/// resolver pattern of M5 §3.1): this layer proves the chain; nothing here infers it.
/// </summary>
public static class BindingLineageEvaluation
{
    /// <summary>Membership of an entry's own binding context in the applicable chain (R10-OB-2/8); refuses (never infers) when the chain cannot be established.</summary>
    public static BindingLineageMembership Membership(ProvenanceFact fact, AuthoritativeBindingLineage? lineage)
    {
        // A null or empty chain is treated the same way: no membership can be proven, so the
        // answer is NotEstablishable and nothing is inferred.
        if (lineage is null || lineage.PredecessorChain.Count == 0)
            return BindingLineageMembership.NotEstablishable;
        // Only canonical or re-anchored associations carry a binding reference; every other
        // lineage kind gets a null reference and so lands outside the chain.
        var reference = fact.Lineage.Kind is LineageAssociationKind.CanonicalBindingReference or LineageAssociationKind.ReAnchored
            ? fact.Lineage.BindingReference
            : null;
        // The chain lookup is ordinal. The chain includes the current binding, so a reference
        // equal to the current binding counts as AncestorOrCurrent.
        if (reference is null || !lineage.PredecessorChain.Contains(reference, StringComparer.Ordinal))
            return BindingLineageMembership.OutsideChain;
        return BindingLineageMembership.AncestorOrCurrent;
    }

    /// <summary>
    /// R10-OB-7: a supersession across bindings is admitted ONLY as a new successor-binding supersession fact
    /// — the predecessor entry is never altered (its continuity authority simply no longer governs new work).
    /// Refuses unless the superseded binding attests, through the authoritative chain, a predecessor relation
    /// to the superseding binding.
    /// </summary>
    public static TransitionDisposition CrossBindingSupersessionEligibility(string supersededBindingReference, string supersedingBindingReference, AuthoritativeBindingLineage? lineage)
    {
        // With no authoritative chain there is no predecessor relation to prove, so the request is
        // refused and cites R5 as well as R10.
        if (lineage is null || lineage.PredecessorChain.Count == 0)
            return TransitionDisposition.Refused(
                "The predecessor relation cannot be established; a cross-binding supersession is not admitted by assertion.",
                RuleId.ISM_R10, RuleId.ISM_R5);
        var supersededIndex = IndexOf(lineage, supersededBindingReference);
        var supersedingIndex = IndexOf(lineage, supersedingBindingReference);
        // The chain runs oldest first, so the superseded index must be less than the
        // superseding one. For example, chain [a, b, c] admits a superseded by c (0 < 2) and
        // refuses c superseded by a. Equal indices refuse, and any missing reference (-1) refuses.
        if (supersededIndex < 0 || supersedingIndex < 0 || supersededIndex >= supersedingIndex)
            return TransitionDisposition.Refused(
                "The bindings do not stand in the required predecessor relation within the authoritative chain.",
                RuleId.ISM_R10);
        return TransitionDisposition.Permitted(
            "The authoritative lineage proves the superseded binding is an ancestor of the superseding binding; the supersession is a new successor-binding fact and the predecessor entry remains.",
            RuleId.ISM_R10);
    }

    /// <summary>
    /// Destructive authority for an entry under lineage succession: the entry's binding context must be
    /// attested current or a lineage ancestor — outside the chain it stays historically intelligible and gains
    /// no destructive authority by assertion — then the underlying legitimacy and currentness gates apply
    /// unchanged. Continuity-preserving, never revocation (provenance_and_certification section 8.3).
    /// </summary>
    public static TransitionDisposition DestructiveAuthorityUnderSuccession(ProvenanceFact fact, AuthoritativeBindingLineage? lineage, LineageCurrentness recordCurrentness)
    {
        // Membership is decided before legitimacy, so an entry outside the chain is refused even
        // if EvaluateDestructiveAuthority would have permitted it.
        var membership = Membership(fact, lineage);
        if (membership == BindingLineageMembership.NotEstablishable)
            return TransitionDisposition.Refused(
                "The applicable binding lineage cannot be established; historical intelligibility is preserved and destructive authority is not.",
                RuleId.ISM_R10, RuleId.ISM_R5, RuleId.ISM_R9);
        if (membership == BindingLineageMembership.OutsideChain)
            return TransitionDisposition.Refused(
                "The entry's binding context is outside the applicable predecessor chain; it remains historically intelligible and gains no destructive authority by assertion.",
                RuleId.ISM_R10, RuleId.ISM_R5);
        // Only a proven ancestor-or-current context reaches the ordinary gates, and their verdict
        // is returned unchanged.
        return ProvenanceLegitimacy.EvaluateDestructiveAuthority(fact, recordCurrentness);
    }

    /// <summary>
    /// Returns the first ordinal match, or -1 when the reference is absent. For example, "b" in [a,
    /// b, c] gives 1.
    /// </summary>
    private static int IndexOf(AuthoritativeBindingLineage lineage, string reference)
    {
        for (var i = 0; i < lineage.PredecessorChain.Count; i++)
            if (string.Equals(lineage.PredecessorChain[i], reference, StringComparison.Ordinal)) return i;
        return -1;
    }
}
