namespace Pelveza.Persistence.Postgres;

/// <summary>
/// A location's row: its identity, its unique code, its name, its status, and the row's version.
/// </summary>
public sealed class LocationRow
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A new row starts "Active" unless the caller sets another status.
    /// </summary>
    public string Status { get; set; } = "Active";
    public long Version { get; set; }
}
