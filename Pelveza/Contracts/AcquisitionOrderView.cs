namespace Pelveza.Contracts;


/// <summary>A purchase order as the acquiring surface presents it.</summary>
/// <param name="Id">Identifier of the order.</param>
/// <param name="Reference">The business reference.</param>
/// <param name="Supplier">Who the order is with.</param>
/// <param name="ResourceId">Identifier of the resource ordered.</param>
/// <param name="ResourceTitle">The resource ordered.</param>
/// <param name="QuantityOrdered">Copies ordered.</param>
/// <param name="QuantityReceived">Copies received so far.</param>
/// <param name="QuantityOutstanding">Copies still due.</param>
/// <param name="Status">The order's status.</param>
/// <param name="Version">The order's concurrency check value.</param>
public sealed record AcquisitionOrderView(
    Guid Id, string Reference, string Supplier, Guid ResourceId, string ResourceTitle,
    int QuantityOrdered, int QuantityReceived, int QuantityOutstanding, string Status, long Version)
{
    /// <summary>The order's reference, supplier, receipt progress and status.</summary>
    public override string ToString() =>
        $"{Reference} from {Supplier}, {QuantityReceived} of {QuantityOrdered} received, {Status}";
}
