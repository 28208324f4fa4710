using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for recovery: institutional
/// administration recovery.
/// </summary>
public interface IRecoveryOrchestrator
{
    /// <summary>
    /// This is the only recovery operation exposed; it still requires an established actor.
    /// </summary>
    Task<RecoverInstitutionalAdministrationResponse> RecoverInstitutionalAdministrationAsync(
        EstablishedActor establishedActor,
        RecoverInstitutionalAdministrationRequest request,
        CancellationToken ct = default);
}
