namespace Pelveza.Persistence.Postgres;

/// <summary>
/// A resource's row: its identity, title, optional author, its status, and the row's version.
/// </summary>
public sealed class ResourceRow
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Author { get; set; }
    /// <summary>
    /// A new row starts "Active" unless the caller sets another status.
    /// </summary>
    public string Status { get; set; } = "Active";
    public long Version { get; set; }
}
