using System.Collections.Generic;

namespace Pelveza.InstallationModel;

/// <summary>
/// J4-I3 — one machine certificate, as observed in a host's locus.
/// </summary>
public sealed record ObservedTrustMaterial(
    string MaterialIdentity,
    bool KeyProvedUsableBySigning,
    ObserverIdentity Observer);

/// <summary>
/// J4-I3 — what the selector names, as observed.
/// </summary>
public sealed record ObservedTrustSelector(
    ObservationOutcome Outcome,
    TrustSelectorForm Form,
    string? SelectedMaterialIdentity,
    int MatchedCandidateCount,
    ObserverIdentity Observer);

/// <summary>
/// J4-I3 — one admission already derived from history by the ordinary resolver. The
/// boundary consumes these; it does not recompute them.
/// </summary>
public sealed record AdmittedTrustMaterial(
    string MaterialIdentity,
    ProvenanceCategory Category,
    bool Superseded);

/// <summary>
/// J4-I3 — the acknowledgement property under test.
/// </summary>
public sealed record TrustBoundaryAssessment
{
    /// <summary>
    /// The constructor is internal, so assessments come only from this assembly, in practice from
    /// MachineTrustBoundary.Result. The rules list is stored as passed, with no copy made.
    /// </summary>
    internal TrustBoundaryAssessment(
        TrustBoundaryState state,
        TrustBoundaryReason reason,
        string detail,
        IReadOnlyList<RuleId> rules)
    {
        State = state;
        Reason = reason;
        Detail = detail;
        GoverningRuleIds = rules;
    }

    public TrustBoundaryState State { get; }
    public TrustBoundaryReason Reason { get; }

    public string Detail { get; }

    public IReadOnlyList<RuleId> GoverningRuleIds { get; }

    /// <summary>
    /// Whether the assessed material may be served: only when it is admitted and current.
    /// </summary>
    public bool PermitsServing => State == TrustBoundaryState.AdmittedAndCurrent;
}

/// <summary>
/// J4-F6-R7 — one host coordinate (urn:pelveza:setting:…) as stored, before
/// canonicalisation. See <see cref="CoordinateSourceCategory"/>.
/// </summary>
public sealed record RawCoordinateRead(
    CoordinateSourceCategory Category,
    ObservationOutcome CarrierOutcome,
    string? Value);
