/*
 * Immutable record of one observed authentication result with its time, scope member and outcome;
 * principal and refusal reason may be null.
 */
using Pelveza.PrincipalCore;

namespace Pelveza.Monitoring;

public sealed record PreservedObservation(
    Guid Id,
    DateTimeOffset ObservedAt,
    EvidenceScopeMember ScopeMember,
    AuthenticationOutcome Outcome,
    PrincipalId? Principal,
    AuthenticationRefusalReason? Refusal);
