/*
 * Gives the reference, optional supplier, resource and ordered quantity for a new order.
 */
namespace Pelveza.Contracts;

public sealed record PlaceAcquisitionOrderRequest(
    string Reference,
    string? Supplier,
    Guid ResourceId,
    int QuantityOrdered);
