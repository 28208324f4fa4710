namespace Pelveza.Persistence.Postgres;

/// <summary>The database's edition mark and when it was recorded.</summary>
public sealed class EditionMarkRow
{
    /// <summary>
    /// Starts as an empty string until an edition is assigned.
    /// </summary>
    public string Edition { get; set; } = string.Empty;
    public DateTimeOffset RecordedAt { get; set; }
}

/// <summary>
/// A desk's row: its name and public-key identity, its state, when it was first and last
/// seen, and when and by whom it was decided.
/// </summary>
public sealed class DeskRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public byte[] SubjectPublicKeyInfo { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Free-form string with no default value; nothing shown here constrains which states are
    /// valid.
    /// </summary>
    public string State { get; set; } = string.Empty;
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    /// <summary>
    /// DecidedAt and DecidedBy are nullable; both stay null until a decision is recorded.
    /// </summary>
    public DateTimeOffset? DecidedAt { get; set; }
    public Guid? DecidedBy { get; set; }
}
