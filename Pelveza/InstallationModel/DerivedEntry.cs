/*
 * Holds what history derivation produces for one entry identity, and the three-way answer to which
 * entry governs an artifact: none, exactly one, or several contradictory candidates. A derived
 * entry can be turned back into a plain provenance fact so that legitimacy rules can judge it.
 */
using System;
using System.Collections.Generic;

namespace Pelveza.InstallationModel;

public sealed record DerivedEntry(
    string EntryIdentity,
    string ArtifactRef,
    ProvenanceCategory Category,
    RecordedDisposition Disposition,
    string AdmittedTransitionId,
    LineageAssociation Lineage,
    DerivedEntryState State)
{
    /// <summary>
    /// Copies the recorded fields into a ProvenanceFact with Commitment fixed to Committed. An
    /// entry whose State equals the enum's default value yields null instead, and
    /// DestructiveAuthorityFor refuses that case under M5_P2.
    /// </summary>
    public ProvenanceFact? ToEvaluableFact() =>
        State != default(DerivedEntryState)
            ? new ProvenanceFact(EntryIdentity, ArtifactRef, Category, Disposition, EntryCommitment.Committed, AdmittedTransitionId, Lineage)
            : null;
}

/// <summary>
/// A rule violation within a provenance history.
/// </summary>
public sealed record HistoryViolation(string Description, RuleId Rule);

/// <summary>
/// The disposition a derived state carries into evaluation.
/// </summary>
public sealed record EffectiveDisposition(
    EffectiveDispositionKind Kind,
    DerivedEntry? Fact,
    IReadOnlyList<DerivedEntry> ContradictoryCandidates)
{
    public static EffectiveDisposition None() =>
        new(EffectiveDispositionKind.None, null, Array.Empty<DerivedEntry>());

    public static EffectiveDisposition Of(DerivedEntry fact) =>
        new(EffectiveDispositionKind.Effective, fact, Array.Empty<DerivedEntry>());

    /// <summary>
    /// A contradiction carries every candidate but no single Fact, so callers must branch on Kind
    /// before reading Fact.
    /// </summary>
    public static EffectiveDisposition Contradictory(IReadOnlyList<DerivedEntry> candidates) =>
        new(EffectiveDispositionKind.Contradiction, null, candidates);
}
