/*
 * Declares the contract for granting, self-granting, granting all administrator authority to
 * oneself, and revoking standing authority, plus two reads. Each call takes the EstablishedActor
 * first. All four writes return StandingAuthorityResponse.
 */
using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for standing authority administration
/// and authorization-policy introspection.
/// </summary>
public interface IAuthorizationPolicyAdministrationOrchestrator
{
    Task<StandingAuthorityResponse> AssignStandingAuthorityAsync(
        EstablishedActor establishedActor, AssignStandingAuthorityRequest request, CancellationToken ct = default);

    Task<StandingAuthorityResponse> SelfAssignStandingAuthorityAsync(
        EstablishedActor establishedActor, SelfAssignStandingAuthorityRequest request, CancellationToken ct = default);

    /// <summary>
    /// This call takes no request record, only the actor and the token, so nothing in it selects
    /// which authority is granted.
    /// </summary>
    Task<StandingAuthorityResponse> SelfAssignAllAdministratorAuthorityAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);

    Task<StandingAuthorityResponse> RevokeStandingAuthorityAsync(
        EstablishedActor establishedActor, RevokeStandingAuthorityRequest request, CancellationToken ct = default);

    /// <summary>
    /// The caller and the principal whose authority is listed are separate parameters, so one actor
    /// can read another principal's standing authority through this signature.
    /// </summary>
    Task<IReadOnlyList<StandingAuthorityView>> ListStandingAuthorityAsync(
        EstablishedActor establishedActor, Guid principalId, CancellationToken ct = default);

    Task<IReadOnlyList<ProtectedActView>> ListProtectedActsAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);
}
