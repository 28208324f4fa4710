/*
 * Order lifecycle states; receipt and cancellation accept only Ordered and PartiallyReceived.
 */
namespace Pelveza.Acquisitions;

public enum AcquisitionOrderStatus
{
    Ordered,
    PartiallyReceived,
    Received,
    Cancelled
}
