namespace Pelveza.Persistence.Postgres;

/// <summary>
/// An item's row: its identity, barcode, the resource and location it belongs to, its
/// status, and the row's version.
/// </summary>
public sealed class ItemRow
{
    public Guid Id { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public Guid? ResourceId { get; set; }
    public Guid? LocationId { get; set; }
    /// <summary>
    /// A new row starts "Active" unless the caller sets another status.
    /// </summary>
    public string Status { get; set; } = "Active";
    public long Version { get; set; }
}
