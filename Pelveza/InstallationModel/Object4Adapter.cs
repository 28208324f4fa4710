using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelveza.InstallationModel;

/// <summary>
/// One raw reading of an artifact in Object 4's transaction checkpoint category (ledgers
/// 4.1.105.5.4 / 4.1.105.5.5 / 4.1.105.5.6): which sub-location yielded the artifact, what
/// acquisition observed, and the decoded content when it was admitted. Produced by a reader
/// enumerating the Object 6 (or Inspect-state) checkpoint locus; this type performs no I/O.
/// <paramref name="DeclaredTransactionId"/> is what the artifact says; <paramref name="LocusTransactionId"/>
/// is what the storage structure confirms (null when the artifact's presence is the
/// identifier, as for the unmarked-residue category).
/// </summary>
public sealed record RawCheckpointRead(
    CheckpointSourceCategory Category,
    ObservationOutcome Outcome,
    string? DeclaredTransactionId,
    string? LocusTransactionId,
    TransitionCheckpoint? Content,
    IReadOnlyList<string> ValidityEvidence);

/// <summary>
/// Adaptation of Object 4 (transaction checkpoint, ledger 4.1.105.5) and its sub-locations
/// to three distinct role-bearing key classes (ISM-R6): members observed at the three
/// checkpoint sub-locations, AdmittedContext, and UnmarkedResidue — the ledger's own
/// conformance rule forbids class membership from inference at read time, so the per-category
/// read lands on the key class the next ceremony query keys on: in-flight transaction rule =
/// non-empty AdmittedContext-class (or non-empty AttemptResidue-class); unexpected transaction
/// residue rule = a non-empty UnmarkedResidue-class. Every member lands on Observation (DM-004,
/// Observation != Record); AdmittedContext = the subset of admitted observations whose
/// artifact carried a transaction identity its locus confirmed — the set §1.12.4 names
/// as the query-level relation (exact per-transaction correlation inside the ceremony
/// interpretation query is deferral D10, not here). Unmarked residue is reported — its presence is the state (ledger 4.1.105.5.6),
/// and no member is deleted or treated as resolvable residue (ISM-N2). A declared identity
/// the locus disagrees with is a recorded contradiction, never a reconciled value (ISM-N2).
/// </summary>
public sealed record Object4Adaptation(
    IReadOnlyList<Observation> Admitted,
    IReadOnlyList<Observation> Attempts,
    IReadOnlyList<Observation> UnmarkedResidue,
    IReadOnlyDictionary<string, TransitionCheckpoint> AdmittedContext,
    IReadOnlyList<ObservationContradiction> Contradictions);

public static class Object4Adapter
{
    public const string StructurallyMarkedEvidence = "structurally-marked";
    public const string UnmarkedEvidence = "structurally-unmarked";
    public const string IdentityAgreementEvidence = "identity-agreement";
    public const string IdentityDisagreementEvidence = "identity-disagreement";

    public static string StatusEvidence(string status) => "status:" + status;

    public static Object4Adaptation Adapt(
        IReadOnlyList<RawCheckpointRead> reads,
        ObserverIdentity observer,
        AcquisitionPass pass)
    {
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(observer);
        ArgumentNullException.ThrowIfNull(pass);

        var admitted = new List<Observation>();
        var attempts = new List<Observation>();
        var residue = new List<Observation>();
        // Transaction ids are compared by ordinal value, with no case folding, matching the
        // identity check below.
        var context = new Dictionary<string, TransitionCheckpoint>(StringComparer.Ordinal);
        var contradictions = new List<ObservationContradiction>();

        foreach (var read in reads)
        {
            // A checkpoint artifact's declared identity must be confirmed by its locus.
            // (Outcome is evaluated first: the unmarked category admits an absent
            // identifier by construction, so the comparison alone could not signal
            // malformation.) Disagreement, or a marked artifact with no declared identity
            // at all, is Malformed — fail-closed — with the disagreement recorded as a
            // contradiction.
            var identityAgrees = read.DeclaredTransactionId is not null
                && string.Equals(read.DeclaredTransactionId, read.LocusTransactionId, StringComparison.Ordinal);
            // Only Admitted marked reads are demoted to Malformed. Other outcomes such as Absent
            // or AccessDenied keep their status even when the identities disagree.
            var outcome = read.Outcome == ObservationOutcome.Committed
                && read.Category != CheckpointSourceCategory.UnmarkedResidue
                && !identityAgrees
                ? ObservationOutcome.Malformed
                : read.Outcome;
            var evidence = new List<string>(read.ValidityEvidence)
            {
                read.Category == CheckpointSourceCategory.UnmarkedResidue
                    ? UnmarkedEvidence
                    : StructurallyMarkedEvidence,
            };
            // Unmarked residue gets no agreement marker, because a missing identifier is expected
            // for that category.
            if (read.Category != CheckpointSourceCategory.UnmarkedResidue)
            {
                evidence.Add(identityAgrees ? IdentityAgreementEvidence : IdentityDisagreementEvidence);
            }


            // The locus id wins over the declared one. For example, declared "t1" with locus "t2"
            // is observed as "t2", while a missing locus falls back to the declared id.
            var identity = read.LocusTransactionId ?? read.DeclaredTransactionId;
            // Identity contradictions are meaningful for marked artifacts only: the unmarked
            // category admits an absent identifier by construction (ledger 4.1.105.5.6), so a
            // read there has nothing to contradict — agreement/disagreement stays in
            // evidence above for audit, but no contradiction is reported.
            if (!identityAgrees && read.Category != CheckpointSourceCategory.UnmarkedResidue && read.Outcome == ObservationOutcome.Committed)
            {
                contradictions.Add(new ObservationContradiction(
                    InstallationObjectId.TransactionCheckpoint,
                    "A checkpoint artifact declares a transaction identity its locus does not confirm; "
                    + "the two identities are reported, never reconciled.",
                    [read.DeclaredTransactionId ?? "(none)", read.LocusTransactionId ?? "(none)"]));
            }

            var observation = new Observation(
                InstallationObjectId.TransactionCheckpoint,
                InstanceKey: identity,
                outcome,
                read.Content?.TargetValue,
                observer,
                pass,
                evidence,
                []);

            switch (read.Category)
            {
                // Every AdmittedActive read is listed, but only admitted, decoded and
                // identity-confirmed ones enter the context map.
                case CheckpointSourceCategory.AdmittedActive:
                    admitted.Add(observation);
                    if (outcome == ObservationOutcome.Committed && read.Content is not null && identityAgrees)
                    {
                        // The map is keyed by the content's own transaction id. If two reads share
                        // an id, the later one replaces the earlier.
                        context[read.Content.TransactionId] = read.Content;
                    }
                    break;
                case CheckpointSourceCategory.AttemptResidue:
                    attempts.Add(observation);
                    break;
                // Every category other than AdmittedActive and AttemptResidue falls into residue,
                // so a new category would be treated as residue.
                default:
                    residue.Add(observation);
                    break;
            }

        }

        return new Object4Adaptation(admitted, attempts, residue, context, contradictions);
    }
}
