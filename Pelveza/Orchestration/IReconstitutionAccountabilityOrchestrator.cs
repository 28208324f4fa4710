using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for the Reconstitution
/// Accountability surface: declare boundary acts, current-boundary status,
/// and boundary history.
/// </summary>
public interface IReconstitutionAccountabilityOrchestrator
{
    /// <summary>
    /// Declares a boundary act; the status and history reads below report on the boundary.
    /// </summary>
    Task<DeclareReconstitutionBoundaryResponse> DeclareAsync(
        EstablishedActor establishedActor, DeclareReconstitutionBoundaryRequest request, CancellationToken ct = default);

    Task<ReconstitutionBoundaryStatusView> GetCurrentBoundaryAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);

    /// <summary>
    /// Boundary history takes no identifier, so there is a single boundary line to report on.
    /// </summary>
    Task<QualifiedOccurrencesView> GetBoundaryHistoryAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);
}
