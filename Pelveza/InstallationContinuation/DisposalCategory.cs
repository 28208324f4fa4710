using Pelveza.InstallationModel;

namespace Pelveza.InstallationContinuation;

/// <summary>The closed disposal categories the k42 disposition matrix distinguishes — a
/// reasoned disposition is evidence for the category, never the decision itself (k42 item 2).</summary>
public enum DisposalCategory
{
    /// <summary>Installation-owned and <em>disposable</em>: management truth was taken away
    /// while an exit is outstanding and the owner is unreachable. Disposal still authorizes
    /// nothing without its own ceremony.</summary>
    InstallationOwnedDisposable,

    /// <summary>Institutional evidence and typed institutional history, present/unknown/invalid
    /// at disposal time (k42 items 4, 5, 7).</summary>
    InstitutionalPreserved,

    /// <summary>Target-presence evidence and its sibling truths — never convenient residue
    /// (k42 items 4, 11).</summary>
    SecurityEvidencePreserved,

    /// <summary>Irregular, inconsistent, resumable, unknown or invalid in-flight transition
    /// material (k42 items 4, 11) — candidate forensic/recovery evidence.</summary>
    PreservedByRefusal,

    /// <summary>Planned, unoccupied, having-authorized-no-removal for the assessed
    /// <em>premise-partition</em> unit (k42 item 12) —
    /// as observed by one
    /// ratified assessment, which is <em>not independent proof of safety</em>. If static,
    /// noncommitted, unoccupied and subsequently proven effect-complete or superseded, it may
    /// ordinarily be <em>classified</em> as retirable <em>again</em> once its own
    /// ceremony is available — classification is never the retire, which remains separately
    /// authorized, ratified and traced (k41 conclusion 12, k42 item 12). Classification never
    /// authorizes removal.</summary>
    TransitionResidueRetirable,

    /// <summary>Committed transition records, targets, the named peer, and current occupancy —
    /// preserved unconditionally by the matrix (k42 item 11).</summary>
    TransitionStatePreserved,
}

/// <summary>The closed disposal-operation result kinds.</summary>
public enum DisposalResultKind
{
    /// <summary>The named target was removed under its own valid, un-waived disposal ceremony
    /// and the outstanding exit that justified it.</summary>
    RemovedAsAuthorized,

    /// <summary>The target was preserved by its disposal rule (likewise, for a declared disposal
    /// premise that did not hold).</summary>
    PreservedByRule,

    /// <summary>The target was preserved because knowledge, validity or occupancy was unknown or
    /// refused (k42 item 13) — an uninterpretable or occupied declaration is preserved, never
    /// coerced into exit obligation or disposal path (k42 item 11).</summary>
    PreservedBecauseUnknownOrRefused,

    /// <summary>The family's only remaining authorized members failed to remove after a
    /// committed record. The residual premise-partition unit is <em>preserved</em>
    /// and is a <em>stronger</em> <see cref="PreservedByRule"/> — it shows that the unit's
    /// retention, retry <em>or premise inspection</em> predicates were satisfied,
    /// never only that retry was refused (k42 item 13: classification is not a stable
    /// place to park; classification is not autonomous deletion rights). Distinct from the
    /// removal of the committed record, which is a separately recorded effect outcome under the
    /// compensation standard.</summary>
    FailedToRemove,

    /// <summary>The operation refused before any mutation (not applicable, configuration
    /// refusal, etc.).</summary>
    RefusedBeforeMutation,
}
