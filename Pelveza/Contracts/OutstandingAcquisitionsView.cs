/*
 * Immutable record pairing open-order and outstanding-copy counts with the order list itself.
 */
namespace Pelveza.Contracts;

public sealed record OutstandingAcquisitionsView(
    int OpenOrders,
    int CopiesOutstanding,
    IReadOnlyList<AcquisitionOrderView> Orders);
