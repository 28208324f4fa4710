/*
 * Declares four report reads. Only ListOccurrencesAsync takes a request record, an
 * OccurrenceReportRequest; the other three take just the actor and token.
 */
using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for operational reporting. A pure
/// read surface.
/// </summary>
public interface IReportingOrchestrator
{
    Task<CollectionSummaryView> GetCollectionSummaryAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);

    Task<OverdueLoansView> GetOverdueLoansAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);

    Task<OutstandingAcquisitionsView> GetOutstandingAcquisitionsAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);

    /// <summary>
    /// Returns the same QualifiedOccurrencesView type as the per-record history reads in the other
    /// orchestration contracts.
    /// </summary>
    Task<QualifiedOccurrencesView> ListOccurrencesAsync(
        EstablishedActor establishedActor,
        OccurrenceReportRequest request,
        CancellationToken ct = default);
}
