/*
 * Declares the contract for acquisition orders: three writes that take an EstablishedActor and a
 * request record and share AcquisitionOperationResponse, and three reads keyed by order id or an
 * optional search string that defaults to null. The actor always comes first and the cancellation
 * token last, defaulting to none.
 */
using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for the acquisition transaction family:
/// orders, receipt, cancellation, and the read surfaces an operator needs
/// (staff-only).
/// </summary>
public interface IAcquisitionOrchestrator
{
    Task<AcquisitionOperationResponse> PlaceOrderAsync(
        EstablishedActor establishedActor, PlaceAcquisitionOrderRequest request, CancellationToken ct = default);

    Task<AcquisitionOperationResponse> ReceiveAsync(
        EstablishedActor establishedActor, ReceiveAcquisitionRequest request, CancellationToken ct = default);

    Task<AcquisitionOperationResponse> CancelOrderAsync(
        EstablishedActor establishedActor, CancelAcquisitionOrderRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<AcquisitionOrderView>> ListOrdersAsync(
        EstablishedActor establishedActor, string? search = null, CancellationToken ct = default);

    /// <summary>
    /// Unlike the other single-record reads in these orchestration contracts, the return type here
    /// is nullable, so an unknown order id can come back as null instead of a view.
    /// </summary>
    Task<AcquisitionOrderView?> GetOrderAsync(
        EstablishedActor establishedActor, Guid orderId, CancellationToken ct = default);

    Task<QualifiedOccurrencesView> GetOrderHistoryAsync(
        EstablishedActor establishedActor, Guid orderId, CancellationToken ct = default);
}
