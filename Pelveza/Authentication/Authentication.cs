using System.Collections.Immutable;
using Pelveza.Kernel;
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

// The result of a verified event: the established principal, the evidence
// classes, the establishment conditions and the validity boundary.
public sealed record AuthenticatedPrincipalContext(
    PrincipalId Principal,
    EvidenceClassSet Evidence,
    EstablishmentConditions Conditions,
    ValidityBoundary Validity)
{
    /// <summary>
    /// Built on each access, from the principal alone.
    /// </summary>
    public EstablishedActor Actor => new(Principal);
}

// The unauthenticated conditions of the attempt.
public sealed record AttemptConditions(
    bool IsLoopback,
    DateTimeOffset ObservedAt);

// Caller intent: which identity the client claims, if any.
public sealed record IdentitySelector(PrincipalId? Candidate);

// One attempt: the context, the intent, and the presentations.
public sealed record AuthenticationAttempt(
    AttemptConditions Conditions,
    IdentitySelector? Selector,
    IReadOnlyList<PresentedEvidence> PresentedEvidence)
{
    /// <summary>
    /// Produces an attempt with no presentations and an empty evidence list.
    /// </summary>
    public static AuthenticationAttempt WithoutEvidence(
        bool isLoopback, bool clientSuppliedIdentity, DateTimeOffset observedAt)
        => new(
            new AttemptConditions(isLoopback, observedAt),
            clientSuppliedIdentity
                ? new IdentitySelector(Candidate: null)
                : null,
            []);
}
