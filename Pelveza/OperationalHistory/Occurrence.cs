/*
 * Immutable record of a principal's action on a referenced subject, with time and summary.
 */
namespace Pelveza.OperationalHistory;

using Pelveza.PrincipalCore;

public sealed record Occurrence(
    OccurrenceId Id,
    string Type,
    PrincipalId Actor,
    DateTimeOffset OccurredAt,
    string SubjectRef,
    string Summary)
{
    /// <summary>
    /// Each call draws a new random id, so equal inputs still give unequal records.
    /// </summary>
    public static Occurrence Create(string type, PrincipalId actor, DateTimeOffset occurredAt, string subjectRef, string summary)
        => new(OccurrenceId.New(), type, actor, occurredAt, subjectRef, summary);
}
