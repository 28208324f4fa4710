using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// The recovery use case: institutional administration is recovered by
/// establishing a Human Principal and assigning it authority-to-assign in one
/// all-or-nothing outcome.
/// </summary>
public sealed class RecoveryOrchestrator : IRecoveryOrchestrator
{
    private readonly IPrincipalDirectory _principals;
    private readonly IAuthorizationService _authorization;
    private readonly IAuthoritativeStore _store;
    private readonly IClock _clock;

    public RecoveryOrchestrator(
        IPrincipalDirectory principals,
        IAuthorizationService authorization,
        IAuthoritativeStore store,
        IClock clock)
    { _principals = principals; _authorization = authorization; _store = store; _clock = clock; }

    public async Task<RecoverInstitutionalAdministrationResponse> RecoverInstitutionalAdministrationAsync(
        EstablishedActor establishedActor, RecoverInstitutionalAdministrationRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null) return RecoverInstitutionalAdministrationResponse.Failed("The authenticated principal could not be resolved.");

        // Gated by the constitutive recovery act rather than the principal-administration acts, so
        // recovery works without an existing administrator.
        var decision = _authorization.Authorize(actor, ConstitutiveActs.RecoverInstitutionalAdministration);
        if (!decision.Allowed) return RecoverInstitutionalAdministrationResponse.Unauthorized(decision.Reason);

        // Refused before any write. The recovered identity is a Human Principal: the
        // constitutive grant targets a human principal, and a service account must
        // never be able to make recovery structurally unreachable.
        var established = PrincipalEstablishment.Establish(
            new PrincipalId(request.RecoveredPrincipalId), PrincipalCategory.Human, request.DisplayName, PrincipalRecognition.Active);
        if (established.IsFailure) return RecoverInstitutionalAdministrationResponse.Invalid(established.Error.Message);
        var human = established.Value;

        var occurrence = Occurrence.Create(
            "InstitutionalAdministrationRecovered", actor.Id, _clock.UtcNow, human.Id.ToString(),
            $"Institutional administration recovered: Human Principal '{human.DisplayName}' established with authority-to-assign.");

        // The new principal and its authority are one outcome, so recovery never leaves a
        // principal without authority-to-assign or an assignment without its principal.
        var outcome = new DurableOutcome(
            [
                new EstablishPrincipalEffect(human),
                // The deliberate, authorized association of authority-to-assign
                // with the Human Principal. Scope NULL — operator-institution-wide.
                new AssignStandingAuthorityEffect(human.Id.Value, AuthorizationPolicyActs.Assign.Value, null),
            ],
            [occurrence]);

        var accepted = await _store.AcceptAsync(outcome, ct);
        if (accepted.Status == AcceptanceStatus.Accepted)
        {
            return RecoverInstitutionalAdministrationResponse.Accepted(human.Id.Value);
        }

        // A duplicate, such as the recovered id already existing, is refused with nothing written.
        return accepted.Failure!.Kind == GuardFailureKind.DuplicateIdentity
            ? RecoverInstitutionalAdministrationResponse.Refused(accepted.Failure.Detail)
            : RecoverInstitutionalAdministrationResponse.Failed(accepted.Failure.Detail);
    }
}
