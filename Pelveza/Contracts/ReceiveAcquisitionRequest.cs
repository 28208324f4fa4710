/*
 * Names the order, the barcodes to receive, an optional location and the expected version.
 */
namespace Pelveza.Contracts;

public sealed record ReceiveAcquisitionRequest(
    Guid OrderId,
    IReadOnlyList<string> Barcodes,
    Guid? LocationId,
    long ExpectedVersion);
