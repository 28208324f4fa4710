/*
 * Folds a flat list of provenance appends into one derived entry per identity, then answers
 * per-artifact authority questions over the result. Derive works in passes by kind rather than by
 * list position: intents create entries first, then completions, supersessions and re-anchor
 * adoptions advance them. An append may therefore name an entry whose intent appears later in the
 * list. A rejected append changes no entry and becomes a violation instead, and entries and
 * violations are returned in sorted order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Pelveza.InstallationModel;

public sealed record LineageAssociation(
    LineageAssociationKind Kind,
    string? BindingReference = null,
    string? EstablishmentTransactionId = null)
{
    public static LineageAssociation None() => new(LineageAssociationKind.None);
    public static LineageAssociation Binding(string reference) => new(LineageAssociationKind.CanonicalBindingReference, BindingReference: reference);
    public static LineageAssociation Establishment(string transactionId) => new(LineageAssociationKind.EstablishmentTransaction, EstablishmentTransactionId: transactionId);
    /// <summary>
    /// Adopted pairs the new binding reference with the entry's original establishment transaction,
    /// so ReAnchored sets both optional fields, while Binding and Establishment each set only one.
    /// </summary>
    public static LineageAssociation Adopted(string reference, string originalTransactionId) => new(LineageAssociationKind.ReAnchored, BindingReference: reference, EstablishmentTransactionId: originalTransactionId);
}

/// <summary>
/// A provenance entry as an independent, evaluable fact — the RECORDED fields only.
/// </summary>
public sealed record ProvenanceFact(
    string EntryIdentity,
    string ArtifactRef,
    ProvenanceCategory Category,
    RecordedDisposition Disposition,
    EntryCommitment Commitment,
    string AdmittedTransitionId,
    LineageAssociation Lineage);

/// <summary>
/// The query methods below read only Entries, so interrupted appends and recorded violations never
/// affect the authority they report.
/// </summary>
public sealed record HistoryParseResult(
    IReadOnlyList<DerivedEntry> Entries,
    IReadOnlyList<ProvenanceAppend> Interrupted,
    IReadOnlyList<HistoryViolation> Violations)
{
    /// <summary>
    /// The effective disposition of an entry: composition never collapses a contradiction into
    /// authority and resolves nothing by order.
    /// </summary>
    public EffectiveDisposition EffectiveFor(string artifactRef)
    {
        // Only Completed entries count, and the artifact is matched case-insensitively, so
        // intended and superseded entries are ignored. Sorting by identity makes the candidate
        // list deterministic: completed entries "b" and "a" for one artifact give
        // Contradictory([a, b]).
        var completed = Entries
            .Where(e => string.Equals(e.ArtifactRef, artifactRef, System.StringComparison.OrdinalIgnoreCase)
                && e.State == DerivedEntryState.Completed)
            .OrderBy(e => e.EntryIdentity, System.StringComparer.Ordinal)
            .ToList();
        return completed.Count switch
        {
            0 => EffectiveDisposition.None(),
            1 => EffectiveDisposition.Of(completed[0]),
            _ => EffectiveDisposition.Contradictory(completed),
        };
    }

    /// <summary>
    /// Whether the relinquishment transition has been committed: a completed (or since superseded) entry for
    /// the relinquishment ceremony artifact.
    /// </summary>
    public bool RelinquishmentCommitted() => Entries.Any(e =>
        string.Equals(e.ArtifactRef, ProvenanceFacts.CustodyRelinquished, System.StringComparison.OrdinalIgnoreCase)
        && e.State is DerivedEntryState.Completed or DerivedEntryState.Superseded);

    /// <summary>
    /// Destructive authority remains fail-closed under contradiction and, through
    /// <see cref="ProvenanceLegitimacy.EvaluateDestructiveAuthority"/>, under the lineage currentness.
    /// </summary>
    public TransitionDisposition DestructiveAuthorityFor(string artifactRef, LineageCurrentness currentness)
    {
        // None is refused under M4_D and Contradiction under ISM_R11, so only a single completed
        // entry ever reaches ProvenanceLegitimacy.
        var effective = EffectiveFor(artifactRef);
        // Fact is set here because Of, which creates the Effective kind, always supplies it.
        return effective.Kind switch
        {
            EffectiveDispositionKind.None => TransitionDisposition.Refused(
                "No completed provenance fact exists for this subject; nothing establishes disposition authority.",
                RuleId.M4_D),
            EffectiveDispositionKind.Contradiction => TransitionDisposition.Refused(
                "The history contains causally unordered effective candidates for this subject: a contradiction "
                + "confers no authority requiring a unique effective disposition, and no order may resolve it.",
                RuleId.ISM_R11),
            _ => effective.Fact!.ToEvaluableFact() is { } fact
                ? ProvenanceLegitimacy.EvaluateDestructiveAuthority(fact, currentness)
                : TransitionDisposition.Refused("The effective entry is not evaluable.", RuleId.M5_P2),
        };
    }
}

/// <summary>
/// Establishment-history composition. Committed intents derive entries; completion, supersession, and
/// re-anchor adoption advance them. Invalid single entries and duplicate identity derive nothing and are
/// reported as violations. Interrupted appends are kept apart and derive nothing.
/// </summary>
public static class ProvenanceHistory
{
    public static HistoryParseResult Derive(IReadOnlyList<ProvenanceAppend> appends)
    {
        var violations = new List<HistoryViolation>();
        // Interrupted-tail appends are only sorted by AppendId and passed through, and they never
        // reach derivation. An append whose commitment is neither InterruptedTail nor Committed
        // lands in neither list.
        var interrupted = appends.Where(a => a.Commitment == EntryCommitment.InterruptedTail)
                                 .OrderBy(a => a.AppendId, System.StringComparer.Ordinal).ToList();
        var committed = appends.Where(a => a.Commitment == EntryCommitment.Committed).ToList();

        var intents = committed.Where(a => a.Kind == AppendKind.Intent)
                               .OrderBy(a => a.AppendId, System.StringComparer.Ordinal).ToList();
        var derived = new Dictionary<string, DerivedEntry>(System.StringComparer.Ordinal);
        foreach (var group in intents.GroupBy(a => a.EntryIdentity, System.StringComparer.Ordinal))
        {
            // Incompleteness is checked before duplication. All intents without an identity fall
            // into one null-key group and produce a single violation, and a duplicated identity in
            // which any intent is incomplete is reported only as incomplete.
            if (group.Key is null || group.Any(a => a.ArtifactRef is null || a.Category is null
                                                    || a.Disposition is null || a.Lineage is null))
            {
                violations.Add(new HistoryViolation(
                    "A structurally incomplete intent derives nothing.", RuleId.M5_P2));
            }
            else if (group.Count() > 1)
            {
                // No claimant of a shared identity is derived, so any completion, supersession or
                // adoption that names it also becomes a violation.
                violations.Add(new HistoryViolation(
                    $"Entry identity '{group.Key}' is claimed by {group.Count()} intents: entries are never "
                    + "rewritten, and no order may pick a claimant.", RuleId.M5_R4));
            }
            else
            {
                var a = group.Single();
                // Every new entry starts as Intended.
                derived[group.Key] = new DerivedEntry(
                    a.EntryIdentity!, a.ArtifactRef!, a.Category!.Value, a.Disposition!.Value,
                    a.AdmittedTransitionId!, a.Lineage!, DerivedEntryState.Intended);
            }
        }
        foreach (var completion in committed.Where(a => a.Kind == AppendKind.Completion))
        {
            // A completion only moves an entry from Intended to Completed. A repeated completion
            // changes nothing and adds no violation, while a missing or unknown identity is
            // reported.
            if (completion.EntryIdentity is null || !derived.TryGetValue(completion.EntryIdentity, out var intended))
                violations.Add(new HistoryViolation($"Completion '{completion.AppendId}' references no committed intent; it creates nothing.", RuleId.M5_P2));
            else if (intended.State == DerivedEntryState.Intended)
                derived[completion.EntryIdentity!] = intended with { State = DerivedEntryState.Completed };
        }
        // Supersessions run after every completion, so Superseded overrides Completed wherever
        // each append sits in the list. The mark applies to an entry in any state, including one
        // that was never completed.
        foreach (var supersession in committed.Where(a => a.Kind == AppendKind.Supersession))
        {
            if (supersession.AdmittedTransitionId is null)
                violations.Add(new HistoryViolation($"Supersession '{supersession.AppendId}' carries no admitted transition; provenance facts are established by authorized transitions.", RuleId.ISM_R4));
            else if (supersession.SupersededEntryIdentity is null || !derived.TryGetValue(supersession.SupersededEntryIdentity, out var superseded))
                violations.Add(new HistoryViolation($"Supersession '{supersession.AppendId}' references no derived entry.", RuleId.M5_R4));
            else
                derived[supersession.SupersededEntryIdentity!] = superseded with { State = DerivedEntryState.Superseded };
        }
        foreach (var adoption in committed.Where(a => a.Kind == AppendKind.ReAnchorAdoption))
        {
            // All four fields must be present before any listed identity is examined. An
            // incomplete adoption adds one violation and changes no entry.
            if (adoption.AdmittedTransitionId is null || adoption.BindingReference is null
                || adoption.EstablishmentTransactionId is null || adoption.AdoptedEntryIdentities is null)
                violations.Add(new HistoryViolation($"Adoption '{adoption.AppendId}' is structurally incomplete.", RuleId.ISM_R8));
            else
                foreach (var identity in adoption.AdoptedEntryIdentities)
                {
                    // Each identity is judged on its own, so one adoption can re-anchor some
                    // entries and report others. For example, an entry with Establishment("tx1")
                    // adopted with transaction "tx1" and binding "b" becomes Adopted("b", "tx1")
                    // and keeps its State. With transaction "tx2", the same adoption is reported
                    // under ISM_R8. A second adoption of the same entry then finds ReAnchored and
                    // is refused under ISM_R10.
                    if (!derived.TryGetValue(identity, out var adopted))
                        violations.Add(new HistoryViolation($"Adoption '{adoption.AppendId}' references unknown entry '{identity}'.", RuleId.ISM_R8));
                    else if (adopted.Lineage.Kind is LineageAssociationKind.CanonicalBindingReference or LineageAssociationKind.ReAnchored)
                        violations.Add(new HistoryViolation(
                            $"Adoption '{adoption.AppendId}' attempted to rewrite entry '{identity}' out of its recorded binding context; "
                            + "succession advances the lineage, it does not rewrite prior provenance.", RuleId.ISM_R10));
                    else if (adopted.Lineage.Kind != LineageAssociationKind.EstablishmentTransaction
                             || !string.Equals(adopted.Lineage.EstablishmentTransactionId, adoption.EstablishmentTransactionId,
                                 System.StringComparison.Ordinal))
                        violations.Add(new HistoryViolation(
                            $"Adoption '{adoption.AppendId}' attempted to adopt entry '{identity}' from outside establishment transaction "
                            + $"'{adoption.EstablishmentTransactionId}'; provisional provenance never masquerades as established-installation provenance.",
                            RuleId.ISM_R8));
                    else
                        derived[identity] = adopted with
                        {
                            Lineage = LineageAssociation.Adopted(adoption.BindingReference!, adopted.Lineage.EstablishmentTransactionId!),
                        };
                }
        }
        // Superseded and merely intended entries are returned too, and EffectiveFor later narrows
        // them to Completed.
        var entries = derived.Values.OrderBy(e => e.EntryIdentity, System.StringComparer.Ordinal).ToList();

        // Violations are ordered by their text, so their order follows neither the pass nor the
        // input that raised them.
        var sortedViolations = violations.OrderBy(v => v.Description, System.StringComparer.Ordinal).ToList();
        return new HistoryParseResult(entries, interrupted, sortedViolations);
    }
}
