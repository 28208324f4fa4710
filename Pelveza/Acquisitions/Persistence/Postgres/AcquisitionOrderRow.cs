namespace Pelveza.Acquisitions.Persistence.Postgres;

/// <summary>
/// An acquisition order's row: its identity, reference and supplier, the resource ordered, the
/// quantities ordered and received, its status, and the row's version.
/// </summary>
public sealed class AcquisitionOrderRow
{
    public Guid Id { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Supplier { get; set; } = string.Empty;
    public Guid ResourceId { get; set; }
    public int QuantityOrdered { get; set; }
    public int QuantityReceived { get; set; }
    public string Status { get; set; } = string.Empty;
    public long Version { get; set; }
}
