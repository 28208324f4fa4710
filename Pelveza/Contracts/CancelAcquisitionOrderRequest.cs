/*
 * Names the order to cancel and the version the caller expects.
 */
namespace Pelveza.Contracts;

public sealed record CancelAcquisitionOrderRequest(
    Guid OrderId,
    long ExpectedVersion);
