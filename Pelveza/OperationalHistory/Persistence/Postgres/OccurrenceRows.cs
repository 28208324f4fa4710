using Microsoft.EntityFrameworkCore;
using Pelveza.PrincipalCore;

namespace Pelveza.OperationalHistory.Persistence.Postgres;

/// <summary>
/// The occurrence reads the module stores share: a row back to its <see cref="Occurrence"/>, and
/// one subject's history.
/// </summary>
public static class OccurrenceRows
{
    public static Occurrence ToOccurrence(this OccurrenceRow r) =>
        new(new OccurrenceId(r.Id), r.Type, new PrincipalId(r.Actor), r.OccurredAt, r.SubjectRef, r.Summary);

    /// <summary>
    /// The occurrences recorded against <paramref name="subjectRef"/>, oldest first, read without
    /// tracking.
    /// </summary>
    public static async Task<IReadOnlyList<Occurrence>> HistoryOfAsync(
        this IQueryable<OccurrenceRow> occurrences, string subjectRef, CancellationToken ct) =>
        (await occurrences.AsNoTracking().Where(x => x.SubjectRef == subjectRef).OrderBy(x => x.OccurredAt).ToListAsync(ct))
            .Select(ToOccurrence).ToList();
}
