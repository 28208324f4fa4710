using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

/// <summary>
/// The result of a protected-access re-evaluation: the live actor whose
/// every invocation is re-checked, or the precise refusal.
/// </summary>
public sealed record ReevaluationOutcome(EstablishedActor? Actor, ReevaluationRefusal? Refusal)
{
    internal static ReevaluationOutcome Refused(ReevaluationRefusal refusal) => new(null, refusal);

    internal static ReevaluationOutcome Established(EstablishedActor actor) => new(actor, null);
}

/// <summary>
/// The default explicit-termination source: no establishment has been
/// terminated, so no continued use is refused. It is the null object the
/// re-evaluation defaults to until a termination source is supplied.
/// </summary>
public sealed class NoExplicitTermination : IContextTerminationSource
{
    /// <inheritdoc />
    public bool RefusesContinuedUse(PrincipalId principal, DateTimeOffset establishedAt) => false;
}

/// <summary>
/// Protected-access re-evaluation — block 8a.iv.1's requirement 5
/// discharged: context presentation, the full re-check, and the recovered
/// actor, over the protector the binder's <see cref="IContextBinder.Protector"/>
/// exposes. Every refusable outcome is distinct — no context presented, a
/// context not authentic, a boundary missed, a changed condition, explicit
/// termination — exactly as requirements 5.ii, 5.iii, 5.iv, and 5.vii demand.
/// </summary>
/// <remarks>
/// The sentence-end carve-out holds here too: the cleared credential is not a
/// condition checked, because a context whose establishment depended on it
/// could not authenticate without it.
/// </remarks>
public sealed class ProtectedAccessReevaluation(
    ContextEnvelopeProtector protector,
    AuthenticationPredicate policy,
    IPrincipalDirectory directory,
    IContextTerminationSource termination)
{
    private readonly ContextEnvelopeProtector _protector = protector;
    private readonly AuthenticationPredicate _policy = policy;
    private readonly IPrincipalDirectory _directory = directory;
    private readonly IContextTerminationSource _termination = termination;

    /// <summary>Re-evaluates presented protected state at <paramref name="now"/>.</summary>
    public ReevaluationOutcome Evaluate(string? representation, DateTimeOffset now)
    {
        // Null and empty are both treated as nothing presented, which stays distinct from an
        // unauthentic context.
        if (string.IsNullOrEmpty(representation))
        {
            return ReevaluationOutcome.Refused(ReevaluationRefusal.NoContextPresented);
        }

        // Unprotecting verifies authenticity and integrity: a context the
        // protector did not issue — or one altered in transit — does not
        // authenticate.
        var envelope = _protector.Unprotect(representation);
        // A null from Unprotect covers tampering, a foreign issuer, and unparseable input alike.
        if (envelope is null)
        {
            return ReevaluationOutcome.Refused(ReevaluationRefusal.ContextNotAuthentic);
        }

        // The validity boundary, over the representation as presented: a
        // future-dated context is outside its boundary, as one past it is.
        if (now < envelope.NotBefore || !envelope.Validity.Covers(now))
        {
            // Both ends of the boundary are enforced, so a context dated before its NotBefore
            // refuses exactly as an expired one does.
            return ReevaluationOutcome.Refused(ReevaluationRefusal.OutsideValidityBoundary);
        }

        // The full predicate over the carried evidence — not a flag, not the
        // establishment-time assessment. A change in binding policy between
        // establishment and now thus refuses, even with a cryptographically
        // authentic, in-boundary context.
        if (!_policy.IsSatisfiedBy(envelope.Evidence))
        {
            // The injected current policy is used, not the posture in force at establishment.
            return ReevaluationOutcome.Refused(ReevaluationRefusal.PredicateNoLongerSatisfied);
        }

        // The carried establishment conditions against the principal as now
        // resolved: a recognition that has since changed refuses.
        var principal = _directory.Resolve(envelope.Principal);
        if (principal is null || principal.Recognition != envelope.Conditions.RecognitionAtEstablishment)
        {
            // A principal that can no longer be resolved, or whose recognition differs from the
            // value captured at establishment, refuses.
            return ReevaluationOutcome.Refused(ReevaluationRefusal.EstablishmentConditionsNoLongerHold);
        }

        // Full re-resolution: presence that has since gone refuses, and a
        // dormant principal's converted context never continues — the
        // signing conversion holds at the persistent layer too.
        if (principal.Recognition != PrincipalRecognition.Active)
        {
            // This still refuses when recognition was already something other than Active at
            // establishment and is unchanged now.
            return ReevaluationOutcome.Refused(ReevaluationRefusal.EstablishmentConditionsNoLongerHold);
        }

        // Explicit termination, checked at every use (requirement 5.vii).
        if (_termination.RefusesContinuedUse(envelope.Principal, envelope.Conditions.EstablishedAt))
        {
            // Termination is keyed by the original establishment time, which renewal carries
            // forward unchanged. Terminating an establishment therefore also refuses every context
            // renewed from it.
            return ReevaluationOutcome.Refused(ReevaluationRefusal.ContextTerminated);
        }

        // The actor is rebuilt from the envelope only after every check has passed.
        var context = new AuthenticatedPrincipalContext(
            envelope.Principal, envelope.Evidence, envelope.Conditions, envelope.Validity);

        return ReevaluationOutcome.Established(context.Actor);
    }
}

/// <summary>
/// Context renewal — block 8a.iv.1's requirement 5.viii discharged:
/// re-authentication <i>issues a new context</i> rather than extending an
/// established one. A context past its validity boundary cannot be
/// re-evaluated at all (requirement 5.iv); endorsing its continued use is
/// deliberate, explicit re-authentication — and this operation
/// <b>re-examines</b> the presented context first, so a revoked principal,
/// changed recognition, withdrawn binding, or terminated context cannot be
/// renewed. The caller, on receiving the refreshed actor, prompts the working
/// program to re-obtain the credential and re-compose (block 8a.iv.2's
/// carve-out); this operation controls only the boundary.
/// </summary>
public sealed class ContextRenewal(ProtectedAccessReevaluation reevaluation,
    ContextEnvelopeProtector protector)
{
    private readonly ProtectedAccessReevaluation _reevaluation = reevaluation;
    private readonly ContextEnvelopeProtector _protector = protector;

    /// <summary>
    /// Renews a presented context whose full re-evaluation holds, issuing a
    /// fresh envelope valid from <paramref name="now"/> with
    /// <paramref name="lifetime"/> from then as its boundary, or returns
    /// <see langword="null"/> when re-evaluation refuses. The evidence is
    /// carried forward unchanged — it has just been re-checked against the
    /// now-current binding policy and directory state, which is exactly what
    /// deliberate re-authentication means; no establishment condition is
    /// discarded on this path.
    /// </summary>
    public string? Renew(string? representation, DateTimeOffset now, TimeSpan lifetime)
    {
        // A zero or negative lifetime would produce a context already outside its boundary, so it
        // throws rather than issuing one.
        if (lifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime), lifetime,
                "A renewed context needs a positive lifetime; a non-positive one is already expired.");
        }

        // Renewal is gated on the full re-evaluation at the same instant, so anything that would
        // refuse use also refuses renewal.
        if (_reevaluation.Evaluate(representation, now).Actor is null)
        {
            return null;
        }

        // The re-evaluation above has already unprotected this same non-empty string successfully,
        // which is what the null-forgiving operators rely on.
        var presented = _protector.Unprotect(representation!)!;
        // Only NotBefore and the boundary move; principal, evidence and conditions, including
        // EstablishedAt, carry over. For example, now 12:00 with a lifetime of 1h gives a validity
        // of 12:00 to 13:00.
        var renewed = new AuthenticationContextEnvelope(
            presented.Principal,
            presented.Evidence,
            presented.Conditions,
            now,
            new ValidityBoundary(now + lifetime));

        return _protector.Protect(renewed);
    }
}
