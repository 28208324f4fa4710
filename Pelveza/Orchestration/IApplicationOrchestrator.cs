/*
 * Declares one contract for three kinds of records: locations, resources and items. Each kind has
 * writes that take an EstablishedActor and a dedicated request record, plus a list read, a read by
 * id and a history read. Writes for the same kind mostly share one response type, so callers can
 * handle them alike. Every history read returns the QualifiedOccurrencesView type that the other
 * orchestration contracts also use.
 */
using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for first-version locations,
/// resources, and items.
/// </summary>
public interface IApplicationOrchestrator
{
    // ----- Location administration -----

    Task<CreateLocationResponse> CreateLocationAsync(
        EstablishedActor establishedActor, CreateLocationRequest request, CancellationToken ct = default);

    /// <summary>
    /// Update and deactivate share LocationOperationResponse, while location creation returns its
    /// own CreateLocationResponse type.
    /// </summary>
    Task<LocationOperationResponse> UpdateLocationAsync(
        EstablishedActor establishedActor, UpdateLocationRequest request, CancellationToken ct = default);

    Task<LocationOperationResponse> DeactivateLocationAsync(
        EstablishedActor establishedActor, DeactivateLocationRequest request, CancellationToken ct = default);

    // ----- Location reads -----

    Task<IReadOnlyList<LocationView>> ListLocationsAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);

    /// <summary>
    /// The return type is not nullable, so the signature gives no null result for an unknown
    /// location id. The location list above also takes no search parameter, unlike the resource and
    /// item lists.
    /// </summary>
    Task<LocationView> GetLocationAsync(
        EstablishedActor establishedActor, Guid locationId, CancellationToken ct = default);

    Task<QualifiedOccurrencesView> GetLocationHistoryAsync(
        EstablishedActor establishedActor, Guid locationId, CancellationToken ct = default);

    // ----- Resource administration -----

    Task<ResourceOperationResponse> CreateResourceAsync(
        EstablishedActor establishedActor, CreateResourceRequest request, CancellationToken ct = default);

    /// <summary>
    /// Create, update and retire all return ResourceOperationResponse, so resources have no
    /// separate creation response the way locations do.
    /// </summary>
    Task<ResourceOperationResponse> UpdateResourceAsync(
        EstablishedActor establishedActor, UpdateResourceRequest request, CancellationToken ct = default);

    Task<ResourceOperationResponse> RetireResourceAsync(
        EstablishedActor establishedActor, RetireResourceRequest request, CancellationToken ct = default);

    // ----- Resource reads -----

    Task<IReadOnlyList<ResourceView>> ListResourcesAsync(
        EstablishedActor establishedActor, string? search = null, CancellationToken ct = default);

    Task<ResourceView> GetResourceAsync(
        EstablishedActor establishedActor, Guid resourceId, CancellationToken ct = default);

    /// <summary>
    /// History is keyed by the resource id alone. The signature has no paging, range or filter
    /// parameter.
    /// </summary>
    Task<QualifiedOccurrencesView> GetResourceHistoryAsync(
        EstablishedActor establishedActor, Guid resourceId, CancellationToken ct = default);

    // ----- Item administration -----

    Task<ItemOperationResponse> CreateItemAsync(
        EstablishedActor establishedActor, CreateItemRequest request, CancellationToken ct = default);

    /// <summary>
    /// Each item state change has its own request type, and all seven item writes, from creation
    /// through write-off, return ItemOperationResponse.
    /// </summary>
    Task<ItemOperationResponse> LinkItemAsync(
        EstablishedActor establishedActor, LinkItemRequest request, CancellationToken ct = default);

    Task<ItemOperationResponse> TransferItemAsync(
        EstablishedActor establishedActor, TransferItemRequest request, CancellationToken ct = default);

    Task<ItemOperationResponse> WithdrawItemAsync(
        EstablishedActor establishedActor, WithdrawItemRequest request, CancellationToken ct = default);

    /// <summary>
    /// Marking missing and marking found are separate calls with separate request records, not one
    /// call with a flag.
    /// </summary>
    Task<ItemOperationResponse> MarkItemMissingAsync(
        EstablishedActor establishedActor, MarkItemMissingRequest request, CancellationToken ct = default);

    Task<ItemOperationResponse> MarkItemFoundAsync(
        EstablishedActor establishedActor, MarkItemFoundRequest request, CancellationToken ct = default);

    Task<ItemOperationResponse> WriteOffItemAsync(
        EstablishedActor establishedActor, WriteOffItemRequest request, CancellationToken ct = default);

    // ----- Item reads -----

    Task<IReadOnlyList<ItemView>> ListItemsAsync(
        EstablishedActor establishedActor, string? search = null, CancellationToken ct = default);

    Task<ItemView> GetItemAsync(
        EstablishedActor establishedActor, Guid itemId, CancellationToken ct = default);

    /// <summary>
    /// As with the other history reads, the item id is the only selector, with no paging or filter
    /// argument.
    /// </summary>
    Task<QualifiedOccurrencesView> GetItemHistoryAsync(
        EstablishedActor establishedActor, Guid itemId, CancellationToken ct = default);
}
