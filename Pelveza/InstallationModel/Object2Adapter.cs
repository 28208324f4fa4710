using System;
using System.Collections.Generic;

namespace Pelveza.InstallationModel;

/// <summary>
/// Read-only adaptation of Object 2 — the ceremony record — to the two core roles it is
/// constitutionally split between: the ceremony-record Observation (ISM-R4: Record vs
/// Observation; ISM-R1: the Object-2 stage authority) and the custody-relinquishment
/// provenance entry (Object 8, ISM-R2) the stage's acknowledgment commits into. Pure and
/// kernel-free: no filesystem access, no Object-8 writes, no defaults — absence arrives as
/// absence (DM-001): Absent and Malformed record outcomes stay distinct and are never turned
/// into a passing posture (ISM-N3).
/// </summary>
public sealed record Object2Adaptation(
    Observation Record,
    CeremonyStage? Stage,
    string? OperatorAttribution,
    bool AbsenceIsAmbiguous,
    IReadOnlyList<ObservationContradiction> Contradictions);

public static class Object2Adapter
{
    public const string StageParsedEvidence = "stage-parse-valid";
    public const string AttributionPresentEvidence = "operator-attribution-present";
    public const string AbsenceAmbiguousEvidence = "absence-ambiguous-h2";

    public static Object2Adaptation Adapt(
        RawCeremonyRecordRead read,
        ProvenanceEntry? relinquishmentEntry,
        ObserverIdentity observer,
        AcquisitionPass pass)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(observer);
        ArgumentNullException.ThrowIfNull(pass);

        // The read's own evidence is copied so the parse and attribution markers added below never
        // alter the caller's list.
        var evidence = new List<string>(read.ValidityEvidence);
        CeremonyStage? stage = null;
        // Outcome is held locally because a stage that fails to parse demotes an Admitted read to
        // Malformed; the read itself is never changed.
        var outcome = read.Outcome;
        if (outcome == ObservationOutcome.Committed)
        {
            // Fail closed: the stage value must parse to a declared ceremony stage — anything
            // else (unknown token, non-numeric, valid-but-undeclared number) is Malformed.
            if (read.StageValue is not null && Enum.TryParse<CeremonyStage>(read.StageValue, ignoreCase: false, out var parsed)
                && Enum.IsDefined(parsed))
            {
                // Stage stays null for every outcome except a successfully parsed Admitted read,
                // so the checks below that test stage only fire on a usable value.
                stage = parsed;
                evidence.Add(StageParsedEvidence);
            }
            else
            {
                outcome = ObservationOutcome.Malformed;
            }
        }

        // Attribution is recorded as evidence whatever the outcome, so even a Malformed or Absent
        // read keeps that marker.
        if (read.OperatorAttribution is not null)
        {
            evidence.Add(AttributionPresentEvidence);
        }

        // Only Absent is flagged as ambiguous; a Malformed read is never folded into absence.
        var absenceAmbiguous = outcome == ObservationOutcome.Absent;
        if (absenceAmbiguous)
        {
            // DM-003 instance (not a DM-005 firing): H1 (never initialized) and
            // H2 (record removed after the stage reached CustodyRelinquished) are tied in
            // object-8-provenance-class-codified.json verdict_point 7 — both produce the
            // same operator-visible default posture (BootstrapA / NotInCeremony). The
            // cross-object Object 2 ⊕ Object 8 ⊕ Object 6 rule that would convict one and
            // not the other is forgone in this revision.
            evidence.Add(AbsenceAmbiguousEvidence);
        }

        // This adapter reports a disagreement where one exists; it never prefers a side.
        var contradictions = new List<ObservationContradiction>();
        // A provenance entry in any state other than Completed counts the same as no entry at all.
        var hasCompleteRelinquishment = relinquishmentEntry is not null
            && relinquishmentEntry.State == ProvenanceEntryState.Completed;
        // The three branches are mutually exclusive: a parsed stage before relinquishment, an
        // unusable record, or a stage at or past relinquishment with no completed entry. Each case
        // yields at most one contradiction.
        if (hasCompleteRelinquishment && stage is { } beforeRelinquish
            && beforeRelinquish < CeremonyStage.CustodyRelinquished)
        {
            contradictions.Add(new ObservationContradiction(
                InstallationObjectId.CeremonyRecord,
                "Object 8 carries a completed custody-relinquishment entry while the ceremony record "
                + "reads a stage before relinquishment; the disagreement is reported, never resolved by "
                + "preference.",
                [stage.Value.ToString(), "provenance:CustodyRelinquished"]));
        }
        else if (hasCompleteRelinquishment && outcome is ObservationOutcome.Absent or ObservationOutcome.Malformed)
        {
            // An Admitted read whose stage failed to parse reaches this branch, because its
            // outcome has already been demoted to Malformed.
            contradictions.Add(new ObservationContradiction(
                InstallationObjectId.CeremonyRecord,
                "Object 8 carries a completed custody-relinquishment entry while the ceremony record "
                + "is unavailable; ISM-R1 governs, and no observation reconstructs the missing authority.",
                [outcome.ToString(), "provenance:CustodyRelinquished"]));
        }
        else if (!hasCompleteRelinquishment && stage is { } noEntryButAfterRelinquish
            && noEntryButAfterRelinquish >= CeremonyStage.CustodyRelinquished)
        {
            contradictions.Add(new ObservationContradiction(
                InstallationObjectId.CeremonyRecord,
                "The ceremony record reads at or past custody relinquishment while Object 8 carries no "
                + "completed entry for it; ISM-R2 requires the entry to be committed before the system "
                + "may report or proceed from Custody Relinquished.",
                [stage.Value.ToString(), "provenance:absent"]));
        }

        // The record observation carries the possibly demoted outcome but the raw stage text, so a
        // Malformed reading still shows what was read.
        return new Object2Adaptation(
            new Observation(
                InstallationObjectId.CeremonyRecord,
                InstanceKey: null,
                outcome,
                read.StageValue,
                read.Reader,
                pass,
                evidence,
                []),
            stage,
            read.OperatorAttribution,
            absenceAmbiguous,
            contradictions);
    }
}
