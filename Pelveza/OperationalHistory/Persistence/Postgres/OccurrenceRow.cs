namespace Pelveza.OperationalHistory.Persistence.Postgres;

/// <summary>
/// An occurrence's row: its identity and type, the acting principal, when it occurred, the
/// subject it is recorded against and its summary. Occurrences are appended, never updated, so
/// the row has no version.
/// </summary>
public sealed class OccurrenceRow
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public Guid Actor { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
    public string SubjectRef { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
}
