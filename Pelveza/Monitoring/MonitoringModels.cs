using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelveza.Monitoring;

// ── Retrieval ─────────────────────────────────────────────

/// <summary>
/// One preserved observation as retrieval surfaces it, together with its
/// record determination and its separately determined continuity.
/// </summary>
/// <remarks>
/// This type deliberately does not re-derive a flat determination
/// ("intact" | "tampered" | "incomplete") from the two layers, because such a
/// derived field would only create a second point where the two layers'
/// determinations could drift apart.
/// </remarks>
public sealed record RetrievedEvidence(
    PreservedObservation Record,
    EvidenceLocation Location,
    RecordDetermination? Determination,
    ContinuityDetermination Continuity,
    string Detail)
{
    /// <summary>
    /// True only when <see cref="Determination"/> is
    /// <see cref="RecordDetermination.Intact"/> AND
    /// <see cref="Continuity"/> is independently <see cref="ContinuityDetermination.Established"/>.
    /// </summary>
    public bool IsIntactPreservedObservation =>
        Determination == RecordDetermination.Intact
        && Continuity == ContinuityDetermination.Established;
}

/// <summary>What retrieval is asked for. Every field optional; empty means "all".</summary>
public sealed record EvidenceQuery(
    AuthenticationOutcome? Outcome = null,
    EvidenceScopeMember? ScopeMember = null,
    DateTimeOffset? ObservedFrom = null,
    DateTimeOffset? ObservedUntil = null,
    int? Limit = null);

/// <summary>
/// The retrieved set, which is never assumed complete. <see cref="HasTruncatedTail"/>
/// and <see cref="LimitReached"/> are visible in the type rather than inferred from
/// an empty list.
/// </summary>
/// <remarks>
/// An empty <see cref="Items"/> can mean nothing matched, that a caller's
/// <see cref="EvidenceQuery.Limit"/> was too small, or that the tail was truncated.
/// </remarks>
public sealed record EvidenceRetrievalResult(
    IReadOnlyList<RetrievedEvidence> Items,
    IReadOnlyList<UnitVerification> Units,
    bool HasTruncatedTail,
    bool LimitReached)
{
    /// <summary>
    /// Every unit being <see cref="EvidenceUnitDetermination.Intact"/> is necessary but
    /// not sufficient: every retrieved item must also be an intact preserved
    /// observation, and neither the tail nor the limit may have cut the set short.
    /// </summary>
    public bool IsComplete =>
        !HasTruncatedTail
        && !LimitReached
        && Units.All(u => u.Determination == EvidenceUnitDetermination.Intact)
        && Items.All(i => i.IsIntactPreservedObservation);
}
