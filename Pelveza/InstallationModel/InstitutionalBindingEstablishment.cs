using System;
using System.Diagnostics.CodeAnalysis;

namespace Pelveza.InstallationModel;

/// <summary>
/// The two-tier actor discipline of the gateway contract (§D, added by owner
/// direction 2026-07-27), called preflight before a governed law so a refused
/// actor does not become the law's waiter (Frozen Rule 4.15).
/// </summary>
public static class EstablishmentAuthority
{
    /// <summary>
    /// Only the two System Principals and an established human administrator
    /// may perform institutional acts. Elevated setup remains the installer:
    /// it establishes installation facts (§D) and a human cannot be made an
    /// administrator at install time at all — the first one only this
    /// ceremony can make. Not a pending or deferred category: every actor
    /// either owns one of these acts or is refused.
    /// </summary>
    public static TransitionDisposition MayPerformInstitutionalAct(
        [NotNull] ActorTier tier) =>
        tier == ActorTier.ElevatedSetup
            ? TransitionDisposition.Refused(
                  "Elevated setup establishes installation facts only; "
                  + "institutional acts are structurally unreachable from it.",
                  RuleId.M4_B_TIERS, RuleId.W1_P1)
            : TransitionDisposition.Permitted(
                  "Institutional acts are performed by the bootstrap System "
                  + "Principal, the Recovery System Principal, or an "
                  + "established Human administrator, each within its own "
                  + "act's boundary.",
                  RuleId.M4_B_TIERS);

    /// <summary>
    /// Whether any actor may establish the named collected value at all — the
    /// objection holder's conjunction: no typed attestation and no default,
    /// typing remains a refusal (S-40/41, owner direction 2026-07-24).
    /// Possession of an unestablished value confers no authority to establish
    /// it (§4.1). Mutation authority itself lives in
    /// <see cref="MutationAuthority"/>: the one administrator-attested
    /// carried act is the bind coordinate's second writer, added through that
    /// table rather than a parallel one — a second table or a write outside
    /// <see cref="MutationAuthority"/> is the mixed-authority confrontation.
    /// </summary>
    public static TransitionDisposition MayEstablishCollectedValue(
        bool humanAdministratorEstablished) =>
        humanAdministratorEstablished
            ? TransitionDisposition.Permitted(
                  "An authorized administrator now exists; the collected "
                  + "value may be established through the governed act.",
                  RuleId.M4_B_F3)
            : TransitionDisposition.Refused(
                  "Possession of a value confers no authority to establish "
                  + "it; until the governed act runs, the honest "
                  + "initial/default state remains on display.",
                  RuleId.M4_B_F3);
}

/// <summary>
/// The Binding Establishment occurrence (M5 §4.2): which the occurrence
/// reference names, and which the completion act asks for. The occurrence
/// identity is reference-valued and canonical (OQ-1.5, closed by the gateway
/// contract): establishing a second occurrence of an already-occurred
/// fingerprint yields a valid distinct reference the current-binding
/// designation does not name, and no export path exists from any field here —
/// the reference is handed across only as a single string at the architecture
/// closure's determination (M5 §6.2.9 admissibility), never as a served
/// surface.
/// </summary>
public sealed record BindingEstablishmentOccurrence
{
    /// <summary>
    /// Both strings are required. Null, empty and whitespace-only values are all rejected with
    /// ArgumentException, because IsNullOrWhiteSpace is true for each of them. Record equality
    /// compares both strings, so two occurrences built from the same pair are equal.
    /// </summary>
    public BindingEstablishmentOccurrence(
        [NotNull] string occurrenceIdentity,
        [NotNull] string transactionId)
    {
        if (string.IsNullOrWhiteSpace(occurrenceIdentity))
        {
            throw new ArgumentException(
                "A Binding Establishment occurrence without its own identity "
                + "establishes no binding: the identity is the canonical "
                + "reference (OQ-1.5).");
        }

        // This is checked after the identity. When both values are blank, the identity message is
        // the one thrown.
        if (string.IsNullOrWhiteSpace(transactionId))
        {
            throw new ArgumentException(
                "A Binding Establishment occurrence without its establishment "
                + "transaction cannot correlate a resume; the correlation is "
                + "mandatory.");
        }

        // Assigned only after both checks pass, so no instance exists with a blank value. The
        // properties have no setter or init accessor, so a with-expression cannot replace them
        // later.
        OccurrenceIdentity = occurrenceIdentity;
        TransactionId = transactionId;
    }

    /// <summary>
    /// The occurrence identity: minted with the occurrence, canonical
    /// thereafter, never reused and never a substitute for another occurrence
    /// or for another (subject-pair, authority) relation.
    /// </summary>
    public string OccurrenceIdentity { get; }

    /// <summary>
    /// The independent establishment-transaction identity whose checkpoint
    /// correlates the whole family (the one-authority/many-participants
    /// correlation the gateway contract's Shortfall 4 requires).
    /// </summary>
    public string TransactionId { get; }

    /// <summary>
    /// The occurrence reference. Reference-valued, not an enumerable sequence
    /// (M5 §6.2.9-X ruling, amendment D7); handed once to provenance at the
    /// architecture closure, appearing in no served surface.
    /// </summary>
    public string BindingReference => OccurrenceIdentity;
}

/// <summary>
/// The observing actor's classification of the one authority's record (M5
/// §4.2.2.A cross-reference; M4 §C observer authority). Outcomes are reported
/// separately up to this observer: a refused or malformed record allocated no
/// occurrence, so the occurrence is nullable exactly when the outcome is not
/// <see cref="ObservationOutcome.Committed"/>.
/// </summary>
public sealed record InstitutionalCommitObservation(
    ObservationOutcome Outcome,
    BindingEstablishmentOccurrence? Occurrence)
{
    /// <summary>
    /// These factories keep the pairing from the summary: only Committed carries an occurrence, and
    /// the other three pass null. The public positional constructor does not enforce that pairing.
    /// </summary>
    public static InstitutionalCommitObservation Committed(
        [NotNull] BindingEstablishmentOccurrence occurrence) =>
        new(ObservationOutcome.Committed, occurrence);

    public static InstitutionalCommitObservation Absent() =>
        new(ObservationOutcome.Absent, null);

    public static InstitutionalCommitObservation Refused() =>
        new(ObservationOutcome.Refused, null);

    public static InstitutionalCommitObservation Malformed() =>
        new(ObservationOutcome.Malformed, null);
}

/// <summary>
/// The carried result of one completed Binding Establishment act: the
/// occurrence reference and the self-reference that is its admitted
/// transition reference (M5 §4.2.3, D4).
/// </summary>
public sealed class AcceptedBindingEstablishment
{
    /// <summary>
    /// Private, so From is the only way to create an instance. No checks run here; the values come
    /// from an occurrence whose constructor has already rejected blank strings.
    /// </summary>
    private AcceptedBindingEstablishment(
        string occurrenceIdentity,
        string transactionId)
    {
        OccurrenceIdentity = occurrenceIdentity;
        TransactionId = transactionId;
    }

    public string OccurrenceIdentity { get; }

    public string TransactionId { get; }

    /// <summary>
    /// An alias, not a copy: for identity "x", both BindingReference and OccurrenceIdentity return
    /// "x".
    /// </summary>
    public string BindingReference => OccurrenceIdentity;

    /// <summary>
    /// Likewise an alias of TransactionId: for transaction "t", AdmittedTransitionId is "t".
    /// </summary>
    public string AdmittedTransitionId => TransactionId;

    /// <summary>
    /// Copies the two strings out of the occurrence. This type is a class, not a record, so two
    /// results made from equal occurrences still compare unequal by reference.
    /// </summary>
    internal static AcceptedBindingEstablishment From(
        [NotNull] BindingEstablishmentOccurrence occurrence) =>
        new(occurrence.OccurrenceIdentity, occurrence.TransactionId);
}

/// <summary>
/// The carried finding of the continuation read after a completed admission
/// (M1/Delta 8.3(i), §2.4.A2): the one checkpoint, the institutional
/// observation performed on the same carried path, and the Object 8 record's
/// own classification.
/// </summary>
public sealed record EstablishmentContinuationContext(
    TransitionCheckpoint? Checkpoint,
    InstitutionalCommitObservation Institutional,
    HistoryParseResult Object8History);
