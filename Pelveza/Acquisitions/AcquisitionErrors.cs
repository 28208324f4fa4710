/*
 * Fixed errors, each a code and a message, that the order's placement, receipt and cancellation
 * checks return as failures instead of throwing.
 */
using Pelveza.Kernel;

namespace Pelveza.Acquisitions;

public static class AcquisitionErrors
{
    public static readonly Error ReferenceRequired = new("acquisition.reference_required", "An order reference is required.");
    public static readonly Error SupplierRequired = new("acquisition.supplier_required", "A supplier is required.");
    public static readonly Error QuantityInvalid = new("acquisition.quantity_invalid", "The quantity must be at least one.");
    public static readonly Error OrderNotOpen = new("acquisition.not_open", "The order is not open for receipt.");
    /// <summary>
    /// Returned when a receipt exceeds what is outstanding; with 10 ordered and 3 received, 7
    /// remain, so receiving 8 fails.
    /// </summary>
    public static readonly Error OverReceipt = new("acquisition.over_receipt", "That is more copies than remain outstanding on the order.");
    public static readonly Error OrderNotCancellable = new("acquisition.not_cancellable", "The order is already closed and cannot be cancelled.");
}
