using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for human-holder credential lifecycle
/// administration: reset, revocation, and the recovery grounds on offer.
/// </summary>
public interface ICredentialLifecycleAdministrationOrchestrator
{
    Task<CredentialLifecycleResponse> ResetHumanCredentialAsync(
        EstablishedActor establishedActor, ResetHumanCredentialRequest request, CancellationToken ct = default);

    Task<CredentialLifecycleResponse> RevokeHumanCredentialAsync(
        EstablishedActor establishedActor, RevokeHumanCredentialRequest request, CancellationToken ct = default);

    /// <summary>
    /// This is synchronous and takes no token, unlike every other member of the contract.
    /// </summary>
    IReadOnlyList<RecoveryGroundView> RecoveryGrounds(EstablishedActor establishedActor);
}
