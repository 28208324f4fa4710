/*
 * Models a purchase order as an immutable value: Place, Receive and Cancel never change the
 * instance but return a new one inside a result, or a failure carrying an acquisition error. Place
 * validates input and starts at zero received with the initial version. Receive and Cancel accept
 * only Ordered or PartiallyReceived orders, and stamp the new order with the version after the
 * caller's expected token, not after the order's own Version. Rehydrate rebuilds stored orders
 * without checks.
 */
using Pelveza.DomainCore;
using Pelveza.Kernel;

namespace Pelveza.Acquisitions;

/// <summary>
/// An outstanding purchase order: a supplier contracted to deliver a quantity of one title.
/// <para>The quantity is a count of copies. A partially received order can still be cancelled, which closes the part that has not arrived.</para>
/// </summary>
public sealed class AcquisitionOrder
{
    public AcquisitionOrderId Id { get; }

    public string Reference { get; }

    public string Supplier { get; }

    public ResourceId ResourceId { get; }

    public int QuantityOrdered { get; }

    public int QuantityReceived { get; }

    /// <summary>What has not yet arrived.</summary>
    public int QuantityOutstanding => QuantityOrdered - QuantityReceived;

    public AcquisitionOrderStatus Status { get; }

    public VersionToken Version { get; }

    private AcquisitionOrder(AcquisitionOrderId id, string reference, string supplier, ResourceId resourceId,
        int quantityOrdered, int quantityReceived, AcquisitionOrderStatus status, VersionToken version)
    {
        Id = id;
        Reference = reference;
        Supplier = supplier;
        ResourceId = resourceId;
        QuantityOrdered = quantityOrdered;
        QuantityReceived = quantityReceived;
        Status = status;
        Version = version;
    }

    public static Result<AcquisitionOrder> Place(string reference, string supplier, ResourceId resourceId, int quantityOrdered)
    {
        // Null becomes empty and surrounding whitespace is trimmed, so a blank or whitespace-only
        // value fails the length checks below and stored values carry no padding.
        reference = (reference ?? string.Empty).Trim();
        supplier = (supplier ?? string.Empty).Trim();
        // Checks stop at the first failure, so input lacking both reference and supplier reports
        // only ReferenceRequired.
        if (reference.Length == 0)
        {
            return Result.Failure<AcquisitionOrder>(AcquisitionErrors.ReferenceRequired);
        }
        if (supplier.Length == 0)
        {
            return Result.Failure<AcquisitionOrder>(AcquisitionErrors.SupplierRequired);
        }
        if (quantityOrdered < 1)
        {
            return Result.Failure<AcquisitionOrder>(AcquisitionErrors.QuantityInvalid);
        }

        return Result.Success(new AcquisitionOrder(AcquisitionOrderId.New(), reference, supplier, resourceId,
            quantityOrdered, quantityReceived: 0, AcquisitionOrderStatus.Ordered, VersionToken.Initial));
    }

    public Result<AcquisitionOrder> Receive(int quantity, VersionToken expected)
    {
        if (Status is not AcquisitionOrderStatus.Ordered and not AcquisitionOrderStatus.PartiallyReceived)
        {
            return Result.Failure<AcquisitionOrder>(AcquisitionErrors.OrderNotOpen);
        }
        if (quantity < 1)
        {
            return Result.Failure<AcquisitionOrder>(AcquisitionErrors.QuantityInvalid);
        }
        // With 10 ordered and 4 received, 6 are outstanding: receiving 6 succeeds and 7 fails.
        if (quantity > QuantityOutstanding)
        {
            return Result.Failure<AcquisitionOrder>(AcquisitionErrors.OverReceipt);
        }

        var received = QuantityReceived + quantity;
        // The check above keeps received at or below QuantityOrdered, so equality means complete:
        // 4 + 6 = 10 gives Received, 4 + 5 = 9 gives PartiallyReceived.
        var status = received == QuantityOrdered
            ? AcquisitionOrderStatus.Received
            : AcquisitionOrderStatus.PartiallyReceived;
        return Result.Success(new AcquisitionOrder(Id, Reference, Supplier, ResourceId, QuantityOrdered, received, status, expected.Next()));
    }

    public Result<AcquisitionOrder> Cancel(VersionToken expected)
    {
        if (Status is not AcquisitionOrderStatus.Ordered and not AcquisitionOrderStatus.PartiallyReceived)
        {
            return Result.Failure<AcquisitionOrder>(AcquisitionErrors.OrderNotCancellable);
        }

        // QuantityReceived is kept, so a cancelled partial order still records what arrived.
        return Result.Success(new AcquisitionOrder(Id, Reference, Supplier, ResourceId, QuantityOrdered, QuantityReceived, AcquisitionOrderStatus.Cancelled, expected.Next()));
    }

    /// <summary>
    /// Takes every value as given without validation, so stored orders come back exactly, including
    /// values Place would reject.
    /// </summary>
    public static AcquisitionOrder Rehydrate(AcquisitionOrderId id, string reference, string supplier, ResourceId resourceId,
        int quantityOrdered, int quantityReceived, AcquisitionOrderStatus status, VersionToken version)
        => new(id, reference, supplier, resourceId, quantityOrdered, quantityReceived, status, version);
}
