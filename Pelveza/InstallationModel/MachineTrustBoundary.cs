/*
 * Decides whether a host may serve its machine trust material by running a fixed series of checks
 * over the locus read outcome, the observed candidates, the selector, the admission records and
 * the serving principal. Each check returns at its first failure through Result, so the order of
 * the checks decides which reason is reported when several faults occur together. Readability
 * comes first, then the selector's form, then consistency among current admissions, then resolving
 * the selector to one candidate, then whether that candidate is usable, and last, matching it
 * against an admission. Only the final return yields AdmittedAndCurrent, and the method keeps no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Pelveza.InstallationModel;

/// <summary>
/// J4-I3 — the boundary between possessing <b>admitted machine trust
/// material</b> and being a host this machine <b>acknowledges</b>.
///
/// NOTE ON PACKAGING (J4-I3 → J4-I5, standing directive 1): this type lives where a
/// caller can reach it. The question it answers — <i>do all facts reconcile, and over
/// which content basis?</i> — is a tier-stable computation over content, and only
/// content-blind event context determines which fact is admitted at which time.
///
/// Five distinct states are produced, because remediation targets the missing fact, and
/// <see cref="TrustBoundaryState.PresentButUnadmitted"/> does not mean what its intuitive
/// reading suggests.
/// </summary>
public static class MachineTrustBoundary
{
    /// <summary>
    /// (J4-I3) Assess. See the type summary for the five-way answer.
    ///
    /// <para>A material locus or selector that this observer could not read is reported
    /// as unusable with an unreadable reason; absence is never inferred from a refused
    /// read.</para>
    /// </summary>
    public static TrustBoundaryAssessment Assess(
        ObservationOutcome materialLocusOutcome,
        IReadOnlyList<ObservedTrustMaterial> candidates,
        ObservedTrustSelector selector,
        IReadOnlyList<AdmittedTrustMaterial> admitted,
        ObserverIdentity servingPrincipal)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(admitted);
        ArgumentNullException.ThrowIfNull(servingPrincipal);

        // This check must stay ahead of the selector branch: a refused read would otherwise leave
        // candidates empty and could fall through to Absent, reporting absence that was never
        // observed.
        if (materialLocusOutcome == ObservationOutcome.Refused)
        {
            return Result(TrustBoundaryState.MalformedOrUnusable, TrustBoundaryReason.MaterialLocusUnreadable,
                "The machine trust locus could not be read by this observer; absence is not established.",
                RuleId.W1_OB_13);
        }

        if (selector.Outcome == ObservationOutcome.Refused)
        {
            return Result(TrustBoundaryState.MalformedOrUnusable, TrustBoundaryReason.SelectorUnreadable,
                "The selector could not be read; what this host would present is unknown.",
                RuleId.W1_OB_13);
        }

        // A selector can be read and still be malformed; both a Malformed outcome and an
        // Unrecognized form lead here.
        if (selector.Outcome == ObservationOutcome.Malformed || selector.Form == TrustSelectorForm.Unrecognized)
        {
            return Result(TrustBoundaryState.MalformedOrUnusable, TrustBoundaryReason.SelectorMalformed,
                "The selector is present but not interpretable; a host must not guess what to present.",
                RuleId.M3_F7);
        }

        if (selector.Form == TrustSelectorForm.FilePathWithPassword)
        {
            return Result(TrustBoundaryState.MalformedOrUnusable, TrustBoundaryReason.SelectorUsesRetiredPasswordForm,
                "The selector is a file path with a stored password. That form retains a reusable installation secret and is not a supported way to present admitted machine trust material.",
                RuleId.M3_R11_4, RuleId.M3_R11_1);
        }

        // Superseded records are left out of this list, so it holds only the admissions still in
        // force.
        List<AdmittedTrustMaterial> current = admitted.Where(entry => !entry.Superseded).ToList();

        // This runs before the selector is inspected, so two non-superseded admissions are
        // reported as divergent even when the selector is empty. Past this point the list holds
        // zero entries or one, which is why current[0] below is a valid index.
        if (current.Count > 1)
        {
            return Result(TrustBoundaryState.AdmittedButDivergent, TrustBoundaryReason.MoreThanOneCurrentAdmission,
                $"{current.Count} admissions are current; the record contradicts itself and no order may pick between them.",
                RuleId.ISM_R11, RuleId.W1_OB_09);
        }

        string? selected = selector.SelectedMaterialIdentity;

        // With no selection, the reason is chosen in a set order: a current admission wins over
        // present candidates, which wins over Absent. For example, zero current admissions and two
        // candidates yield PresentButUnadmitted with the detail "2 representation(s)".
        if (string.IsNullOrWhiteSpace(selected))
        {
            if (current.Count > 0)
            {
                return Result(TrustBoundaryState.AdmittedButDivergent, TrustBoundaryReason.SelectorAbsentWhileMaterialAdmitted,
                    "Material is admitted and nothing selects it. This is the safe direction of the derivation — stale, not broken — and it still cannot serve.",
                    RuleId.M4_C, RuleId.M3_R11_2);
            }

            if (candidates.Count > 0)
            {
                return Result(TrustBoundaryState.PresentButUnadmitted, TrustBoundaryReason.NoAdmissionRecordsThisMaterial,
                    $"{candidates.Count} representation(s) are present in the locus and no admission records any of them.",
                    RuleId.W1_OB_13, RuleId.M4_D_P2);
            }

            return Result(TrustBoundaryState.Absent, TrustBoundaryReason.NothingAdmittedAndNothingPresent,
                "No trust material is admitted and none is present. The host is installed and cannot serve.",
                default(RuleId));
        }

        // This uses the selector's own match count, taken before the candidate list is searched,
        // so an ambiguous selector is reported even if one candidate would match below.
        if (selector.MatchedCandidateCount > 1)
        {
            return Result(TrustBoundaryState.AdmittedButDivergent, TrustBoundaryReason.SelectorResolvesAmbiguously,
                $"The selector resolves to {selector.MatchedCandidateCount} representations; during overlap it has no defined answer.",
                RuleId.M3_F7);
        }

        // Identities are compared case-insensitively, and the first match is taken, so "x/y/ab"
        // selects a candidate stored as "X/Y/AB".
        ObservedTrustMaterial? chosen = candidates.FirstOrDefault(c =>
            string.Equals(c.MaterialIdentity, selected, StringComparison.OrdinalIgnoreCase));

        if (chosen is null)
        {
            return Result(TrustBoundaryState.MalformedOrUnusable, TrustBoundaryReason.SelectorNamesAbsentMaterial,
                $"The selector names '{selected}', which is not present in the locus: the broken direction of the derivation.",
                RuleId.M4_C);
        }

        // The signing flag below counts only when the serving principal made the observation, so
        // the principals are compared first, again without regard to case.
        if (!string.Equals(chosen.Observer.Principal, servingPrincipal.Principal, StringComparison.OrdinalIgnoreCase))
        {
            return Result(TrustBoundaryState.MalformedOrUnusable, TrustBoundaryReason.UsabilityNotProvenByServingPrincipal,
                $"Usability was observed by '{chosen.Observer.Principal}', not by the serving principal " +
                $"'{servingPrincipal.Principal}'; the property under test is unproven.",
                RuleId.M3_F8);
        }

        if (!chosen.KeyProvedUsableBySigning)
        {
            return Result(TrustBoundaryState.MalformedOrUnusable, TrustBoundaryReason.KeyNotUsable,
                $"The selected representation's private key was not proved usable by signing.",
                RuleId.M3_F8);
        }

        // All records are searched, superseded ones included, so that a selection pointing at
        // superseded material can be reported separately below rather than as unrecorded.
        AdmittedTrustMaterial? record = admitted.FirstOrDefault(entry =>
            string.Equals(entry.MaterialIdentity, selected, StringComparison.OrdinalIgnoreCase));

        if (record is null)
        {
            // At this point current holds zero entries or one; with none, the selected material is
            // simply unadmitted, and with one, the selector has moved away from the current
            // admission.
            if (current.Count == 0)
            {
                return Result(TrustBoundaryState.PresentButUnadmitted, TrustBoundaryReason.NoAdmissionRecordsThisMaterial,
                    $"'{selected}' is present and usable, and no admission records it. Presence is not admissibility.",
                    RuleId.W1_OB_13, RuleId.M4_D_P2);
            }

            return Result(TrustBoundaryState.AdmittedButDivergent, TrustBoundaryReason.SelectorNamesMaterialNoAdmissionRecords,
                $"An admission is current for '{current[0].MaterialIdentity}', and the selector names '{selected}', " +
                "which no admission records. A changed binding with no admitted transition is detectable divergence.",
                RuleId.W1_OB_09, RuleId.M3_R11_2);
        }

        // The record matched here is superseded, so the selector still names material whose
        // admission has been replaced.
        if (record.Superseded)
        {
            return Result(TrustBoundaryState.AdmittedButDivergent, TrustBoundaryReason.SelectorNamesSupersededAdmission,
                $"The selector names '{selected}', whose admission has been superseded; the selector has not followed the transition.",
                RuleId.M4_C, RuleId.W1_OB_09);
        }

        // This is reached only after the selection was resolved uniquely, found present, observed
        // by the serving principal, proved by signing, and matched to an admission that is not
        // superseded.
        return Result(TrustBoundaryState.AdmittedAndCurrent, TrustBoundaryReason.AdmittedCurrentAndUsable,
            $"'{selected}' is admitted as {record.Category}, current, selected, and proved usable by " +
            $"'{servingPrincipal.Principal}'.",
            RuleId.M3_R11_1, RuleId.W1_OB_13);
    }

    /// <summary>
    /// The params array passed in becomes GoverningRuleIds on the assessment.
    /// </summary>
    private static TrustBoundaryAssessment Result(
        TrustBoundaryState state, TrustBoundaryReason reason, string detail, params RuleId[] rules)
        => new(state, reason, detail, rules);
}
