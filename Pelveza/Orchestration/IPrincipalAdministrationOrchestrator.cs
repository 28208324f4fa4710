/*
 * Declares the principal administration contract: four lifecycle writes and three reads, each
 * taking the EstablishedActor first. Establishment returns its own EstablishPrincipalResponse,
 * while suspend, restore and retire share PrincipalLifecycleResponse.
 */
using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for Principal administration:
/// establish, suspend, restore, retire; reads for principals and
/// history.
/// </summary>
public interface IPrincipalAdministrationOrchestrator
{
    Task<EstablishPrincipalResponse> EstablishPrincipalAsync(
        EstablishedActor establishedActor, EstablishPrincipalRequest request, CancellationToken ct = default);

    Task<PrincipalLifecycleResponse> SuspendPrincipalAsync(
        EstablishedActor establishedActor, SuspendPrincipalRequest request, CancellationToken ct = default);

    /// <summary>
    /// Restore is a separate call from suspend, each with its own request record, not one call that
    /// sets a state.
    /// </summary>
    Task<PrincipalLifecycleResponse> RestorePrincipalAsync(
        EstablishedActor establishedActor, RestorePrincipalRequest request, CancellationToken ct = default);

    Task<PrincipalLifecycleResponse> RetirePrincipalAsync(
        EstablishedActor establishedActor, RetirePrincipalRequest request, CancellationToken ct = default);

    /// <summary>
    /// search defaults to null, so principals can be listed with no filter.
    /// </summary>
    Task<IReadOnlyList<PrincipalRecordView>> ListPrincipalsAsync(
        EstablishedActor establishedActor, string? search = null, CancellationToken ct = default);

    Task<PrincipalRecordView> GetPrincipalAsync(
        EstablishedActor establishedActor, Guid principalId, CancellationToken ct = default);

    Task<QualifiedOccurrencesView> GetPrincipalHistoryAsync(
        EstablishedActor establishedActor, Guid principalId, CancellationToken ct = default);
}
