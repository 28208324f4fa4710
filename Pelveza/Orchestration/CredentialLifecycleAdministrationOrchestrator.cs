using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.Kernel;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// Governed credential lifecycle for the operator surface.
///
/// Authorises each act against the authenticated caller's own standing under the
/// current authoritative policy, refuses a subject that is not a recognised Principal
/// of the right category, and hands the act to the institution's reset or revocation
/// facility with a declared basis and authority that this surface never invents.
/// </summary>
public sealed class CredentialLifecycleAdministrationOrchestrator
    : ICredentialLifecycleAdministrationOrchestrator
{
    private readonly IPrincipalDirectory _principals;
    private readonly IAuthorizationService _authorization;
    private readonly CredentialReset _reset;
    private readonly CredentialRevocation _revocation;
    private readonly IClock _clock;

    public CredentialLifecycleAdministrationOrchestrator(
        IPrincipalDirectory principals,
        IAuthorizationService authorization,
        CredentialReset reset,
        CredentialRevocation revocation,
        IClock clock)
    {
        _principals = principals;
        _authorization = authorization;
        _reset = reset;
        _revocation = revocation;
        _clock = clock;
    }

    /// <summary>
    /// An unauthorised caller gets an empty list rather than a refusal, so the recognised grounds
    /// are not disclosed to someone who cannot reset.
    /// </summary>
    public IReadOnlyList<RecoveryGroundView> RecoveryGrounds(EstablishedActor establishedActor)
    {
        if (Authorize(establishedActor, CredentialLifecycleActs.Reset, out _) is null)
            return Array.Empty<RecoveryGroundView>();

        // This list is the institution's, and it is short on purpose. A free-text
        // recovery ground would be the operator authoring their own warrant.
        return new List<RecoveryGroundView>
        {
            new("SecretLost", "The person no longer knows their passphrase."),
            new("HolderCannotAuthenticate", "The person cannot authenticate through their current credential, for a reason other than having forgotten it."),
            new("MaterialDestroyed", "The credential material was destroyed."),
            new("AdministrativeLoss", "Institutional recovery following administrative loss."),
            new("DeclaredRecoveryCircumstance", "Another recovery circumstance the institution recognises.")
        };
    }

    public async Task<CredentialLifecycleResponse> ResetHumanCredentialAsync(
        EstablishedActor establishedActor,
        ResetHumanCredentialRequest request,
        CancellationToken ct = default)
    {
        // Authorisation runs before the request is inspected, so a caller without standing learns
        // nothing about whether the ground or subject would have been accepted.
        Principal? actor = Authorize(establishedActor, CredentialLifecycleActs.Reset, out var refusal);
        if (actor is null) return refusal!;

        // Both checks are needed: TryParse alone would accept any defined enum name or a numeric
        // string such as "2", while the list check alone would not yield the typed ground.
        // Matching is case-sensitive on both sides.
        if (!Enum.TryParse<RecoveryGround>(request.RecoveryGround, ignoreCase: false, out var ground) ||
            !RecoveryGrounds(establishedActor).Any(g => g.Code == request.RecoveryGround))
        {
            return CredentialLifecycleResponse.Refused(
                $"'{request.RecoveryGround}' is not a recovery ground this institution recognises.");
        }

        // The subject is resolved only after the ground is accepted, so an invalid ground is
        // refused without a directory lookup for the subject.
        Principal? subject = Human(request.SubjectPrincipalId, out var subjectRefusal);
        if (subject is null) return subjectRefusal!;

        // The authority text is composed here from the authorised actor and the act name. The
        // request never supplies it, so a caller cannot declare their own warrant.
        var authority = new CredentialResetAuthority(
            RecoveringAuthority: $"Principal {actor.Id.Value}",
            AuthorizationBasis:
                $"Standing assignment for {CredentialLifecycleActs.Reset.Value}, " +
                $"evaluated against current authoritative policy state at the moment of this act.");

        CredentialResetOutcome outcome = await _reset.ResetHumanAsync(
            actor.Id, subject.Id, request.NewPassphrase, ground, authority, _clock.UtcNow, ct);

        // Declaration is assumed non-null only on the Reset kind. Any other kind is refused with
        // the facility's detail, or with the kind's name when no detail is given.
        return outcome.Kind == CredentialResetOutcomeKind.Reset
            ? CredentialLifecycleResponse.Accepted(outcome.Declaration!.Value.Value)
            : CredentialLifecycleResponse.Refused(outcome.Detail ?? outcome.Kind.ToString());
    }

    public async Task<CredentialLifecycleResponse> RevokeHumanCredentialAsync(
        EstablishedActor establishedActor,
        RevokeHumanCredentialRequest request,
        CancellationToken ct = default)
    {
        Principal? actor = Authorize(establishedActor, CredentialLifecycleActs.Revoke, out var refusal);
        if (actor is null) return refusal!;

        // A blank or whitespace-only ground is refused before the subject is resolved. The ground
        // is stored trimmed, so surrounding whitespace is not recorded.
        if (string.IsNullOrWhiteSpace(request.Ground))
        {
            return CredentialLifecycleResponse.Refused(
                "A revocation states what happened. Withdrawing trust without recording why " +
                "leaves the institution unable to account for it afterwards.");
        }

        Principal? subject = Human(request.SubjectPrincipalId, out var subjectRefusal);
        if (subject is null) return subjectRefusal!;

        // The credential class is fixed to Human here. Human() has already refused any other
        // subject category, so the class and the subject always agree.
        CredentialRevocationOutcome outcome = await _revocation.RevokeAsync(
            accountableActor: actor.Id,
            subject: subject.Id,
            credentialClass: Pelveza.Authentication.CredentialClass.Human,
            authorizationBasis:
                $"Standing assignment for {CredentialLifecycleActs.Revoke.Value}, " +
                $"evaluated against current authoritative policy state at the moment of this act.",
            ground: request.Ground.Trim(),
            effectiveInstant: _clock.UtcNow,
            ct: ct);

        return outcome.Kind == CredentialRevocationOutcomeKind.Revoked
            ? CredentialLifecycleResponse.Accepted(outcome.Declaration!.Value.Value)
            : CredentialLifecycleResponse.Refused(outcome.Detail ?? outcome.Kind.ToString());
    }

    /// <summary>
    /// Resolves and authorises the caller. Returns null with a refusal already
    /// composed when the caller has no standing for the act.
    /// </summary>
    private Principal? Authorize(EstablishedActor establishedActor, OperationName act, out CredentialLifecycleResponse refusal)
    {
        // Resolution failure is reported as Failed rather than Unauthorized, because an
        // authenticated principal that cannot be resolved is an inconsistency, not a denial.
        Principal? actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            refusal = CredentialLifecycleResponse.Failed("The authenticated principal could not be resolved.");
            return null;
        }

        // No instance is passed, so standing is judged for the act as a whole and not for a
        // particular subject.
        AuthorizationDecision decision = _authorization.Authorize(actor, act, instance: null);
        if (!decision.Allowed)
        {
            refusal = CredentialLifecycleResponse.Unauthorized(decision.Reason);
            return null;
        }

        // The null-forgiving assignment satisfies the out parameter. Callers read refusal only
        // when the returned principal is null.
        refusal = null!;
        return actor;
    }

    /// <summary>
    /// The subject of a human credential act. Only a Human Principal has one: a
    /// System Principal's verification material is the institution's, and its
    /// continuity belongs to the key-custody chain rather than to this surface.
    /// </summary>
    private Principal? Human(Guid subjectId, out CredentialLifecycleResponse refusal)
    {
        Principal? subject = _principals.Resolve(new PrincipalId(subjectId));
        if (subject is null)
        {
            refusal = CredentialLifecycleResponse.Refused("The subject is not a Principal this institution recognises.");
            return null;
        }

        // A subject that resolves but is not Human is refused separately from an unknown subject,
        // so the two cases produce different messages.
        if (subject.Category != PrincipalCategory.Human)
        {
            refusal = CredentialLifecycleResponse.Refused(
                "This surface administers Human credentials only. System verification material " +
                "belongs to the institution's key custody and the recovery chain, and is not " +
                "administered here.");
            return null;
        }

        refusal = null!;
        return subject;
    }
}
